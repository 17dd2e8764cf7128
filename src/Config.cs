/*
 * Holds the default manifest URL and game server base URL used as fallbacks.
 */
namespace BrameVik
{
    static class Config
    {
        // Manifesto e servidor padrão.
        public const string ManifestoPadrao = "http://203.0.113.10/pc/manifest.json";
        public const string ServidorPadrao = "http://203.0.113.10";
    }
}
