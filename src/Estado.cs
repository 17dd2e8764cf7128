/*
 * Persists install progress (folder, version, phase, manifest address and a byte offset) as
 * key=value lines in a per-user application data file, so a later run can resume. Ler rebuilds an
 * instance from that file and Gravar writes the current fields back through a temporary file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace BrameVik
{
    public class Estado
    {
        public string Pasta = "";
        public string Versao = "";
        public string Fase = "";
        public string Manifesto = "";
        public long Offset;

        public static string Arquivo
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GarreTix-Instalador", "estado.txt");
            }
        }

        public static Estado Ler()
        {
            try
            {
                // A missing file and any read failure both yield null, so callers treat either one
                // as no saved progress.
                if (!File.Exists(Arquivo)) return null;
                var e = new Estado();
                foreach (string linha in File.ReadAllLines(Arquivo, Encoding.UTF8))
                {
                    int i = linha.IndexOf('=');
                    // Lines without '=' or starting with it are skipped, and only the first '='
                    // splits, so values may contain more of them. Unknown keys are ignored.
                    if (i <= 0) continue;
                    string k = linha.Substring(0, i), v = linha.Substring(i + 1);
                    if (k == "pasta") e.Pasta = v;
                    else if (k == "versao") e.Versao = v;
                    else if (k == "fase") e.Fase = v;
                    else if (k == "manifesto") e.Manifesto = v;
                    else if (k == "offset") long.TryParse(v, out e.Offset);
                }
                return e;
            }
            catch { return null; }
        }

        public void Gravar()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
            string tmp = Arquivo + ".tmp";
            var sb = new StringBuilder();
            sb.AppendLine("pasta=" + Pasta);
            sb.AppendLine("versao=" + Versao);
            sb.AppendLine("fase=" + Fase);
            sb.AppendLine("manifesto=" + Manifesto);
            sb.AppendLine("offset=" + Offset.ToString(CultureInfo.InvariantCulture));
            // The whole text is written to the .tmp file first, so a failed write leaves the
            // previous state file in place.
            File.WriteAllText(tmp, sb.ToString(), Encoding.UTF8);
            if (File.Exists(Arquivo)) File.Delete(Arquivo);
            File.Move(tmp, Arquivo);
        }
    }
}
