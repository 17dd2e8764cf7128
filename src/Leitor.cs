/*
 * Reads package parts stored as separate files in one folder as if they were a single byte range,
 * where inicio holds each part's starting offset in that range. Only one part file is open at a
 * time, and it is swapped when a read crosses into another part.
 */
using System;
using System.IO;

namespace BrameVik
{
    /// <summary>Lê um volume maior que o Int32.MaxValue como se fosse uma sequência contínua de bytes.</summary>
    internal class LeitorPartes : IDisposable
    {
        private readonly string dir;
        private readonly Manifesto m;
        private readonly long[] inicio;
        private FileStream fs;
        private int aberta = -1;

        public LeitorPartes(string dir, Manifesto m, long[] inicio)
        {
            this.dir = dir; this.m = m; this.inicio = inicio;
        }

        public void Ler(long pos, byte[] buf, int off, int n)
        {
            while (n > 0)
            {
                int i = Indice(pos);
                if (i != aberta)
                {
                    if (fs != null) fs.Dispose();
                    fs = new FileStream(Path.Combine(dir, m.Partes[i].Arquivo), FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
                    aberta = i;
                }
                // Each pass reads at most to the end of the current part. With sizes 100 and 50
                // and inicio {0, 100}, reading 20 bytes at 90 takes 10 from part 0 at offset 90,
                // then 10 from part 1 at offset 0.
                long rel = pos - inicio[i];
                int queira = (int)Math.Min(n, m.Partes[i].Tamanho - rel);
                if (fs.Position != rel) fs.Position = rel;
                int lidos = fs.Read(buf, off, queira);
                if (lidos <= 0) throw new IOException("parte curta: " + m.Partes[i].Arquivo);
                pos += lidos; off += lidos; n -= lidos;
            }
        }

        private int Indice(long pos)
        {
            for (int i = 0; i < m.Partes.Count; i++)
                if (pos < inicio[i] + m.Partes[i].Tamanho) return i;
            throw new IOException("posicao fora do pacote");
        }

        public void Fechar()
        {
            if (fs != null) { fs.Dispose(); fs = null; }
            aberta = -1;
        }

        public void Dispose() { Fechar(); }
    }

    /// <summary>
    /// Exception type that carries only a message.
    /// </summary>
    public class FalhaFinal : Exception
    {
        public FalhaFinal(string m) : base(m) { }
    }
}
