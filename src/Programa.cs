/*
 * Entry point that picks a run mode from command-line flags: a network diagnostic that writes a
 * report, a screenshot of the installer window, a headless install that reports through a log and
 * exit code, play mode, or the single-instance installer window. Play mode runs when --jogar is
 * given or when this EXE carries the installer's final name inside an installed game folder.
 * Mystic.Jogar reads Mystic.ini and the online manifest to pick the server, can replace and
 * relaunch this EXE, checks file sizes and reopens the window to repair, asks for elevation, then
 * writes the server, registry and client version settings and starts the launcher. Rede.AtivarTls
 * is called before any network use on each path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text;
using System.Runtime.InteropServices;
using System.Net;

namespace BrameVik
{
    static class Programa
    {
        /// <summary>
        /// Imported from user32; Main calls it inside a try, so a failed or missing call never
        /// stops startup.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        // Argumento "--nome valor" (ou null).
        static string Arg(string[] a, string nome)
        {
            // Stops one short of the end so a[i + 1] always exists; the first match wins, and a
            // name given as the last argument with no value yields null.
            for (int i = 0; i < a.Length - 1; i++)
            {
                if (a[i] == nome) return a[i + 1];
            }
            return null;
        }

        // Sinalizador "--nome" (sem valor).
        static bool Tem(string[] a, string nome)
        {
            // Exact, case-sensitive match anywhere in the array, so it is also true when the name
            // appears as the value of another option.
            return Array.IndexOf(a, nome) >= 0;
        }

        static bool EhGarreTixExe()
        {
            try
            {
                // Compares only the file name of the running EXE, ignoring case; any failure to
                // read the path counts as not matching.
                return string.Equals(Path.GetFileName(Application.ExecutablePath), "GarreTix.exe", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // Depois de instalado, a mesma EXE também vira o jogador: abrir GarreTix.exe na pasta do jogo joga.
        public static bool JogoNestaPasta()
        {
            try
            {
                string pasta = Path.GetDirectoryName(Application.ExecutablePath);
                // A folder counts as installed if the launcher EXE exists, or if the client folder
                // exists together with at least one of the three marker files.
                if (File.Exists(Path.Combine(pasta, "Mir4Launcher", "Mir4Launcher.exe"))) return true;
                return Directory.Exists(Path.Combine(pasta, "Mir4Client"))
                    && (File.Exists(Path.Combine(pasta, "mystic-versao.txt")) || File.Exists(Path.Combine(pasta, "Mystic.ini")) || File.Exists(Path.Combine(pasta, "Jogar.bat")));
            }
            catch
            {
                return false;
            }
        }

        // Manifesto do jogo: argumento --manifesto, depois manifesto.txt ao lado do EXE, depois padrão.
        public static string UrlManifesto(string[] args)
        {
            // Precedence: --manifesto, then the first non-empty trimmed text of manifesto.txt next
            // to the EXE, then Config.ManifestoPadrao; read errors fall through to the default.
            string u = Arg(args, "--manifesto");
            if (!string.IsNullOrEmpty(u)) return u.Trim();
            try
            {
                string arquivo = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "manifesto.txt");
                if (File.Exists(arquivo))
                {
                    string t = File.ReadAllText(arquivo).Trim();
                    if (t.Length > 0) return t;
                }
            }
            catch { }
            return Config.ManifestoPadrao;
        }

        // Instalação sem abrir janela: --auto --pasta dir [--manifesto url] [--log arq] [--rapido [--so-conferir]]
        // Grava o andamento e o resultado no log.
        static int Auto(string[] args)
        {
            // The log is opened for appending, so repeated runs accumulate in the same file;
            // without --log it goes to the temp folder.
            string log = Arg(args, "--log") ?? Path.Combine(Path.GetTempPath(), "bramevik-auto.log");
            var sw = new StreamWriter(log, true, Encoding.UTF8) { AutoFlush = true };
            // The lock is needed because the Motor worker thread and the polling loop below both
            // write through this delegate.
            Action<string> Log = s =>
            {
                lock (sw) sw.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + s);
            };
            try
            {
                string url = UrlManifesto(args);
                string pasta = Arg(args, "--pasta");
                // Exit codes: 2 missing arguments, 3 refused folder, 5 no file list, 6 files
                // missing in check-only mode, 4 paused, 1 failure or exception, 0 done.
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(pasta)) { Log("faltou --manifesto/--pasta"); return 2; }
                string proibida = Tela.PastaProibida(pasta);
                if (proibida != null)
                {
                    // Newlines are flattened so the refusal message stays on one timestamped log
                    // line.
                    Log("RECUSADO: " + proibida.Replace("\n", " "));
                    return 3;
                }

                // Any failure to read the manifest throws into the catch below and exits with 1.
                Manifesto m = Manifesto.Ler(url);
                Log("manifesto ok versao=" + m.Versao + " partes=" + m.Partes.Count + " pacote=" + m.TamanhoPacote);
                bool rapido = Tem(args, "--rapido");
                ListaArquivos lista = null;
                if (rapido)
                {
                    lista = ListaArquivos.Ler(m);
                    if (lista == null) { Log("manifesto sem lista de arquivos"); return 5; }
                    // Check-only mode compares existing files by existence and size and downloads
                    // nothing.
                    if (Tem(args, "--so-conferir"))
                    {
                        var f = Rapido.Conferir(pasta, lista, null);
                        Log("conferidos " + lista.Arquivos.Count + " faltam " + f.Count);
                        foreach (var x in f) Log("  " + x.A.Caminho + " (" + x.Motivo + ")");
                        return f.Count > 0 ? 6 : 0;
                    }
                }
                Motor mo = new Motor();
                mo.Log = Log;
                // Registry entries and shortcuts are on unless --sem-registro or --sem-atalhos is
                // given.
                mo.Registrar = !Tem(args, "--sem-registro");
                mo.Atalhos = !Tem(args, "--sem-atalhos");
                long parar = 0;
                // An absent or unparseable --parar-em-bytes leaves 0, which disables the simulated
                // interruption.
                long.TryParse(Arg(args, "--parar-em-bytes") ?? "0", out parar);
                // The work runs on its own thread so this thread can poll progress every 500 ms
                // until it ends.
                var t = new Thread(() =>
                {
                    if (rapido) mo.RodarRapido(m, lista, pasta);
                    else mo.Rodar(m, pasta, Tem(args, "--reparar"));
                });
                t.Start();
                string ultimo = "";
                while (t.IsAlive)
                {
                    Thread.Sleep(500);
                    // Feito is a 64-bit counter written by the worker, so it is read atomically.
                    long f = Interlocked.Read(ref mo.Feito);
                    // Cancelar is set only once: with parar = 1000000 and a poll that sees Feito =
                    // 1048576, the run is cancelled and later polls skip this block.
                    if (parar > 0 && f >= parar && !mo.Cancelar)
                    {
                        Log("simulando queda em " + f);
                        mo.Cancelar = true;   // simula a queda de luz/rede
                    }
                    string s = mo.Etapa + " | " + f + "/" + mo.Total;
                    // A status line is logged only when step or byte count changed since the last
                    // poll.
                    if (s != ultimo) { Log(s); ultimo = s; }
                }
                // Outcome is decided from Motor flags after the thread has finished: done, paused,
                // or failed with its error text.
                if (mo.Acabou) { Log("ACABOU launcher=" + mo.LauncherExe); return 0; }
                if (mo.Pausado) { Log("PAUSADO"); return 4; }
                Log("FALHOU: " + mo.Erro); return 1;
            }
            catch (Exception e)
            {
                Log("EXCECAO: " + e);
                return 1;
            }
            finally
            {
                // Runs on every return path above, closing the log after the worker thread has
                // finished.
                sw.Dispose();
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            Rede.AtivarTls();       // antes de qualquer conexão (manifesto/servidor)
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Network diagnostic: each step appends a line to the report, which is written only if
            // all steps succeed; otherwise the failure message and exception go to the log and the
            // exit code is 2.
            if (Tem(args, "--teste-rede"))
            {
                string log = Arg(args, "--log") ?? Path.Combine(Path.GetTempPath(), "mystic-teste-rede.log");
                try
                {
                    Rede.AtivarTls();
                    try
                    {
                        // Failures adjusting Windows TLS settings are ignored so the rest of the
                        // test still runs.
                        Rede.AjustarTlsWindows();
                    }
                    catch { }
                    var sb = new StringBuilder();
                    sb.AppendLine("protocolo=" + ServicePointManager.SecurityProtocol);
                    string url = UrlManifesto(args);
                    sb.AppendLine("manifesto=" + url);
                    string corpo = Rede.BaixarTexto(url);
                    sb.AppendLine("manifesto_ok bytes=" + (corpo == null ? 0 : corpo.Length));
                    Manifesto m = Manifesto.Ler(url);
                    // The server comes from the manifest, or is derived from its patch URL when
                    // the manifest names none.
                    string srv = !string.IsNullOrEmpty(m.Servidor) ? m.Servidor : Motor.ServidorDe(m.Patch);
                    sb.AppendLine("servidor=" + srv);
                    if (!string.IsNullOrEmpty(srv))
                    {
                        string img = Rede.EnviarTexto(srv + "/launcher/getMainImage", "{}");
                        sb.AppendLine("getMainImage_ok bytes=" + (img == null ? 0 : img.Length));
                        string gv = Rede.EnviarTexto(srv + "/launcher/getGameVersion", "{\"ServiceID\":720}");
                        sb.AppendLine("getGameVersion=" + gv);
                    }
                    // Testa se a URL HTTPS do manifesto é trocada por HTTP.
                    string manifestoHttps = Regex.Replace(url, "^https?://", "https://", RegexOptions.IgnoreCase);
                    string preferido = Rede.PreferirHttp(manifestoHttps);
                    sb.AppendLine("preferirHttp=" + preferido);
                    if (preferido.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        string corpoHttp = Rede.BaixarTexto(preferido);
                        sb.AppendLine("fallback_http_ok bytes=" + (corpoHttp == null ? 0 : corpoHttp.Length));
                    }
                    File.WriteAllText(log, sb.ToString());
                    return 0;
                }
                catch (Exception e)
                {
                    // Even a failure to write the failure report is swallowed, leaving only the
                    // exit code.
                    try { File.WriteAllText(log, "FALHOU " + Rede.Mensagem(e) + "\r\n" + e.ToString()); } catch { }
                    return 2;
                }
            }
            if (Tem(args, "--foto"))
            {
                // Screenshot mode builds the window with an empty manifest URL and writes to
                // --saida, or foto.png by default.
                Tela t = new Tela("");
                t.Foto(Arg(args, "--foto"), Arg(args, "--saida") ?? "foto.png");
                return 0;
            }
            if (Tem(args, "--auto")) return Auto(args);
            // O jogo é este mesmo EXE (nome final GarreTix.exe). Na pasta do jogo abrir o instalador
            // = jogar. --jogar continua forçado (atalho antigo).
            if (Tem(args, "--jogar") || (EhGarreTixExe() && Arg(args, "--manifesto") == null && JogoNestaPasta()))
                return Mystic.Jogar(args, UrlManifesto(args));
            bool criado;
            // The mutex is created owned in the session-local namespace; if it already exists,
            // another installer window is open in this session, and it stays held until
            // Application.Run returns.
            using (Mutex m = new Mutex(true, @"Local\GarreTix-Instalador", out criado))
            {
                if (!criado)
                {
                    MessageBox.Show(Txt.T("O instalador do GarreTix já está aberto.", "The GarreTix installer is already open."), "GarreTix");
                    return 1;
                }
                Application.Run(new Tela(UrlManifesto(args)));
            }
            return 0;
        }
    }

    // Arranque do jogo: confere o manifesto, atualiza se preciso, aponta o launcher oficial pro servidor e o abre.
    public static class Mystic
    {
        // Servidor usado quando nem o manifesto nem o patch dizem qual.
        public static readonly string Servidor = Config.ServidorPadrao;

        // Lê chaves do Mystic.ini ao lado do GarreTix.exe (Manifesto, Servidor).
        public static string LerIni(string pasta, string chave)
        {
            // The first line whose trimmed text starts with "key=" (key matched
            // case-insensitively) wins; "Servidor= x " gives "x", an empty value gives null, and a
            // missing file or read error also gives null.
            try
            {
                string ini = Path.Combine(pasta, "Mystic.ini");
                if (!File.Exists(ini)) return null;
                foreach (string linha in File.ReadAllLines(ini))
                {
                    string t = linha.Trim();
                    if (t.StartsWith(chave + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        string v = t.Substring(chave.Length + 1).Trim();
                        return v.Length > 0 ? v : null;
                    }
                }
            }
            catch { }
            return null;
        }

        // Garante uma cópia do instalador ao lado do jogo.
        public static void CopiarSe(string pasta)
        {
            string origem = Application.ExecutablePath;              // .../GarreTix.exe
            string destino = Path.Combine(pasta, "GarreTix.exe");
            // Returns early when running from the destination itself, since copying the running
            // file onto itself would fail; otherwise the copy overwrites.
            if (string.Equals(Path.GetFullPath(origem), Path.GetFullPath(destino), StringComparison.OrdinalIgnoreCase)) return;
            File.Copy(origem, destino, true);
        }

        static bool Admin()
        {
            try
            {
                // Any failure to query the current identity is treated as not elevated.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        // "2026.0720.1445" > "2026.0706.0913" → >0 se a é mais novo; 0 se null/inválido.
        static int CompararVersao(string a, string b)
        {
            Version va, vb;
            // Version.TryParse reads each part as a number, so "2026.0720.1445" versus
            // "2026.0706.0913" compares 720 with 706 and returns a positive value; a null or
            // unparseable side returns 0, which callers treat as not newer.
            if (!Version.TryParse(a ?? "", out va) || !Version.TryParse(b ?? "", out vb)) return 0;
            return va.CompareTo(vb);
        }

        // --jogar: lê Mystic.ini, registra o caminho, redireciona o launcher pro IP do server e joga.
        public static int Jogar(string[] args, string urlPadrao)
        {
            string log = Path.Combine(Path.GetTempPath(), "mystic-jogar.log");
            // Logging errors are swallowed so writing the temp log can never interrupt starting
            // the game.
            Action<string> L = s => { try { File.AppendAllText(log, DateTime.Now.ToString("HH:mm:ss") + " " + s + "\r\n"); } catch { } };
            try
            {
                Rede.AtivarTls();
                try { Rede.AjustarTlsWindows(); } catch { }

                // Uses the EXE's own folder; only when neither the launcher nor the client folder
                // is found there does it take the folder saved in Estado.
                string pasta = Path.GetDirectoryName(Application.ExecutablePath);
                if (!File.Exists(Path.Combine(pasta, "Mir4Launcher", "Mir4Launcher.exe")) && !Directory.Exists(Path.Combine(pasta, "Mir4Client")))
                {
                    var est = Estado.Ler();
                    if (est != null && !string.IsNullOrEmpty(est.Pasta)) pasta = est.Pasta;
                }
                string exe = Path.Combine(pasta, "Mir4Launcher", "Mir4Launcher.exe");

                bool semRede = Array.IndexOf(args, "--sem-rede") >= 0;
                bool semAbrir = Array.IndexOf(args, "--sem-abrir") >= 0;
                bool semRegistro = Array.IndexOf(args, "--sem-registro") >= 0;
                bool semClientData = Array.IndexOf(args, "--sem-clientdata") >= 0;   // não grava clientdata.mgd
                // Mystic.ini overrides the manifest URL passed in; the server from the ini may be
                // null and is replaced below when the manifest gives one.
                string manifestoUrl = LerIni(pasta, "Manifesto") ?? urlPadrao;
                string servidor = LerIni(pasta, "Servidor");

                // Antes de jogar, tenta o manifesto online: o server novo manda outro patch/server.
                Manifesto vivo = null;   // manifesto carregado (null se não deu para ler)
                // Failures in this block are logged and play continues with the local install;
                // vivo is set right after the manifest reads, so a later failure here still allows
                // the quick check below.
                if (!semRede && !string.IsNullOrEmpty(manifestoUrl))
                {
                    try
                    {
                        Manifesto m = Manifesto.Ler(manifestoUrl);
                        L("manifesto ok " + m.Url + " versao=" + m.Versao);
                        vivo = m;
                        // When the manifest has neither a server nor a patch, the ini server is
                        // kept; only if that is empty too is ServidorDe called with the empty
                        // patch.
                        manifestoUrl = m.Url;   // já resolvido
                        // Se o manifesto diz o host, usa — tem prioridade sobre o Mystic.ini.
                        if (!string.IsNullOrEmpty(m.Servidor)) servidor = m.Servidor;
                        else if (!string.IsNullOrEmpty(m.Patch)) servidor = Motor.ServidorDe(m.Patch);
                        else if (string.IsNullOrEmpty(servidor)) servidor = Motor.ServidorDe(m.Patch);

                        // ---- Atualização do programa (auto-update do instalador) ----
                        // Saiu instalador novo → baixa, troca, relança.
                        string meuVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                        // Updates only if an installer URL is published, its version is strictly
                        // newer than this assembly's and this run is not already a relaunch marked
                        // --atualizado.
                        if (!string.IsNullOrEmpty(m.InstaladorUrl)
                            && CompararVersao(m.InstaladorVersao, meuVer) > 0
                            && Array.IndexOf(args, "--atualizado") < 0)   // --atualizado: já foi trocado nesta execução (anti-loop)
                        {
                            // The download goes into the game folder, which can differ from the
                            // running EXE's folder when Estado supplied it.
                            string novo = Path.Combine(pasta, "GarreTix.novo.exe");
                            string u = m.InstaladorUrl;
                            // A relative path is resolved against the manifest URL, e.g.
                            // "bin/x.exe" with a manifest at ".../pc/manifest.json" becomes
                            // ".../pc/bin/x.exe".
                            if (!u.StartsWith("http", StringComparison.OrdinalIgnoreCase))   // relativa → resolve contra o manifesto
                                u = new Uri(new Uri(m.Url), u).ToString();
                            Rede.BaixarArquivo(u, novo);
                            // The hash comparison is exact string equality; on mismatch the
                            // download is deleted and the exception lands in the catch below, so
                            // play continues on the current EXE.
                            if (Motor.Sha(novo) != m.InstaladorSha256)   // só troca pelo exe que o manifesto confirma
                            {
                                File.Delete(novo);
                                throw new Exception(Txt.T("O instalador novo chegou com SHA-256 diferente do manifesto.", "The new installer's SHA-256 does not match the manifest."));
                            }
                            string cur = Path.Combine(pasta, "GarreTix.exe");
                            string velho = Path.Combine(pasta, "GarreTix.old.exe");
                            try { if (File.Exists(velho)) File.Delete(velho); } catch { }
                            // The current EXE is moved aside rather than overwritten, and the
                            // leftover .old copy is deleted on the next update.
                            if (File.Exists(cur)) File.Move(cur, velho);
                            File.Move(novo, cur);
                            L("exe atualizado para " + m.InstaladorVersao);
                            // The new copy restarts in play mode with --atualizado so it does not
                            // try to update again, and this process exits.
                            Process.Start(new ProcessStartInfo(cur, "--jogar --atualizado")
                            { UseShellExecute = true, WorkingDirectory = pasta });
                            return 0;
                        }

                        string cv = Path.Combine(pasta, "mystic-versao.txt");
                        string atual = File.Exists(cv) ? File.ReadAllText(cv).Trim() : "";
                        // Asks only when both the published and the local client version are known
                        // and differ; a missing or empty mystic-versao.txt never prompts.
                        if (!string.IsNullOrEmpty(m.Versao) && atual.Length > 0 && atual != m.Versao && Array.IndexOf(args, "--elevado") < 0)   // a cópia elevada não pergunta de novo
                        {
                            L("versao nova do cliente " + atual + " -> " + m.Versao);
                            if (MessageBox.Show(Txt.T("Há uma versão nova do jogo (" + m.Versao + "). Atualizar agora?",
                                "A new game version is available (" + m.Versao + "). Update now?"), "GarreTix", MessageBoxButtons.YesNo) == DialogResult.Yes)
                            {
                                // Relaunching with --manifesto makes Main open the installer
                                // window instead of play mode; answering No plays the current
                                // version.
                                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--manifesto \"" + m.Url + "\"")
                                {
                                    UseShellExecute = true
                                });
                                return 0;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        L("manifesto falhou (" + manifestoUrl + "): " + Rede.Mensagem(ex) + " -> usa o que ja tem");
                    }
                }

                // Conferência rápida (tamanho de cada arquivo): se faltar/estiver errado, repara.
                if (!semRede && Array.IndexOf(args, "--sem-conferir") < 0 && vivo != null)
                {
                    try
                    {
                        ListaArquivos l = ListaArquivos.Ler(vivo);
                        if (l != null)
                        {
                            var falta = Rapido.Conferir(pasta, l, null);
                            L("conferencia rapida: " + l.Arquivos.Count + " arquivos, faltam " + falta.Count);
                            if (falta.Count > 0)
                            {
                                // In --sem-abrir mode the repair runs headless without registry or
                                // shortcuts, then start-up continues below.
                                if (semAbrir)
                                {
                                    // conferência sem a janela (debug): aplica e mostra o resultado
                                    Motor m = new Motor();
                                    m.Log = L;
                                    m.Registrar = false;
                                    m.Atalhos = false;
                                    m.RodarRapido(vivo, l, pasta);
                                    L(m.Falhou ? "restauracao falhou: " + m.Erro : ("restaurados " + m.Restaurados));
                                }
                                else
                                {
                                    // Otherwise the window opens straight into repair and the game
                                    // is not started in this run.
                                    Application.Run(new Tela(vivo.Url, pasta, true));   // direto para a conferência
                                    return 0;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        L("conferencia rapida falhou: " + Rede.Mensagem(ex) + " -> segue com o que ja tem");
                    }
                }

                if (!File.Exists(exe))
                {
                    MessageBox.Show(Txt.T("Não achei o jogo nesta pasta. Abra o instalador de novo.", "Game not found. Run the installer again."), "GarreTix");
                    return 1;
                }

                // Asks for elevation once by relaunching with the runas verb and the same flags;
                // if the prompt is declined, Process.Start throws and start-up continues without
                // admin rights.
                if (!Admin() && !semAbrir && Array.IndexOf(args, "--elevado") < 0)
                {
                    try
                    {
                        string targs = "--jogar --elevado --sem-conferir";   // a cópia elevada não repete a conferência
                        if (semRede) targs += " --sem-rede";
                        if (semAbrir) targs += " --sem-abrir";
                        if (semRegistro) targs += " --sem-registro";
                        if (semClientData) targs += " --sem-clientdata";
                        Process.Start(new ProcessStartInfo(Application.ExecutablePath, targs)
                        { UseShellExecute = true, Verb = "runas", WorkingDirectory = pasta });
                        return 0;
                    }
                    catch { L("elevacao recusada; segue sem admin"); }
                }

                // With no server known from the manifest or the ini, the launcher configuration is
                // left as is.
                if (!string.IsNullOrEmpty(servidor)) Motor.AplicarServidor(pasta, servidor, manifestoUrl);
                L("servidor=" + servidor);

                if (!semRede)
                {
                    try { Motor.BaixarBanners(pasta, servidor); L("banners ok"); }
                    catch (Exception e) { L("banners: " + e.Message); }
                }

                if (semRegistro)
                {
                    L("registro pulado");
                }
                else
                {
                    // Writes the folder and launcher path under both the current-user key and the
                    // 32-bit view of the machine key; each root is tried separately, so a
                    // machine-key failure without admin rights is only logged.
                    RegistryKey[] donos = { Registry.CurrentUser, Registry.LocalMachine };
                    foreach (RegistryKey raiz in donos)
                    {
                        try
                        {
                            string sub = raiz == Registry.CurrentUser
                                ? @"SOFTWARE\WEMADE\Mir4Launcher"
                                : @"SOFTWARE\WOW6432Node\WEMADE\Mir4Launcher";
                            using (RegistryKey k = raiz.CreateSubKey(sub))
                            {
                                k.SetValue("ProgramFolder", pasta, RegistryValueKind.String);
                                k.SetValue("ProgramPath", exe, RegistryValueKind.String);
                            }
                        }
                        catch (Exception e) { L("registro " + raiz.Name + ": " + e.Message); }
                    }
                }

                // O launcher lê a versão do cliente de clientdata.mgd; grava a versão que o servidor informa.
                if (!string.IsNullOrEmpty(servidor) && !semRede && !semClientData)
                {
                    try
                    {
                        // Takes the digits after "ReleaseGameVersion", quoted or not, e.g.
                        // {"ReleaseGameVersion":"123"} writes client_version "123"; no match or
                        // "0" leaves the file untouched.
                        string gv = Rede.EnviarTexto(servidor + "/launcher/getGameVersion", "{\"ServiceID\":720}");
                        Match mv = Regex.Match(gv, "\"ReleaseGameVersion\"\\s*:\\s*\"?(\\d+)");
                        if (mv.Success && mv.Groups[1].Value != "0")
                        {
                            string loc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mir4Launcher");
                            Directory.CreateDirectory(loc);
                            string json = "{\"client_version\":\"" + mv.Groups[1].Value + "\",\"one_process_id\":\"-1\",\"two_process_id\":\"-1\"}";
                            // Written as UTF-8 without a byte order mark.
                            File.WriteAllText(Path.Combine(loc, "clientdata.mgd"), json, new UTF8Encoding(false));
                            L("client_version=" + mv.Groups[1].Value);
                        }
                    }
                    catch (Exception e) { L("getGameVersion: " + Rede.Mensagem(e)); }
                }

                // The "aberto" line below is logged even when --sem-abrir skipped the start.
                if (!semAbrir)
                    Process.Start(new ProcessStartInfo(exe)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(exe)
                    });
                L("aberto " + exe);
                return 0;
            }
            catch (Exception e)
            {
                // Any unhandled error is logged with its full exception and shown to the user, and
                // the exit code is 1.
                L("ERRO " + e);
                MessageBox.Show(Rede.Mensagem(e), "GarreTix");
                return 1;
            }
        }
    }
}
