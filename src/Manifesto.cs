/*
 * Downloads and parses a JSON package manifest into a Manifesto with its list of Parte entries,
 * following redirect addresses, and validates it before returning. Ler drives LerUm, which fetches
 * the text through Rede.BaixarTexto, reads keys with the S and L helpers, and rejects a manifest
 * whose format, parts or total size do not add up. UrlDaParte then turns each part's file name
 * into a download address relative to the manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BrameVik
{
    public class Parte
    {
        public string Arquivo;
        public long Tamanho;
        public string Sha256;
    }

    public class Manifesto
    {
        public string Url = "";
        public string Nome = "GarreTix";
        public string Versao = "";
        public string Formato = "mpk1";
        public string Launcher = @"Mir4Launcher\Mir4Launcher.exe";
        public string Patch = "";
        public string Pasta = "GarreTix";
        public string Discord = "";
        public string Site = "";
        public string NovaUrl = "";
        public string Servidor = "";
        public string InstaladorVersao = "";
        public string InstaladorUrl = "";
        public string InstaladorSha256 = "";
        public string Lista = "";
        public long TamanhoExtraido;
        public long TamanhoPacote;
        public List<Parte> Partes = new List<Parte>();

        /// <summary>
        /// Size of the largest part, or 0 when there are no parts.
        /// </summary>
        public long MaiorParte
        {
            get { long m = 0; foreach (var p in Partes) if (p.Tamanho > m) m = p.Tamanho; return m; }
        }

        /// <summary>
        /// A missing key and a JSON null both fall back to the default (0 for L). Present values
        /// are converted with the invariant culture, so a JSON number and a numeric string both
        /// work.
        /// </summary>
        static string S(Dictionary<string, object> d, string k, string padrao)
        {
            object v;
            return (d.TryGetValue(k, out v) && v != null) ? Convert.ToString(v, CultureInfo.InvariantCulture) : padrao;
        }
        static long L(Dictionary<string, object> d, string k)
        {
            object v;
            return (d.TryGetValue(k, out v) && v != null) ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Lê o manifesto. Se ele trouxer um endereço novo, segue por ele (até 3 saltos).
        /// </summary>
        public static Manifesto Ler(string url)
        {
            Manifesto m = LerUm(url);
            // Each hop reads a new manifest and stops when there is no new address or it equals
            // the current one, compared ignoring case. A chain A to B to C to D to E ends at D
            // after three hops.
            for (int i = 0; i < 3 && !string.IsNullOrEmpty(m.NovaUrl)
                && !string.Equals(m.NovaUrl, m.Url, StringComparison.OrdinalIgnoreCase); i++)
                m = LerUm(m.NovaUrl);
            return m;
        }

        static Manifesto LerUm(string url)
        {
            var json = Rede.BaixarTexto(url);
            var jss = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
            var d = jss.Deserialize<Dictionary<string, object>>(json);
            var m = new Manifesto();
            m.Url = url;
            m.Nome = S(d, "nome", m.Nome);
            m.Versao = S(d, "versao", "");
            m.Formato = S(d, "formato", "mpk1");
            // Forward slashes become backslashes so the launcher is a Windows relative path. It is
            // checked further down for '..' and for rooted forms.
            m.Launcher = S(d, "launcher", m.Launcher).Replace('/', '\\');
            m.Patch = S(d, "patch", "");
            m.Pasta = S(d, "pasta", m.Pasta);
            m.Discord = S(d, "discord", "");
            m.Site = S(d, "site", "");
            m.NovaUrl = S(d, "novaUrl", "").Trim();
            m.Servidor = S(d, "servidor", "").Trim().TrimEnd('/');
            m.InstaladorVersao = S(d, "instaladorVersao", "").Trim();
            m.InstaladorUrl = S(d, "instaladorUrl", "").Trim();
            m.InstaladorSha256 = S(d, "instaladorSha256", "").Trim().ToLowerInvariant();
            m.Lista = S(d, "lista", "").Trim();
            // The redirect key is used only when novaUrl is absent or empty.
            if (string.IsNullOrEmpty(m.NovaUrl)) m.NovaUrl = S(d, "redirect", "").Trim();
            // versao, url e sha256 do instalador dentro de um objeto "instalador"
            object io;
            if (d.TryGetValue("instalador", out io))
            {
                // The nested object only fills installer fields that the top-level keys left
                // empty, so top-level values win.
                var dins = io as Dictionary<string, object>;
                if (dins != null)
                {
                    if (string.IsNullOrEmpty(m.InstaladorVersao)) m.InstaladorVersao = S(dins, "versao", "").Trim();
                    if (string.IsNullOrEmpty(m.InstaladorUrl)) m.InstaladorUrl = S(dins, "url", "").Trim();
                    if (string.IsNullOrEmpty(m.InstaladorSha256)) m.InstaladorSha256 = S(dins, "sha256", "").Trim().ToLowerInvariant();
                }
            }
            m.TamanhoExtraido = L(d, "tamanhoExtraido");
            m.TamanhoPacote = L(d, "tamanhoPacote");

            object po;
            // JavaScriptSerializer returns JSON arrays as ArrayList and JSON objects as
            // Dictionary<string, object>. Entries that are not objects are skipped.
            if (d.TryGetValue("partes", out po) && po is System.Collections.ArrayList)
            {
                foreach (object o in (System.Collections.ArrayList)po)
                {
                    var pd = o as Dictionary<string, object>;
                    if (pd == null) continue;
                    var p = new Parte();
                    p.Arquivo = S(pd, "arquivo", "");
                    p.Tamanho = L(pd, "tamanho");
                    p.Sha256 = S(pd, "sha256", "").Trim().ToLowerInvariant();
                    m.Partes.Add(p);
                }
            }
            if (m.Formato != "mpk1") throw new Exception(Txt.T("Formato de pacote desconhecido: ", "Unknown package format: ") + m.Formato);
            if (m.Partes.Count == 0) throw new Exception(Txt.T("O manifesto não tem partes.", "The manifest has no parts."));
            long soma = 0;
            foreach (var p in m.Partes)
            {
                // Each part needs a file name, a positive size and a 64-character hash, which is
                // the length of a hex SHA-256 digest.
                if (string.IsNullOrEmpty(p.Arquivo) || p.Tamanho <= 0 || p.Sha256.Length != 64)
                    throw new Exception(Txt.T("Manifesto com parte inválida.", "Manifest has an invalid part."));
                soma += p.Tamanho;
            }
            // An absent total is taken from the parts. Otherwise it must match them: for example,
            // parts of 100 and 50 bytes require 150.
            if (m.TamanhoPacote == 0) m.TamanhoPacote = soma;
            if (m.TamanhoPacote != soma) throw new Exception(Txt.T("Tamanho do pacote não confere com as partes.", "Package size does not match the parts."));
            if (m.Launcher.Contains("..") || System.IO.Path.IsPathRooted(m.Launcher)) throw new Exception("launcher?");
            // A folder name that contains any invalid file-name character is replaced by the
            // default name.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                if (m.Pasta.IndexOf(c) >= 0) m.Pasta = "GarreTix";
            return m;
        }

        public string UrlDaParte(Parte p)
        {
            if (p.Arquivo.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
             || p.Arquivo.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return p.Arquivo;
            // Relative names resolve against the manifest address, so a manifest at
            // .../pacote/m.json with part p01.bin yields .../pacote/p01.bin.
            return new Uri(new Uri(Url), p.Arquivo).ToString();
        }
    }
}
