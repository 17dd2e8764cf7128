/*
 * Writes a compatibility batch file that only hands over to Jogar.bat, and removes the old readme
 * from the install folder.
 */
using System.IO;
using System.Text;

namespace BrameVik
{
    public static class Textos
    {
        // Iniciar MIR4.bat = compatibilidade com atalhos antigos: só chama o Jogar.bat.
        public const string IniciarBat = "@echo off\r\n" +
            "rem GarreTix - arquivo antigo: agora so chama o Jogar.bat (o servidor vem do instalador).\r\n" +
            "cd /d \"%~dp0\"\r\n" +
            "if exist \"%~dp0Jogar.bat\" (\r\n" +
            "  call \"%~dp0Jogar.bat\"\r\n" +
            ") else (\r\n" +
            "  echo Abra o GarreTix.exe desta pasta e clique em JOGAR.\r\n" +
            "  pause\r\n" +
            ")\r\n" +
            "exit /b 0\r\n";

        public static void Gravar(string pasta, string host)
        {
            string leia = Path.Combine(pasta, "LEIA-ME.txt");
            // Attributes are reset first so a read-only readme can still be deleted.
            if (File.Exists(leia)) { File.SetAttributes(leia, FileAttributes.Normal); File.Delete(leia); }   // limpa versão antiga
            // Written without a byte order mark, which cmd would otherwise read as part of the
            // first command.
            File.WriteAllText(Path.Combine(pasta, "Iniciar MIR4.bat"), IniciarBat, new UTF8Encoding(false));
        }
    }
}
