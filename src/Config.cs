using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace BrameVik
{
    static class Config
    {
        // Manifesto e servidor padrão.
        public const string ManifestoPadrao = "http://203.0.113.10/pc/manifest.json";
        public const string ServidorPadrao = "http://203.0.113.10";
    }
}
