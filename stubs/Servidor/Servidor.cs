// Stand-in do servidor de download e da API do launcher do jogo, que não podem ser tidos aqui.
// Empacota uma pasta de jogo no formato que Motor.Extrair lê (MPK1), corta o pacote em partes,
// grava o manifesto e a lista de arquivos, e serve a pasta de saída por HTTP em 127.0.0.1:
// GET com Range (206), 404 para o que não tem; POST /launcher/getMainImage e /launcher/getGameVersion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BrameVik.Stubs
{
    public class Servidor
    {
        public readonly string Saida, Url;
        readonly long release;
        readonly List<string> banners = new List<string>();
        readonly JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        HttpListener ouvinte;

        // Grava em `saida` o pacote de `jogo` em partes de `parte` bytes, manifest.json e lista.json.
        public Servidor(string jogo, string saida, int porta, string versao, long parte, long release, string pastaBanners)
        {
            Saida = Path.GetFullPath(saida);
            Url = "http://127.0.0.1:" + porta;
            this.release = release;
            Directory.CreateDirectory(Saida);
            jogo = Path.GetFullPath(jogo).TrimEnd(Path.DirectorySeparatorChar);

            var pacote = new MemoryStream();
            var w = new BinaryWriter(pacote);
            var todos = Directory.GetFiles(jogo, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToList();
            w.Write(Encoding.ASCII.GetBytes("MPK1"));
            w.Write((long)todos.Count);
            var lista = new List<object>();
            long extraido = 0;
            foreach (string f in todos)
            {
                string nome = f.Substring(jogo.Length + 1).Replace(Path.DirectorySeparatorChar, '/');
                byte[] dados = File.ReadAllBytes(f), bnome = Encoding.UTF8.GetBytes(nome);
                long ticks = File.GetLastWriteTimeUtc(f).Ticks;
                w.Write(Encoding.ASCII.GetBytes("MPKE"));
                w.Write((ushort)bnome.Length);
                w.Write(bnome);
                w.Write((long)dados.Length);
                w.Write(ticks);
                lista.Add(new Dictionary<string, object> { { "p", nome }, { "t", dados.Length }, { "o", pacote.Position }, { "m", ticks }, { "h", Sha(dados) } });
                w.Write(dados);
                extraido += dados.Length;
            }
            w.Write(Encoding.ASCII.GetBytes("MPKZ"));

            byte[] tudo = pacote.ToArray();
            var partes = new List<object>();
            for (int i = 0; i * parte < tudo.Length; i++)
            {
                var pedaco = new byte[Math.Min(parte, tudo.Length - i * parte)];
                Array.Copy(tudo, i * parte, pedaco, 0, pedaco.Length);
                string arq = "pacote." + (i + 1).ToString("000");
                File.WriteAllBytes(Path.Combine(Saida, arq), pedaco);
                partes.Add(new Dictionary<string, object> { { "arquivo", arq }, { "tamanho", pedaco.Length }, { "sha256", Sha(pedaco) } });
            }
            File.WriteAllText(Path.Combine(Saida, "lista.json"), js.Serialize(new Dictionary<string, object> { { "versao", versao }, { "arquivos", lista } }));
            File.WriteAllText(Path.Combine(Saida, "manifest.json"), js.Serialize(new Dictionary<string, object> {
                { "nome", Path.GetFileName(jogo) }, { "versao", versao }, { "formato", "mpk1" }, { "servidor", Url },
                { "lista", "lista.json" }, { "tamanhoExtraido", extraido }, { "partes", partes } }));

            if (!string.IsNullOrEmpty(pastaBanners))
            {
                Directory.CreateDirectory(Path.Combine(Saida, "banners"));
                foreach (string b in Directory.GetFiles(pastaBanners).OrderBy(b => b, StringComparer.Ordinal))
                {
                    File.Copy(b, Path.Combine(Saida, "banners", Path.GetFileName(b)), true);
                    banners.Add(Url + "/banners/" + Uri.EscapeDataString(Path.GetFileName(b)));
                }
            }
        }

        static string Sha(byte[] dados)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(dados).Select(b => b.ToString("x2")));
        }

        public void Iniciar()
        {
            ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(Url + "/");
            ouvinte.Start();
            new Thread(() =>
            {
                try { while (true) { var c = ouvinte.GetContext(); ThreadPool.QueueUserWorkItem(_ => Atender(c)); } }
                catch (Exception) { }   // parado
            }) { IsBackground = true }.Start();
        }

        public void Parar() { ouvinte.Close(); }

        void Atender(HttpListenerContext c)
        {
            var resp = c.Response;
            try
            {
                string caminho = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
                if (c.Request.HttpMethod == "POST")
                {
                    object resposta;
                    if (caminho == "launcher/getMainImage") resposta = new Dictionary<string, object> { { "ImageFileData", js.Serialize(banners) } };
                    else if (caminho == "launcher/getGameVersion") resposta = new Dictionary<string, object> { { "ReleaseGameVersion", release } };
                    else { resp.StatusCode = 404; return; }
                    Enviar(resp, "application/json", Encoding.UTF8.GetBytes(js.Serialize(resposta)), 0, -1);
                    return;
                }
                string arq = Path.GetFullPath(Path.Combine(Saida, caminho));
                if (!arq.StartsWith(Saida + Path.DirectorySeparatorChar) || !File.Exists(arq)) { resp.StatusCode = 404; return; }
                byte[] dados = File.ReadAllBytes(arq);
                long de = 0, ate = dados.Length - 1;
                string range = c.Request.Headers["Range"];
                if (range != null)
                {
                    var r = Regex.Match(range, @"^bytes=(\d+)-(\d*)$");
                    if (!r.Success || (de = long.Parse(r.Groups[1].Value)) >= dados.Length)
                    {
                        resp.StatusCode = 416;
                        resp.AddHeader("Content-Range", "bytes */" + dados.Length);
                        return;
                    }
                    if (r.Groups[2].Length > 0) ate = Math.Min(ate, long.Parse(r.Groups[2].Value));
                    resp.StatusCode = 206;
                    resp.AddHeader("Content-Range", "bytes " + de + "-" + ate + "/" + dados.Length);
                }
                Enviar(resp, arq.EndsWith(".json") ? "application/json" : "application/octet-stream", dados, de, ate);
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
            finally { try { resp.Close(); } catch { } }
        }

        static void Enviar(HttpListenerResponse resp, string tipo, byte[] dados, long de, long ate)
        {
            if (ate < 0) ate = dados.Length - 1;
            resp.ContentType = tipo;
            resp.ContentLength64 = ate - de + 1;
            resp.OutputStream.Write(dados, (int)de, (int)(ate - de + 1));
        }

        // --jogo DIR --porta N [--saida DIR] [--versao V] [--parte BYTES] [--release N] [--banners DIR]
        static int Main(string[] a)
        {
            Func<string, string, string> arg = (nome, padrao) => { int i = Array.IndexOf(a, nome); return i >= 0 && i + 1 < a.Length ? a[i + 1] : padrao; };
            if (arg("--jogo", null) == null || arg("--porta", null) == null)
            {
                Console.Error.WriteLine("uso: Servidor.exe --jogo DIR --porta N [--saida DIR] [--versao V] [--parte BYTES] [--release N] [--banners DIR]");
                return 2;
            }
            var s = new Servidor(arg("--jogo", null), arg("--saida", Path.Combine(Path.GetTempPath(), "garretix-servidor")), int.Parse(arg("--porta", null)),
                arg("--versao", "1.0.0"), long.Parse(arg("--parte", "1048576")), long.Parse(arg("--release", "1")), arg("--banners", null));
            s.Iniciar();
            Console.WriteLine(s.Url + "/manifest.json");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
