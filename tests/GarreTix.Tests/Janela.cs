/*
 * Drives the installer window (Tela) under an X display by running xdotool, finding windows by
 * title and clicking them, and also checks Tela's folder check and the size of its screenshot.
 * Each test uses a fresh Caso environment. Xdo runs one xdotool command and returns its trimmed
 * output. Clicar polls with Caso.Esperar until a search finds a window, then clicks it.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace BrameVik.Testes
{
    // A janela do instalador (Tela), aberta pelo exe sob o Xvfb e clicada com o xdotool.
    public class Janela
    {
        static string Xdo(string args)
        {
            // Output redirection needs UseShellExecute off; the output is what carries the window
            // ids back from a search.
            using (var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Reads all output before waiting so a full pipe cannot stall xdotool.
                string s = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return s.Trim();
            }
        }

        // Espera um controle visível com esse nome (regex) e clica nele.
        static void Clicar(string nome)
        {
            string w = "";
            // The lambda keeps the last search result in w; the ^(...)$ anchors make alternatives
            // such as "Install|Instalar" match a whole title in either language.
            Caso.Esperar(() => (w = Xdo("search --onlyvisible --name \"^(" + nome + ")$\"")).Length > 0);
            // A search may list several window ids, one per line; only the first is clicked, 10
            // pixels in from its corner.
            Xdo("mousemove --window " + w.Split('\n')[0] + " 10 10 click 1");
        }

        [Fact]
        public void InstalaPeloBotaoEJoga()
        {
            using (var c = new Caso())
            {
                // a pasta vem do arquivo de estado, como ao continuar uma instalação
                Directory.CreateDirectory(Path.Combine(c.Dados, "GarreTix-Instalador"));
                // A state file with a pasta= line gives the installer its target folder, so no
                // path has to be typed.
                File.WriteAllText(Path.Combine(c.Dados, "GarreTix-Instalador", "estado.txt"), "pasta=" + c.Pasta + "\n");
                using (var p = c.Iniciar(Caso.Exe, "--manifesto", c.Manifesto))
                {
                    // Waits for the main window, whose title starts with "GarreTix 1.0.0 ", before
                    // any click.
                    Caso.Esperar(() => Xdo("search --name \"^GarreTix 1.0.0 \"").Length > 0);
                    Clicar("Install|Instalar");
                    Clicar("PLAY|JOGAR");
                    Assert.True(p.WaitForExit(60000));
                }
                // The installed file must match the source game file byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(c.Jogo, "Mir4Client/dados.pak")), File.ReadAllBytes(c.Em("Mir4Client/dados.pak")));
                Caso.Esperar(() => File.Exists(c.Em("Mir4Launcher/aberto.txt")));
            }
        }

        [Fact]
        public void PastaProibida()
        {
            Assert.Null(Tela.PastaProibida(Path.Combine(Path.GetTempPath(), "GarreTix")));
            // Each rejected input, including a path with a NUL character, yields a message of
            // exactly two lines.
            foreach (string p in new[] { "", "   ", "/", "/tmp/\0x" })
                Assert.Equal(2, Tela.PastaProibida(p).Split('\n').Length);
            // Empty and root paths must give different messages.
            Assert.NotEqual(Tela.PastaProibida(""), Tela.PastaProibida("/"));
        }

        [Fact]
        public void FotoGravaOPngDoTamanhoDaJanela()
        {
            using (var c = new Caso())
            {
                string png = Path.Combine(c.Raiz, "pronto.png");
                // The png must have the same size as a Tela built with an empty string.
                Assert.Equal(0, c.Rodar(Caso.Exe, "--foto", "pronto", "--saida", png));
                using (var b = new Bitmap(png))
                using (var t = new Tela(""))
                    Assert.Equal(t.Size, b.Size);
            }
        }
    }
}
