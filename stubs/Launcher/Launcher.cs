// Stand-in do launcher do jogo (Mir4Launcher.exe), que não pode ser tido aqui: ao ser aberto,
// anota ao lado de si, em aberto.txt, que abriu e o valor "patch" que leu do próprio .config.
using System;
using System.Configuration;
using System.IO;

static class Launcher
{
    static void Main()
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "aberto.txt"),
            "patch=" + ConfigurationManager.AppSettings["patch"] + Environment.NewLine);
    }
}
