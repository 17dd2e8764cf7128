/*
 * Runs the GarreTix.exe copy that an automatic install (c.Auto) leaves in the game folder, against
 * Caso's local server, and checks the play path: starting the launcher, rewriting Mystic.ini, the
 * registry and clientdata writes, restoring missing files, replacing its own exe, and the
 * --teste-rede mode. Each test uses a fresh Caso. Results are read from JogarLog, from files, and
 * from exit codes, where 0 is success and 2 is a network failure.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace BrameVik.Testes
{
    // Jogar (a cópia do exe na pasta do jogo) e o teste de rede, contra os stand-ins.
    public class Jogar
    {
        [Fact]
        public void AbrirOExeDaPastaJoga()
        {
            using (var c = new Caso())
            {
                Assert.Equal(0, c.Auto("--sem-registro"));
                // Spoils the Servidor value with an unreachable address and a '#'. The later check
                // expects it rewritten to the server Url followed by a CR.
                File.WriteAllText(c.Em("Mystic.ini"), c.Ler(c.Em("Mystic.ini")).Replace("Servidor=", "Servidor=http://127.0.0.1:1#"));
                Assert.Equal(0, c.Rodar(c.Em("GarreTix.exe")));
                string aberto = c.Em("Mir4Launcher/aberto.txt");
                Caso.Esperar(() => File.Exists(aberto));
                Assert.Contains("patch=" + c.Srv.Url + "/launcher", c.Ler(aberto));
                Assert.Contains("Servidor=" + c.Srv.Url + "\r", c.Ler(c.Em("Mystic.ini")));
                Assert.Contains("banners ok", c.Ler(c.JogarLog));
                // Under Mono the registry lives in ~/.mono/registry; the launcher folder must show
                // up there.
                Assert.Contains(c.Em("Mir4Launcher"), c.Ler(Path.Combine(c.Casa, ".mono/registry/CurrentUser/software/wemade/mir4launcher/values.xml")));
                Assert.Contains("\"client_version\":\"7\"", c.Ler(Path.Combine(c.Dados, "Mir4Launcher/clientdata.mgd")));
            }
        }

        [Fact]
        public void SinaisPulamCadaPasso()
        {
            using (var c = new Caso())
            {
                Assert.Equal(0, c.Auto("--sem-registro"));
                // The three --sem-* flags skip opening the launcher, the registry and clientdata;
                // the asserts below check that none of them wrote anything.
                Assert.Equal(0, c.Rodar(c.Em("GarreTix.exe"), "--jogar", "--sem-abrir", "--sem-registro", "--sem-clientdata"));
                Assert.Contains("registro pulado", c.Ler(c.JogarLog));
                Assert.False(Directory.Exists(Path.Combine(c.Casa, ".mono/registry/CurrentUser/software/wemade")));
                Assert.False(File.Exists(Path.Combine(c.Dados, "Mir4Launcher/clientdata.mgd")));
                Assert.False(File.Exists(c.Em("Mir4Launcher/aberto.txt")));
                // With dados.pak gone, the next two runs show what --sem-conferir and --sem-rede
                // turn off.
                File.Delete(c.Em("Mir4Client/dados.pak"));
                File.Delete(c.JogarLog);
                Assert.Equal(0, c.Rodar(c.Em("GarreTix.exe"), "--jogar", "--sem-abrir", "--sem-conferir"));
                Assert.DoesNotContain("conferencia rapida", c.Ler(c.JogarLog));
                File.Delete(c.JogarLog);
                Assert.Equal(0, c.Rodar(c.Em("GarreTix.exe"), "--jogar", "--sem-abrir", "--sem-rede"));
                Assert.DoesNotContain("restaurados", c.Ler(c.JogarLog));
                // The file is still missing after the last run, so neither of the two runs
                // restored it.
                Assert.False(File.Exists(c.Em("Mir4Client/dados.pak")));
            }
        }

        [Fact]
        public void ArquivoQueFaltaERestauradoSemJanela()
        {
            using (var c = new Caso())
            {
                Assert.Equal(0, c.Auto());
                File.Delete(c.Em("Mir4Client/dados.pak"));
                Assert.Equal(0, c.Rodar(c.Em("GarreTix.exe"), "--jogar", "--sem-abrir"));
                // "restaurados 1" counts the single deleted file.
                Assert.Contains("restaurados 1", c.Ler(c.JogarLog));
                Assert.Equal(File.ReadAllBytes(Path.Combine(c.Jogo, "Mir4Client/dados.pak")), File.ReadAllBytes(c.Em("Mir4Client/dados.pak")));
            }
        }

        [Fact]
        public void InstaladorNovoTrocaOExeUmaVez()
        {
            using (var c = new Caso())
            {
                Assert.Equal(0, c.Auto());
                string man = Path.Combine(c.Srv.Saida, "manifest.json");
                File.Copy(Caso.Exe, Path.Combine(c.Srv.Saida, "novo.exe"));
                // novo.exe is a copy of Caso.Exe, so sha (lowercase hex with no dashes) is its
                // true hash.
                string sem = c.Ler(man), sha = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(Caso.Exe))).Replace("-", "").ToLowerInvariant();
                // SHA-256 que não confere: o exe não é trocado
                File.WriteAllText(man, sem.Replace("\"versao\":", "\"instaladorVersao\":\"9.9.9\",\"instaladorUrl\":\"novo.exe\",\"instaladorSha256\":\"" + new string('0', 64) + "\",\"versao\":"));
                // Flat instaladorVersao/Url/Sha256 keys with a hash of 64 zeros; the log must
                // mention SHA-256.
                Assert.Equal(0, c.Rodar(c.Em("GarreTix.exe"), "--jogar", "--sem-abrir"));
                Assert.Contains("SHA-256", c.Ler(c.JogarLog));
                // A rejected update leaves neither an old nor a new exe file behind.
                Assert.False(File.Exists(c.Em("GarreTix.old.exe")) || File.Exists(c.Em("GarreTix.novo.exe")));
                // Nested "instalador" object form, this time with the real hash.
                File.WriteAllText(man, sem.Replace("\"versao\":", "\"instalador\":{\"versao\":\"9.9.9\",\"url\":\"novo.exe\",\"sha256\":\"" + sha + "\"},\"versao\":"));
                Assert.Equal(0, c.Rodar(c.Em("GarreTix.exe"), "--jogar"));
                // The replaced exe is kept as GarreTix.old.exe.
                Assert.True(File.Exists(c.Em("GarreTix.old.exe")));
                Caso.Esperar(() => File.Exists(c.Em("Mir4Launcher/aberto.txt")));
                // "exe atualizado" appears exactly once, so the exe is replaced a single time.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(c.Ler(c.JogarLog), "exe atualizado"));
            }
        }

        [Fact]
        public void TesteDeRede()
        {
            using (var c = new Caso())
            {
                string log = Path.Combine(c.Raiz, "rede.log");
                // Exit code 0, and the log must contain each expected line, including the fallback
                // to http.
                Assert.Equal(0, c.Rodar(Caso.Exe, "--teste-rede", "--manifesto", c.Manifesto, "--log", log));
                string s = c.Ler(log);
                foreach (string l in new[] { "protocolo=", "manifesto=" + c.Manifesto, "manifesto_ok bytes=", "servidor=" + c.Srv.Url,
                    "getMainImage_ok bytes=", "getGameVersion={\"ReleaseGameVersion\":7}", "preferirHttp=http://127.0.0.1", "fallback_http_ok bytes=" })
                    Assert.Contains(l, s);
                // https para um servidor que só fala http: falha, sem repetir o pedido por http
                var t = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
                // Port 0 lets the system pick a free port on 127.0.0.2.
                t.Start();
                byte[] resp = Encoding.UTF8.GetBytes("HTTP/1.0 200 OK\r\n\r\n" + c.Ler(Path.Combine(c.Srv.Saida, "manifest.json")));
                // A background thread answers each connection with the plain-HTTP reply and closes
                // it. When t.Stop makes AcceptSocket throw, the catch ends the loop.
                new Thread(() => { try { while (true) using (var k = t.AcceptSocket()) { k.Receive(new byte[65536]); k.Send(resp); k.Shutdown(SocketShutdown.Both); } } catch { } }) { IsBackground = true }.Start();
                Assert.Equal(2, c.Rodar(Caso.Exe, "--teste-rede", "--manifesto", "https://" + t.LocalEndpoint + "/manifest.json", "--log", log));
                Assert.Contains("SSL", c.Ler(log));
                t.Stop();
                // With the server stopped, the same test must fail with code 2 and a log that
                // starts with FALHOU.
                c.Srv.Parar();
                Assert.Equal(2, c.Rodar(Caso.Exe, "--teste-rede", "--manifesto", c.Manifesto, "--log", log));
                Assert.StartsWith("FALHOU", c.Ler(log));
            }
        }
    }
}
