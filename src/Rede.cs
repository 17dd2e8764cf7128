/*
 * Wraps HTTP access. Every request goes through Pedido for common settings and through ComRetry,
 * which tries up to three times and turns the last failure into a readable message. TLS settings
 * are applied by the static constructor and again before each request, and loopback https
 * addresses are rewritten to http. EhFalhaSsl and Mensagem classify a failure as a secure-channel
 * problem and choose the text shown for it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace BrameVik
{
    public static class Rede
    {
        public const string Agente = "GarreTix-Instalador/1.1.4";

        /// <summary>TLS 1.3 + 1.2, ligado antes mesmo do primeiro pedido.</summary>
        static Rede()
        {
            AtivarTls();
        }

        public static void AtivarTls()
        {
            // Starts from the system default and adds TLS 1.3 and 1.2. Each step is wrapped so
            // that a runtime rejecting one value still lets the rest run. If setting the combined
            // set fails, only TLS 1.2 is added to the current set.
            SecurityProtocolType prot = SecurityProtocolType.SystemDefault;
            try { prot |= SecurityProtocolType.Tls13; } catch { }
            try { prot |= SecurityProtocolType.Tls12; } catch { }
            try { if (prot != 0) ServicePointManager.SecurityProtocol = prot; } catch {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            }
            // Allows at most 8 concurrent connections per host, and sends POST bodies without
            // first waiting for a 100-Continue reply.
            try { ServicePointManager.DefaultConnectionLimit = 8; } catch { }
            try { ServicePointManager.Expect100Continue = false; } catch { }
        }

        /// <summary>Grava no registro que o .NET 4 aceita TLS forte (não derruba nada em quem já tinha).</summary>
        public static void AjustarTlsWindows()
        {
            AtivarTls();
            // The two DWORD values are written to both the native and the 32-bit (Wow6432Node)
            // view of the key, under both the current-user and the machine hive.
            string[] caminhos = { @"Software\Microsoft\.NETFramework\v4.0.30319", @"Software\Wow6432Node\Microsoft\.NETFramework\v4.0.30319" };
            foreach (RegistryKey raiz in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                for (int i = 0; i < caminhos.Length; i++)
                {
                    // Each write has its own try, so a hive the process cannot write to is skipped
                    // without stopping the others.
                    try
                    {
                        using (RegistryKey k = raiz.CreateSubKey(caminhos[i]))
                        {
                            if (k == null) continue;
                            k.SetValue("SchUseStrongCrypto", 1, RegistryValueKind.DWord);
                            k.SetValue("SystemDefaultTlsVersions", 1, RegistryValueKind.DWord);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>Se o endereço já vem https para esta máquina (loopback), troca o esquema por http.</summary>
        public static string PreferirHttp(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            Uri u;
            try { u = new Uri(url); } catch { return url; }
            if (!u.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)) return url;
            string h = (u.Host ?? "").ToLowerInvariant();
            if (h == "127.0.0.1" || h == "localhost" || h == "::1")
                return "http://" + u.Authority + u.PathAndQuery + u.Fragment;
            return url;
        }

        public static bool EhFalhaSsl(Exception ex)
        {
            // Walks the whole inner-exception chain, so a TLS failure wrapped by ComRetry or by
            // the framework is still found. A message match in Portuguese or English also counts.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                WebException we = e as WebException;
                if (we != null && (we.Status == WebExceptionStatus.SecureChannelFailure || we.Status == WebExceptionStatus.TrustFailure)) return true;
                string msg = e.Message ?? "";
                if (msg.IndexOf("SSL", StringComparison.OrdinalIgnoreCase) >= 0
                 || msg.IndexOf("TLS", StringComparison.OrdinalIgnoreCase) >= 0
                 || msg.IndexOf("canal seguro", StringComparison.OrdinalIgnoreCase) >= 0
                 || msg.IndexOf("secure channel", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        public static string Mensagem(Exception ex)
        {
            if (ex == null) return "";
            // Secure-channel failures get a fixed localized explanation. Any other failure shows
            // its own message, and null gives an empty string.
            if (EhFalhaSsl(ex))
                return Txt.T("O Windows deste PC não conseguiu abrir uma conexão segura (SSL/TLS).\nIsso pode ser antivírus, data/hora errada ou uma configuração do sistema.\nSe o erro continuar, baixe de novo o instalador em http://203.0.113.10/GarreTix.exe",
                             "This PC could not open a secure connection (SSL/TLS).\nThis can be antivirus, a wrong clock, or a Windows setting.\nIf it keeps failing, download the installer again from http://203.0.113.10/GarreTix.exe");
            return ex.Message;
        }

        static HttpWebRequest Pedido(string url, string metodo, int timeout)
        {
            AtivarTls();
            string u = PreferirHttp(url);
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(u);
            r.Method = metodo;
            r.UserAgent = Agente;
            r.Timeout = timeout;
            r.ReadWriteTimeout = timeout;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Keep-alive is off, so each attempt, retries included, opens a fresh connection. The
            // timeout values are milliseconds and apply to the whole request and to each read or
            // write.
            r.KeepAlive = false;
            r.AllowAutoRedirect = true;
            return r;
        }

        public static string BaixarTexto(string url)
        {
            return ComRetry(url, delegate(string u)
            {
                // Appends the current tick count as a t parameter, so each attempt asks for a
                // distinct address and cached copies of the text are not reused.
                string sep = u.Contains("?") ? "&" : "?";
                var req = Pedido(u + sep + "t=" + DateTime.UtcNow.Ticks, "GET", 20000);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            });
        }

        public static void BaixarArquivo(string url, string destino)
        {
            ComRetry(url, delegate(string u)
            {
                var req = Pedido(u, "GET", 60000);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var entrada = resp.GetResponseStream())
                using (var saida = File.Create(destino))
                {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = entrada.Read(buf, 0, buf.Length)) > 0) saida.Write(buf, 0, n);
                }
                return true;
            });
        }

        public static string EnviarTexto(string url, string corpo)
        {
            return ComRetry(url, delegate(string u)
            {
                // A null body is sent as an empty JSON object.
                byte[] dados = Encoding.UTF8.GetBytes(corpo ?? "{}");
                var req = Pedido(u, "POST", 20000);
                req.ContentType = "application/json";
                req.ContentLength = dados.Length;
                using (var s = req.GetRequestStream()) s.Write(dados, 0, dados.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            });
        }

        static T ComRetry<T>(string url, Func<string, T> acao)
        {
            AtivarTls();
            string atual = PreferirHttp(url);
            Exception ultimo = null;
            for (int t = 0; t < 3; t++)
            {
                try { return acao(atual); }
                catch (Exception e)
                {
                    ultimo = e;
                }
                // Waits 1 s after the first failure and 2 s after the second, with no wait after
                // the third. The third failure is then rethrown, wrapped with the Mensagem text
                // and with the original exception as the inner one.
                if (t < 2) System.Threading.Thread.Sleep(1000 * (t + 1));
            }
            throw new Exception(Mensagem(ultimo), ultimo);
        }
    }
}
