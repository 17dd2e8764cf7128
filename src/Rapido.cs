/*
 * Parses the file list published with the manifest into package entries and checks an install
 * folder against it by existence and size only. ListaArquivos.Ler downloads and filters the JSON,
 * and Rapido.Conferir walks the entries in order and returns what is missing or has the wrong
 * size. Mutavel and Descartavel relax the check for files that change at run time or may be
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace BrameVik
{
    // Um arquivo dentro do pacote: tamanho + posição no pacote.
    public class ArqPacote
    {
        /// <summary>
        /// Ler drops entries that are empty, rooted or contain "..", so the path always stays
        /// inside the install folder.
        /// </summary>
        public string Caminho = "";      // relativo, barra normal (launcher/...)
        /// <summary>
        /// Ler keeps only entries with Tamanho &gt;= 0 and Offset &gt; 0.
        /// </summary>
        public long Tamanho, Offset;
        public long Ticks;               // DateTime UTC ticks (opcional)
        public string Sha = "";          // sha256 em minúsculo (opcional)
    }

    public class Falta
    {
        /// <summary>
        /// Motivo is "faltando" or "tamanho &lt;disk&gt; != &lt;expected&gt;".
        /// </summary>
        public ArqPacote A;
        public string Motivo = "";
    }

    // Lista de arquivos publicada com o manifesto (JSON).
    public class ListaArquivos
    {
        public List<ArqPacote> Arquivos = new List<ArqPacote>();
        public string Versao = "";

        public static ListaArquivos Ler(Manifesto m)
        {
            // Returns null when the manifest has no list URL, when "arquivos" is absent or not an
            // array, or when no entry passes the filter.
            if (m == null || string.IsNullOrEmpty(m.Lista)) return null;
            string url = m.Lista;
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                url = new Uri(new Uri(m.Url), url).ToString();
            string texto = Rede.BaixarTexto(url);
            JavaScriptSerializer js = new JavaScriptSerializer();
            // The serializer's default limit is far smaller, so a large list would fail to parse
            // without this.
            js.MaxJsonLength = 64 * 1024 * 1024;    // até 64 MB
            var raiz = js.Deserialize<Dictionary<string, object>>(texto);
            ListaArquivos l = new ListaArquivos();
            object vv;
            if (raiz.TryGetValue("versao", out vv) && vv != null) l.Versao = Convert.ToString(vv, CultureInfo.InvariantCulture);
            object arr;
            if (!raiz.TryGetValue("arquivos", out arr) || !(arr is System.Collections.ArrayList)) return null;
            foreach (object o in (System.Collections.ArrayList)arr)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) continue;
                ArqPacote a = new ArqPacote();
                // Keys p, t and o are required; an entry missing one throws and aborts the whole
                // read.
                a.Caminho = Convert.ToString(d["p"], CultureInfo.InvariantCulture);
                a.Tamanho = Convert.ToInt64(d["t"], CultureInfo.InvariantCulture);
                a.Offset = Convert.ToInt64(d["o"], CultureInfo.InvariantCulture);
                object ticks;
                if (d.TryGetValue("m", out ticks) && ticks != null)
                    long.TryParse(Convert.ToString(ticks, CultureInfo.InvariantCulture), out a.Ticks);
                object sh;
                if (d.TryGetValue("h", out sh) && sh != null)
                    a.Sha = Convert.ToString(sh, CultureInfo.InvariantCulture).Trim().ToLowerInvariant();
                if (!string.IsNullOrEmpty(a.Caminho) && !a.Caminho.Contains("..") && !Path.IsPathRooted(a.Caminho)
                    && a.Tamanho >= 0 && a.Offset > 0)
                    l.Arquivos.Add(a);
            }
            // An empty list is reported as null, the same as no list, so callers handle both in
            // one place.
            return l.Arquivos.Count > 0 ? l : null;
        }
    }

    public static class Rapido
    {
        // Arquivos que o jogo/launcher reescreve o tempo todo: tamanho divergir não significa estrago.
        public static bool Mutavel(string rel)
        {
            // Paths are normalized to lowercase backslashes; e.g. "Saved/Config/Setting.ini"
            // matches on ".ini" and on the leading "saved\" prefix, which the "\saved\" test alone
            // would miss.
            string r = rel.Replace('/', '\\').ToLowerInvariant();
            string ext = Path.GetExtension(r);
            if (ext == ".ini" || ext == ".log" || ext == ".txt" || ext == ".config"   // Setting.ini, logs
                || ext == ".mgd" || ext == ".sav" || ext == ".dmp" || ext == ".bat" || ext == ".ps1")
                return true;
            if (r.Contains("\\saved\\") || r.StartsWith("saved\\")
                || r.Contains("\\cache\\") || r.Contains("\\logs\\") || r.Contains("\\crashes\\"))
                return true;
            return false;
        }

        // Arquivos que podem faltar sem problema (logs, dumps, LEIA-ME antigo).
        public static bool Descartavel(string rel)
        {
            string r = rel.Replace('/', '\\').ToLowerInvariant();
            string ext = Path.GetExtension(r);
            // The readme name is compared on the whole relative path, so only a copy at the top of
            // the folder matches.
            return rel.Replace('/', '\\').Equals("LEIA-ME.txt", StringComparison.OrdinalIgnoreCase)
                || ext == ".log" || ext == ".dmp"
                || r.Contains("\\logs\\") || r.Contains("\\crashes\\");
        }

        // Compara cada arquivo com o disco. Só olha existência e tamanho — ignora o tamanho dos mutáveis.
        public static List<Falta> Conferir(string pasta, ListaArquivos l, Action<int, int> progresso)
        {
            List<Falta> faltas = new List<Falta>();
            // An empty list returns no faults; progress fires every 16 files and on the last, e.g.
            // 40 files report 16, 32 and 40.
            int n = 0, tot = l.Arquivos.Count;
            foreach (ArqPacote a in l.Arquivos)
            {
                n++;
                if (progresso != null && (n % 16 == 0 || n == tot)) progresso(n, tot);
                string rel = a.Caminho.Replace('/', '\\');
                FileInfo fi;
                // A path that FileInfo rejects skips the entry without recording a fault.
                try { fi = new FileInfo(Path.Combine(pasta, rel)); } catch { continue; }
                if (!fi.Exists) { if (!Descartavel(rel)) faltas.Add(new Falta { A = a, Motivo = "faltando" }); continue; }
                if (fi.Length != a.Tamanho && !Mutavel(rel))
                {
                    faltas.Add(new Falta { A = a, Motivo = "tamanho " + fi.Length + " != " + a.Tamanho });
                    continue;
                }
            }
            return faltas;
        }
    }
}
