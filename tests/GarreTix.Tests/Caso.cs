/*
 * Builds one isolated test case. It gives the case a fresh temp root, copies the sample game from
 * stubs/GarreTix into it and adds a random data file. The case packs and serves that game with
 * Servidor on a free local port. Iniciar runs an exe under mono with HOME, XDG_DATA_HOME, TMPDIR
 * and the working directory all inside the root, so state, registry, shortcuts and logs stay per
 * case. Dispose stops the server and deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BrameVik.Stubs;
using Xunit;

namespace BrameVik.Testes
{
    // Um caso isolado: cópia do jogo de exemplo de stubs/ (mais um arquivo de dados), o servidor
    // stand-in numa porta livre e um ambiente só seu (estado, registro, atalhos, logs) para o exe.
    public class Caso : IDisposable
    {
        /// <summary>
        /// Found once, by walking up from the test output folder to the first one that contains
        /// stubs/GarreTix; if none is found, type initialization throws.
        /// </summary>
        public static readonly string Stubs = AcharStubs();
        /// <summary>
        /// The assembly that holds Tela, which is the installer exe the tests run.
        /// </summary>
        public static readonly string Exe = typeof(Tela).Assembly.Location;
        public readonly string Raiz, Jogo, Pasta, Log, Casa, Dados, Tmp;
        public readonly Servidor Srv;

        /// <summary>
        /// parte is the package part size and extra is the size of dados.pak; the default 64 KiB of
        /// data in 16 KiB parts alone fills four parts.
        /// </summary>
        public Caso(int parte = 16 * 1024, int extra = 64 * 1024, string versao = "1.0.0")
        {
            Raiz = Path.Combine(Path.GetTempPath(), "garretix-" + Guid.NewGuid().ToString("N"));
            Jogo = Path.Combine(Raiz, "GarreTix");
            foreach (string f in Directory.GetFiles(Path.Combine(Stubs, "GarreTix"), "*", SearchOption.AllDirectories))
            {
                string d = Jogo + f.Substring(Path.Combine(Stubs, "GarreTix").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(d));
                File.Copy(f, d);
            }
            var b = new byte[extra];
            // The fixed seed makes every case write the same bytes.
            new Random(7).NextBytes(b);
            File.WriteAllBytes(Path.Combine(Jogo, "Mir4Client", "dados.pak"), b);
            Casa = Path.Combine(Raiz, "casa");
            Dados = Path.Combine(Raiz, "dados");
            Tmp = Path.Combine(Raiz, "tmp");
            foreach (string d in new[] { Casa, Dados, Tmp, Path.Combine(Raiz, "cwd") }) Directory.CreateDirectory(d);
            Pasta = Path.Combine(Raiz, "instalado");
            Log = Path.Combine(Raiz, "auto.log");
            // Port 0 lets the OS pick a free port, and the listener is stopped so Servidor can
            // bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Release 7 is what getGameVersion returns, and the banners come from stubs/banners.
            Srv = new Servidor(Jogo, Path.Combine(Raiz, "srv"), porta, versao, parte, 7, Path.Combine(Stubs, "banners"));
            Srv.Iniciar();
        }

        public string Manifesto { get { return Srv.Url + "/manifest.json"; } }
        /// <summary>
        /// This lies inside Tmp, which Iniciar passes to the child as TMPDIR.
        /// </summary>
        public string JogarLog { get { return Path.Combine(Tmp, "mystic-jogar.log"); } }

        static string AcharStubs()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "GarreTix"))) return Path.Combine(d.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs");
        }

        // Abre o exe com Mono, como README diz, no ambiente do caso.
        public Process Iniciar(string exe, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, WorkingDirectory = Path.Combine(Raiz, "cwd") };
            // MONO_IOMAP=all makes Mono accept backslash paths and ignore case in file names.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // HOME sends Mono's registry (.mono/registry) and Desktop shortcuts into Casa, and
            // XDG_DATA_HOME sends app data such as the state file into Dados; the tests read both
            // there.
            psi.EnvironmentVariables["HOME"] = Casa;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Dados;
            psi.EnvironmentVariables["TMPDIR"] = Tmp;
            return Process.Start(psi);
        }

        public int Rodar(string exe, params string[] args)
        {
            using (var p = Iniciar(exe, args))
            {
                // The run gets up to 180 s before the test fails; the exit code is returned for
                // the caller to check.
                Assert.True(p.WaitForExit(180000), "o exe não terminou");
                return p.ExitCode;
            }
        }

        public int Auto(params string[] mais)
        {
            // Always passes this case's folder, manifest and log, with any extra flags appended.
            return Rodar(Exe, new[] { "--auto", "--pasta", Pasta, "--manifesto", Manifesto, "--log", Log }.Concat(mais).ToArray());
        }

        /// <summary>
        /// A missing file reads as "", so Contains checks fail as a mismatch instead of throwing.
        /// </summary>
        public string Ler(string arquivo) { return File.Exists(arquivo) ? File.ReadAllText(arquivo) : ""; }
        public string Em(string rel) { return Path.Combine(Pasta, rel); }

        // Jogar pode seguir num processo filho (atualização, launcher): espera o efeito.
        public static void Esperar(Func<bool> feito)
        {
            // Polls every 100 ms for up to 600 tries, about 60 s, then asserts once more so a late
            // success still passes.
            for (int i = 0; i < 600 && !feito(); i++) Thread.Sleep(100);
            Assert.True(feito(), "o efeito esperado não veio");
        }

        public void Dispose()
        {
            // The server is stopped before the root it serves from is deleted; a delete error is
            // ignored.
            Srv.Parar();
            try { Directory.Delete(Raiz, true); } catch { }
        }
    }
}
