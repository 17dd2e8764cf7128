/*
 * Formats a byte count in steps of 1024: under 1024 as whole bytes, otherwise with one decimal in
 * KB, MB or GB, so 1536 gives 1.5 KB.
 */
namespace BrameVik
{
    public static class Formato
    {
        // Tamanho legível: 512 B, 1,5 KB, 3,2 MB, 10,0 GB (passos de 1024).
        public static string Bytes(long n)
        {
            if (n < 1024) return n + " B";
            string[] un = { "KB", "MB", "GB" };
            double v = n / 1024.0;
            int i = 0;
            while (v >= 1024 && i < un.Length - 1) { v /= 1024; i++; }
            return v.ToString("0.0") + " " + un[i];
        }
    }
}
