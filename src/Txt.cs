using System.Globalization;

namespace BrameVik
{
    /// <summary>Idioma da interface: português se o Windows estiver em pt, inglês para o resto.</summary>
    public static class Txt
    {
        /// <summary>
        /// Evaluated once when the type is first used. Assign it directly to force a language.
        /// </summary>
        public static bool Pt = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt";
        public static string T(string pt, string en) { return Pt ? pt : en; }
    }
}
