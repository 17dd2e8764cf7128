/*
 * Runs the installer exe in --auto mode against a per-test Caso and checks its exit code, its log,
 * the installed files, and what it wrote under the case's home and data folders. The expected
 * codes are 0 on success, 1 on a bad or missing part, 2 without --pasta, 3 for a refused folder, 4
 * when paused, 5 for --rapido without a file list, and 6 when --so-conferir finds damage.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace BrameVik.Testes
{
    // Instalação sem janela (--auto) pelo exe, contra o servidor stand-in.
    public class Instalar
    {
        static string Lnkinfo(string lnk)
        {
            // Standard output is read to the end before WaitForExit, so a full pipe cannot stall
            // the child.
            var p = Process.Start(new ProcessStartInfo("lnkinfo", "\"" + lnk + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string s = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return s;
        }

        [Fact]
        public void AutoInstalaEApontaParaOServidor()
        {
            using (var c = new Caso())
            {
                Assert.Equal(0, c.Auto());
                foreach (string f in Directory.GetFiles(c.Jogo, "*", SearchOption.AllDirectories))
                {
                    string rel = f.Substring(c.Jogo.Length + 1);
                    // Files for which Rapido.Mutavel is true are left out of the byte comparison;
                    // several config files are instead checked below for the server URL.
                    if (!Rapido.Mutavel(rel)) Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(c.Em(rel)));
                }
                Assert.Contains("Servidor=" + c.Srv.Url, c.Ler(c.Em("Mystic.ini")));
                Assert.Contains("127.0.0.1", c.Ler(c.Em("servidor.txt")));
                Assert.Contains("value=\"" + c.Srv.Url + "/launcher\"", c.Ler(c.Em("Mir4Launcher/Mir4Launcher.exe.config")));
                Assert.Contains("ServerInfoURL=\"" + c.Srv.Url + "/serverinfo.json\"", c.Ler(c.Em("Mir4Client/MirMobile/Content/additional/buildversion.ini")));
                Assert.Contains("Mir4Launcher.exe", c.Ler(c.Em("Jogar.bat")));
                Assert.Contains("Jogar.bat", c.Ler(c.Em("Iniciar MIR4.bat")));
                Assert.Equal("1.0.0", c.Ler(c.Em("mystic-versao.txt")));
                Assert.True(File.Exists(c.Em("GarreTix.exe")));
                // The launcher cache is expected to hold two PNGs, one per banner that
                // getMainImage lists.
                Assert.Equal(2, Directory.GetFiles(c.Em("Mir4Launcher/cache"), "*.png").Length);
                // Mono keeps the registry under HOME, so the install folder written there lands in
                // Casa.
                Assert.Contains(c.Pasta, c.Ler(Path.Combine(c.Casa, ".mono/registry/CurrentUser/software/wemade/mir4launcher/values.xml")));
                Assert.Contains("fase=instalado", c.Ler(Path.Combine(c.Dados, "GarreTix-Instalador/estado.txt")));
            }
        }

        [Fact]
        public void AtalhoDaAreaDeTrabalhoAbreOExeComOIcone()
        {
            using (var c = new Caso())
            {
                Assert.Equal(0, c.Auto());
                // The shortcut is read from Casa's Desktop, because Caso points HOME there.
                string info = Lnkinfo(Path.Combine(c.Casa, "Desktop", "GarreTix.lnk"));
                Assert.Contains(c.Em("GarreTix.exe"), info);
                Assert.Contains(c.Em("GarreTix.ico"), info);
                Assert.Contains("GarreTix", Regex.Match(info, "Description.*").Value);
            }
        }

        [Fact]
        public void PausaEContinuaDeOndeParou()
        {
            // 64 KiB parts and 24 MiB of data give many parts, so a run stopped after one byte is
            // left partway.
            using (var c = new Caso(64 * 1024, 24 * 1024 * 1024))
            {
                // Exit 4 means paused: the log says PAUSADO, and no version file exists yet.
                Assert.Equal(4, c.Auto("--parar-em-bytes", "1"));
                Assert.Contains("PAUSADO", c.Ler(c.Log));
                Assert.False(File.Exists(c.Em("mystic-versao.txt")));
                Assert.Equal(0, c.Auto());
                // The log is not cleared between runs, so the check looks for a non-zero start
                // offset, which shows that the second run resumed.
                Assert.Matches("inicio offset=[1-9]", c.Ler(c.Log));
                Assert.Equal(File.ReadAllBytes(Path.Combine(c.Jogo, "Mir4Client/dados.pak")), File.ReadAllBytes(c.Em("Mir4Client/dados.pak")));
            }
        }

        [Fact]
        public void DeNovoNaPastaInstalada()
        {
            using (var c = new Caso())
            {
                // Skips the registry and shortcuts; the two asserts below confirm that neither was
                // written.
                Assert.Equal(0, c.Auto("--sem-registro", "--sem-atalhos"));
                Assert.False(Directory.Exists(Path.Combine(c.Casa, ".mono/registry/CurrentUser/software/wemade")));
                Assert.False(File.Exists(Path.Combine(c.Casa, "Desktop", "GarreTix.lnk")));
                // The log is deleted so the next checks see only the second run, which must report
                // the folder as installed and fetch no part.
                File.Delete(c.Log);
                Assert.Equal(0, c.Auto());
                Assert.Contains("ja instalado", c.Ler(c.Log));
                Assert.DoesNotContain("ok pacote", c.Ler(c.Log));
                // --reparar goes through the parts again even on a finished install, so part 1 is
                // logged as ok.
                Assert.Equal(0, c.Auto("--reparar"));
                Assert.Contains("ok pacote.001", c.Ler(c.Log));
            }
        }

        [Fact]
        public void RapidoConfereERestaura()
        {
            using (var c = new Caso())
            {
                Assert.Equal(0, c.Auto());
                string exe = c.Em("Mir4Client/MirMobile/Binaries/Win64/Mir4G.exe"), pak = c.Em("Mir4Client/dados.pak");
                File.Delete(exe);
                // dados.pak is truncated to 100 bytes so the check reports a size mismatch, while
                // Mir4G.exe is reported as missing.
                using (var f = File.OpenWrite(pak)) f.SetLength(100);
                // --so-conferir only checks and exits 6 on damage; the plain --rapido run then
                // restores both files, and a new check returns 0.
                Assert.Equal(6, c.Auto("--rapido", "--so-conferir"));
                Assert.Contains("Mir4G.exe (faltando)", c.Ler(c.Log));
                Assert.Contains("dados.pak (tamanho 100", c.Ler(c.Log));
                Assert.Equal(0, c.Auto("--rapido"));
                Assert.Equal(File.ReadAllBytes(Path.Combine(c.Jogo, "Mir4Client/dados.pak")), File.ReadAllBytes(pak));
                Assert.True(File.Exists(exe));
                Assert.Equal(0, c.Auto("--rapido", "--so-conferir"));

                string man = Path.Combine(c.Srv.Saida, "manifest.json");
                // The removal matches the serializer's compact output, key order and trailing
                // comma; with no lista entry, --rapido exits 5.
                File.WriteAllText(man, c.Ler(man).Replace("\"lista\":\"lista.json\",", ""));
                Assert.Equal(5, c.Auto("--rapido"));
            }
        }

        [Fact]
        public void PastaProibidaRecusa()
        {
            using (var c = new Caso())
            {
                // The root "/" is refused with exit 3 and RECUSADO; with no --pasta at all, the
                // exit code is 2.
                Assert.Equal(3, c.Rodar(Caso.Exe, "--auto", "--pasta", "/", "--manifesto", c.Manifesto, "--log", c.Log));
                Assert.Contains("RECUSADO", c.Ler(c.Log));
                Assert.Equal(2, c.Rodar(Caso.Exe, "--auto", "--manifesto", c.Manifesto, "--log", c.Log));
            }
        }

        [Fact]
        public void SegueANovaUrl()
        {
            using (var c = new Caso(versao: "2.0.0"))
            {
                // velho.json carries novaUrl pointing to the real manifest, plus a part x that the
                // server does not have; an install ending at version 2.0.0 shows that the
                // installer followed novaUrl.
                File.WriteAllText(Path.Combine(c.Srv.Saida, "velho.json"), "{\"novaUrl\":\"" + c.Manifesto + "\",\"versao\":\"1.0.0\",\"partes\":[{\"arquivo\":\"x\",\"tamanho\":1,\"sha256\":\"" + new string('0', 64) + "\"}]}");
                Assert.Equal(0, c.Rodar(Caso.Exe, "--auto", "--pasta", c.Pasta, "--manifesto", c.Srv.Url + "/velho.json", "--log", c.Log));
                Assert.Equal("2.0.0", c.Ler(c.Em("mystic-versao.txt")));
            }
        }

        [Fact]
        public void ParteComShaErradoOuQueFaltaFalha()
        {
            using (var c = new Caso())
            {
                string man = Path.Combine(c.Srv.Saida, "manifest.json"), certo = c.Ler(man);
                // Every part hash is replaced by a wrong 64-digit one, so the install exits 1 and
                // names SHA-256 in the log.
                File.WriteAllText(man, Regex.Replace(certo, "\"sha256\":\"[0-9a-f]{64}\"", "\"sha256\":\"" + new string('a', 64) + "\""));
                Assert.Equal(1, c.Auto());
                Assert.Contains("SHA-256", c.Ler(c.Log));

                File.WriteAllText(man, certo);
                // With the correct manifest back, removing part 1 makes the server return 404; the
                // repair must fail in under 20 s, so a 404 is not retried.
                File.Delete(Path.Combine(c.Srv.Saida, "pacote.001"));
                var t = Stopwatch.StartNew();
                Assert.Equal(1, c.Auto("--reparar"));
                Assert.Contains("(404)", c.Ler(c.Log));
                Assert.True(t.Elapsed.TotalSeconds < 20, "404 não deve esperar nova tentativa");
            }
        }
    }
}
