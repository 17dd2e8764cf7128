using System;
using System.IO;
using System.Text;

namespace BrameVik
{
    // Atalho .lnk gravado direto no formato Shell Link (MS-SHLLINK), sem COM.
    public static class Atalho
    {
        public static void Criar(string arquivo, string alvo, string icone, string descricao)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(arquivo));
            using (var w = new BinaryWriter(File.Create(arquivo)))
            {
                // cabecalho: 76 bytes, CLSID do ShellLink
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x04 | 0x10 | 0x40 | 0x80);   // LinkInfo, nome, pasta de trabalho, icone, Unicode
                w.Write(0x20);                               // FILE_ATTRIBUTE_ARCHIVE
                w.Write(new byte[24]);                       // datas
                w.Write(0);                                  // tamanho do alvo
                w.Write(0);                                  // indice do icone
                w.Write(1);                                  // SW_SHOWNORMAL
                w.Write(new byte[12]);                       // tecla + reservados

                // LinkInfo: volume local + caminho base (ANSI e Unicode)
                byte[] ansi = Encoding.Default.GetBytes(alvo + "\0");
                byte[] uni = Encoding.Unicode.GetBytes(alvo + "\0");
                int volume = 0x24, basePath = volume + 17, sufixo = basePath + ansi.Length;
                int basePathU = sufixo + 1, sufixoU = basePathU + uni.Length;
                w.Write(sufixoU + 2);                        // tamanho total
                w.Write(0x24);                               // cabecalho com os offsets Unicode
                w.Write(1);                                  // VolumeIDAndLocalBasePath
                w.Write(volume);
                w.Write(basePath);
                w.Write(0);                                  // sem caminho de rede
                w.Write(sufixo);
                w.Write(basePathU);
                w.Write(sufixoU);
                w.Write(17); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);   // VolumeID: DRIVE_FIXED, rotulo vazio
                w.Write(ansi);
                w.Write((byte)0);
                w.Write(uni);
                w.Write((short)0);

                // StringData: descricao, pasta de trabalho, icone
                foreach (string s in new[] { descricao, Path.GetDirectoryName(alvo), icone })
                {
                    w.Write((ushort)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                w.Write(0);                                  // fim dos blocos extras
            }
        }
    }
}
