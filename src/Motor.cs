/*
 * Installs a packaged game folder on a worker thread and publishes progress through public fields
 * that another thread can poll, with the Cancelar flag as the way to stop it. On the full path,
 * Rodar calls Executar, which works out where each part starts in the concatenated package,
 * resumes from the offset saved in Estado and checks disk space. It then downloads each part with
 * BaixarParte (resumable HTTP, SHA-256 check, retries) and streams entries out of the downloaded
 * parts with Extrair, deleting parts once they are consumed. The quick path, RodarRapido to
 * ExecutarRapido, checks existing files against a list and restores only the missing ones through
 * byte-range requests (RestaurarArquivo and CopiarDoPacote). Both paths end in Finalizar, which
 * writes the server address, registry values, Jogar.bat and shortcuts, and marks the state
 * installed. Cancelling surfaces as OperationCanceledException, which the two entry methods turn
 * into a pause.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace BrameVik
{
    /// <summary>
    /// One instance holds one run: Rodar or RodarRapido must set m and pasta before any other
    /// instance method runs, because all of them read those fields.
    /// </summary>
    public class Motor
    {
        /// <summary>
        /// Status texts rewritten by the worker thread; volatile so a polling thread reads the
        /// latest string reference.
        /// </summary>
        public volatile string Etapa = "";
        public volatile string Detalhe = "";
        public volatile string Info = "";
        /// <summary>
        /// Feito is written through Interlocked.Exchange on the transfer paths and read with
        /// Interlocked.Read in Medir, since a 64-bit write is not atomic on 32-bit processes. In a
        /// full install both values are absolute package bytes; in quick restore Total first counts
        /// files, then missing bytes.
        /// </summary>
        public long Feito;
        public long Total;
        /// <summary>
        /// Smoothed by Medir and zeroed before each hash pass, so the display does not keep the
        /// last download rate while hashing.
        /// </summary>
        public double Velocidade;            // bytes/s
        /// <summary>
        /// Set once at the end of Rodar/RodarRapido: Acabou on success, Falhou with Erro on any
        /// error other than cancellation.
        /// </summary>
        public volatile bool Acabou;
        public volatile bool Falhou;
        public string Erro = "";
        /// <summary>
        /// Set from outside; Checar and the copy loops turn it into OperationCanceledException, and
        /// the entry methods then set Pausado.
        /// </summary>
        public volatile bool Cancelar;
        public volatile bool Pausado;
        /// <summary>
        /// ExecutarRapido forces this to true; Finalizar checks it before creating each shortcut.
        /// </summary>
        public bool AtalhosSoSeFaltar;       // reativacao: so preenche o atalho que faltar
        /// <summary>
        /// Counts reported by the quick restore: files in the list and files actually rewritten.
        /// </summary>
        public int Conferidos;
        public int Restaurados;
        /// <summary>
        /// Filled by Finalizar with the full launcher path, which is also written to the registry.
        /// </summary>
        public string LauncherExe = "";
        /// <summary>
        /// Switches read only by Finalizar to skip the registry write or the shortcuts.
        /// </summary>
        public bool Registrar = true;
        public bool Atalhos = true;
        /// <summary>
        /// A no-op default, so every Log call works without a null check.
        /// </summary>
        public Action<string> Log = delegate { };

        /// <summary>
        /// Manifest and target folder for the current run, assigned by Rodar/RodarRapido.
        /// </summary>
        Manifesto m;
        string pasta;
        /// <summary>
        /// The _download folder; only Executar sets it, so Finalizar's cleanup sees null after a
        /// quick restore and skips it.
        /// </summary>
        string dl;
        /// <summary>
        /// Absolute package offset where each part begins; for part sizes 100 and 50 it holds 0 and
        /// 100.
        /// </summary>
        long[] inicio;
        /// <summary>
        /// Last speed sample (time and Feito) used by Medir to compute bytes per second.
        /// </summary>
        DateTime ultimoTempo = DateTime.UtcNow;
        long ultimoFeito;

        // espaco livre que o download ainda vai precisar: descompactar + uma parte + folga
        public static long Necessario(Manifesto m, long offset)
        {
            // Free space still needed: extracted bytes left after offset (clamped at 0), plus
            // twice the largest part, plus 512 MB. Example: 10 GB extracted, offset 4 GB, largest
            // part 1 GB gives 6 + 2 + 0.5 = 8.5 GB.
            var restante = Math.Max(0L, m.TamanhoExtraido - offset);
            return restante + 2L * m.MaiorParte + 512L * 1024 * 1024;
        }

        /// <summary>
        /// Entry point for a full install or repair; it never throws, and reports its outcome
        /// through Acabou, Pausado or Falhou/Erro.
        /// </summary>
        public void Rodar(Manifesto man, string pastaDestino, bool reparar)
        {
            m = man;
            pasta = pastaDestino;
            try
            {
                Executar(reparar);
                Acabou = true;
            }
            catch (OperationCanceledException)
            {
                // A cancel is reported as a pause: the saved state keeps its offset and the part
                // files stay, so the next run resumes.
                Pausado = true;
                Etapa = Txt.T("Download pausado.", "Download paused.");
                Detalhe = Txt.T("Abra o instalador de novo: ele continua de onde parou.", "Open the installer again: it resumes where it stopped.");
                Log("pausado");
            }
            catch (Exception ex)
            {
                // Any other failure ends the run; Rede.Mensagem gives the user text and the full
                // exception goes to the log.
                Falhou = true;
                Erro = Rede.Mensagem(ex);
                Log("ERRO: " + ex);
            }
        }

        /// <summary>
        /// Full pipeline; reparar ignores both the installed-version shortcut and the saved offset,
        /// so everything is downloaded and rewritten.
        /// </summary>
        void Executar(bool reparar)
        {
            Directory.CreateDirectory(pasta);
            dl = Path.Combine(pasta, "_download");
            Directory.CreateDirectory(dl);

            // Running sum of part sizes, so that part i covers package bytes inicio[i] up to
            // inicio[i] + Tamanho.
            inicio = new long[m.Partes.Count];
            long acc = 0;
            for (int i = 0; i < m.Partes.Count; i++)
            {
                inicio[i] = acc;
                acc += m.Partes[i].Tamanho;
            }
            // Progress in this path is counted in package bytes, not extracted bytes.
            Total = m.TamanhoPacote;

            // ja esta tudo instalado nesta versao: nada pra baixar nem instalar. Nao
            // prende o usuario num "Reparar" que nao tem conteudo para reparar.
            if (!reparar && JaInstalado(pasta, m.Versao))
            {
                // Same version already present: no download, but Finalizar still rewrites the
                // server settings, registry values and shortcuts.
                Log("ja instalado versao=" + m.Versao + " -> sem download, so atualiza o servidor");
                var est = Estado.Ler() ?? new Estado();
                est.Pasta = pasta;
                est.Versao = m.Versao;
                est.Manifesto = m.Url;
                // Total = Feito = 1 makes the bar read complete without a division by zero.
                Total = 1;
                Feito = 1;
                Finalizar(est);
                return;
            }

            // retomada
            Estado st = Estado.Ler();
            long offset = 0;
            // The saved offset is reused only when the last run stopped while downloading, into
            // the same folder (case-insensitive) and for the same version; otherwise extraction
            // restarts at 0.
            if (!reparar && st != null && st.Fase == "baixando"
                && string.Equals(st.Pasta, pasta, StringComparison.OrdinalIgnoreCase)
                && st.Versao == m.Versao)
            {
                offset = st.Offset;
            }
            // State is saved before any network work, so a crash from here on still resumes from
            // this offset.
            if (st == null) st = new Estado();
            st.Pasta = pasta;
            st.Versao = m.Versao;
            st.Fase = "baixando";
            st.Manifesto = m.Url;
            st.Offset = offset;
            st.Gravar();
            Log("inicio offset=" + offset + " reparar=" + reparar);

            // espaco em disco antes de comecar: melhor avisar do que falhar na metade
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(pasta)));
            // Part files already in _download count against the requirement; needing 20 GB with 3
            // GB of parts present asks for 17 GB free.
            long jaBaixado = 0;
            foreach (var f in Directory.GetFiles(dl)) jaBaixado += new FileInfo(f).Length;
            long preciso = Necessario(m, offset) - jaBaixado;
            if (drive.AvailableFreeSpace < preciso)
                throw new Exception(string.Format(Txt.T("Falta espaço no disco {0}: precisa de {1} livres e tem {2}.\nLibere espaço ou escolha outra pasta.",
                    "Not enough space on {0}: needs {1} free, has {2}.\nFree some space or choose another folder."),
                    drive.Name, Formato.Bytes(preciso), Formato.Bytes(drive.AvailableFreeSpace)));

            // The reader views the part files as one continuous stream through inicio; it is
            // disposed after the loop.
            using (var reader = new LeitorPartes(dl, m, inicio))
            {
            bool fim = false;
            // The loop also stops early once Extrair has seen the end marker.
            for (int i = 0; i < m.Partes.Count && !fim; i++)
            {
                long fimDaParte = inicio[i] + m.Partes[i].Tamanho;
                // A part that ends at or before the resume offset is already extracted, so it is
                // not downloaded again and progress jumps past it.
                if (fimDaParte <= offset)
                {
                    Feito = fimDaParte;
                    continue;
                }
                // Order matters: download part i, extract every entry whose bytes end within it,
                // save the new offset, then close the reader's handles so the part files can be
                // deleted. An entry crossing into the next part waits for that part.
                BaixarParte(i);
                offset = Extrair(reader, offset, fimDaParte, st, ref fim);
                st.Offset = offset;
                st.Gravar();
                reader.Fechar();

                // apaga as partes ja totalmente consumidas, pra nao ocupar o disco todo
                for (int j = 0; j <= i; j++)
                {
                    // A part is deleted only when the offset has passed its end; a part that still
                    // holds the start of an unfinished entry stays on disk.
                    if (inicio[j] + m.Partes[j].Tamanho <= offset)
                    {
                        var p = Path.Combine(dl, m.Partes[j].Arquivo);
                        if (File.Exists(p))
                        {
                            File.Delete(p);
                            Log("apagada " + m.Partes[j].Arquivo);
                        }
                    }
                }
            }

            // Every part processed without the MPKZ marker means the package is truncated or
            // mismatched, so the run fails instead of finishing.
            if (!fim) throw new Exception(Txt.T("O pacote terminou sem o marcador final (partes incompletas ou de outra versão).",
                "The package ended without the end marker (incomplete parts or another version)."));
            } // reader fecha aqui
            Finalizar(st);
        }

        // ---------------- restauracao rapida (reparo / reativacao) ----------------

        public void RodarRapido(Manifesto man, ListaArquivos lista, string pastaDestino)
        {
            // Quick repair entry point; same outcome reporting as Rodar, but nothing is resumed
            // from the saved state.
            m = man;
            pasta = pastaDestino;
            try
            {
                ExecutarRapido(lista);
                Acabou = true;
            }
            catch (OperationCanceledException)
            {
                Pausado = true;
                Etapa = Txt.T("Restauração pausada.", "Restore paused.");
                Detalhe = Txt.T("Abra o instalador de novo: ele continua de onde parou.", "Open the installer again: it resumes where it stopped.");
                Log("pausado");
            }
            catch (Exception ex)
            {
                Falhou = true;
                Erro = Rede.Mensagem(ex);
                Log("ERRO: " + ex);
            }
        }

        void ExecutarRapido(ListaArquivos lista)
        {
            // Quick restore: no _download folder, and no part is fetched whole.
            Directory.CreateDirectory(pasta);
            AtalhosSoSeFaltar = true;     // reparar nao apaga atalhos que o usuario quer manter
            // CopiarDoPacote needs these offsets to map a file's package position to a part and an
            // offset inside it.
            inicio = new long[m.Partes.Count];
            long acc = 0;
            for (int i = 0; i < m.Partes.Count; i++) { inicio[i] = acc; acc += m.Partes[i].Tamanho; }

            Etapa = Txt.T("Conferindo os arquivos do jogo...", "Checking the game files...");
            Detalhe = pasta;
            Total = lista.Arquivos.Count;
            Feito = 0;
            // Rapido.Conferir reports (i, n) while checking; calling Checar in the callback lets a
            // cancel stop the check too.
            var faltam = Rapido.Conferir(pasta, lista, (i, n) =>
            {
                Interlocked.Exchange(ref Feito, i);
                Total = n;
                Info = string.Format(Txt.T("{0} de {1} arquivos conferidos", "{0} of {1} files checked"), i, n);
                Checar();
            });
            // Conferidos is taken from the list size, whatever the callback last reported.
            Conferidos = lista.Arquivos.Count;
            Info = "";     // era "i de n arquivos conferidos" da etapa anterior

            long bytes = 0;
            // Each missing entry's package size is summed; this becomes both the space requirement
            // and the byte total for progress.
            foreach (var f in faltam) bytes += f.A.Tamanho;
            Log("conferencia rapida: " + Conferidos + " arquivos, faltam " + faltam.Count
                + " (" + bytes + " bytes)");
            // os motivos vao pro log: sem os nomes nao da pra saber por que um arquivo
            // continua faltando depois do Reparar.
            foreach (var f in faltam) Log("  falta " + f.A.Caminho + " (" + f.Motivo + ")");

            // With nothing missing, no space check or download happens, and the run goes straight
            // to Finalizar.
            if (faltam.Count > 0)
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(pasta)));
                // Requires the missing bytes plus a 64 MB margin to be free.
                if (drive.AvailableFreeSpace < bytes + 64L * 1024 * 1024)
                    throw new Exception(string.Format(Txt.T("Falta espaço no disco {0}: precisa de {1} livres e tem {2}.",
                        "Not enough space on {0}: needs {1} free, has {2}."),
                        drive.Name, Formato.Bytes(bytes + 64L * 1024 * 1024), Formato.Bytes(drive.AvailableFreeSpace)));

                // Progress switches from files to bytes, and the speed sampling restarts from
                // zero.
                Total = bytes;
                Feito = 0;
                ultimoFeito = 0;
                ultimoTempo = DateTime.UtcNow;
                Velocidade = 0;

                long jaFeito = 0;
                int n = 0;
                // Files are restored one at a time; jaFeito is the bytes done so far, so with
                // sizes 10 and 30 the second file's progress starts at 10.
                foreach (var f in faltam)
                {
                    Checar();
                    n++;
                    Etapa = string.Format(Txt.T("Restaurando arquivos que faltavam ({0} de {1})", "Restoring missing files ({0} of {1})"), n, faltam.Count);
                    Detalhe = f.A.Caminho;
                    RestaurarArquivo(f.A, jaFeito);
                    jaFeito += f.A.Tamanho;
                    Interlocked.Exchange(ref Feito, jaFeito);
                    Restaurados++;
                }
            }

            // Fase is left as read here; Finalizar sets it to instalado.
            var st = Estado.Ler() ?? new Estado();
            st.Pasta = pasta;
            st.Versao = m.Versao;
            st.Manifesto = m.Url;
            // An empty list leaves Total at 0; using 1 lets Finalizar's Feito = Total read as
            // complete.
            if (Total <= 0) Total = 1;
            Finalizar(st);
        }

        // Baixa um arquivo do pacote por Range para .tmp, confere o SHA-256, copia para o lugar.
        void RestaurarArquivo(ArqPacote a, long feitoAntes)
        {
            // A trailing separator on the prefix stops a sibling folder with the same starting
            // name from passing the check.
            var fora = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The manifest path uses '/' and is resolved against the folder; a path with .. that
            // resolves outside fails the prefix check.
            var destino = Path.GetFullPath(Path.Combine(pasta,
                      a.Caminho.Replace('/', '\\')));
            if (!destino.StartsWith(fora, StringComparison.OrdinalIgnoreCase))
                throw new Exception("caminho fora da pasta: " + a.Caminho);
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            // A partial temp file survives failed attempts, so the next attempt appends instead of
            // starting over.
            var tmp = destino + ".mystic-tmp";

            // tent counts both network failures and hash mismatches in one counter.
            int tent = 0;
            while (true)
            {
                Checar(); tent++;
                try
                {
                    // Resume point is the temp file's length; a temp larger than the entry cannot
                    // be a valid prefix and is discarded.
                    long peso = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
                    if (peso > a.Tamanho) { File.Delete(tmp); peso = 0; }
                    if (peso < a.Tamanho)
                    {
                        // Copying starts at the entry's package offset plus what is already saved.
                        // Example: an entry at offset 1000 of size 500 with 200 saved asks for 300
                        // bytes from 1200, and progress starts at feitoAntes + 200.
                        using (var saida = new FileStream(tmp, peso > 0 ? FileMode.Append : FileMode.Create,
                                                          FileAccess.Write, FileShare.Read, 1024 * 1024))
                            CopiarDoPacote(a.Offset + peso, a.Tamanho - peso, saida, feitoAntes + peso);
                    }
                    // A stream that ended early leaves a short file; this turns that into a retry.
                    if (new FileInfo(tmp).Length != a.Tamanho)
                        throw new IOException(Txt.T("a conexão fechou no meio", "the connection closed early"));

                    // The hash is checked only when Sha has 64 characters; any other value skips
                    // verification.
                    if (a.Sha.Length == 64)
                    {
                        Velocidade = 0;
                        if (Sha(tmp) != a.Sha)
                        {
                            File.Delete(tmp);
                            Log("sha diferente em " + a.Caminho);
                            // A hash mismatch deletes the temp file and retries. The third
                            // mismatch becomes FalhaFinal, which is rethrown past the generic catch
                            // without further retries.
                            if (tent >= 3) throw new FalhaFinal(Txt.T("O arquivo chegou com defeito (SHA-256 diferente) 3 vezes: ",
                                "The file arrived corrupted (SHA-256 mismatch) 3 times: ") + a.Caminho);
                            continue;
                        }
                    }
                    // The read-only attribute is cleared first, because File.Move will not
                    // overwrite an existing file.
                    if (File.Exists(destino)) { File.SetAttributes(destino, FileAttributes.Normal); File.Delete(destino); }
                    File.Move(tmp, destino);
                    // Restoring the packaged timestamp is best-effort and never fails the restore.
                    try { File.SetLastWriteTimeUtc(destino, new DateTime(a.Ticks, DateTimeKind.Utc)); } catch { }
                    Log("restaurado " + a.Caminho);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (FalhaFinal) { throw; }
                catch (Exception ex)
                {
                    // HTTP 404 or 403 ends at once as FalhaFinal; 416 deletes the temp so the next
                    // try starts from byte 0.
                    if (ex is WebException && ((WebException)ex).Response is HttpWebResponse)
                    {
                        var sc = ((HttpWebResponse)((WebException)ex).Response).StatusCode;
                        if (sc == HttpStatusCode.NotFound || sc == HttpStatusCode.Forbidden)
                            throw new FalhaFinal(Txt.T("O servidor não tem o arquivo do pacote (", "The server does not have the package file (") + (int)sc + ")");
                        if (sc == HttpStatusCode.RequestedRangeNotSatisfiable && File.Exists(tmp))
                            File.Delete(tmp);
                    }
                    // The sixth failed attempt gives up with the last error.
                    if (tent >= 6) throw new Exception(Txt.T("Não consegui restaurar ", "Could not restore ") + a.Caminho + ": " + ex.Message);
                    // Backoff 2 << tent, capped at 30: attempt 1 waits 4 s, 2 waits 8 s, 3 waits
                    // 16 s, and later ones 30 s.
                    int espera = Math.Min(30, 2 << tent);
                    Log("falha tentativa " + tent + " em " + a.Caminho + ": " + ex.Message);
                    // The wait runs in one-second steps with a countdown and a cancel check, so a
                    // pause does not wait for the full delay.
                    for (int s = espera; s > 0; s--)
                    {
                        Detalhe = string.Format(Txt.T("A conexão caiu — tentando de novo em {0} s ({1}/6)", "Connection dropped — retrying in {0} s ({1}/6)"), s, tent);
                        Thread.Sleep(1000);
                        Checar();
                    }
                    Detalhe = a.Caminho;
                }
            }
        }

        // Escreve exatamente n bytes das partes do pacote a partir do offset absoluto dele.
        void CopiarDoPacote(long off, long n, Stream saida, long feitoBase)
        {
            // Copies exactly n bytes starting at absolute package position off into saida, with
            // one Range request per part touched. With parts of 100 bytes each, off=90 and n=30
            // ask for bytes 90-99 of part 0, then 0-19 of part 1.
            long copiado = 0;
            var buf = new byte[256 * 1024];
            while (copiado < n)
            {
                long ab = off + copiado;
                int ip = -1;
                // Finds the part that contains the current absolute position.
                for (int i = 0; i < m.Partes.Count; i++)
                    if (ab >= inicio[i] && ab < inicio[i] + m.Partes[i].Tamanho) { ip = i; break; }
                // A position past the last part means the entry does not fit the manifest's parts.
                if (ip < 0) throw new IOException("posicao fora do pacote");
                long dentro = ab - inicio[ip];
                // A request never runs past the end of its part; what is left moves to the next
                // part on the next loop.
                long pedido = Math.Min(n - copiado, m.Partes[ip].Tamanho - dentro);

                // TLS is set up before each request, matching the download path.
                Rede.AtivarTls();
                var req = (HttpWebRequest)WebRequest.Create(Rede.PreferirHttp(m.UrlDaParte(m.Partes[ip])));
                req.UserAgent = Rede.Agente; req.Timeout = 30000; req.ReadWriteTimeout = 60000;
                req.AllowAutoRedirect = true;
                // AddRange takes an inclusive end, hence the -1.
                req.AddRange(dentro, dentro + pedido - 1);
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // Anything but 206 is rejected: a 200 would send the part from byte 0, and
                    // those bytes would be written at the wrong place.
                    if (resp.StatusCode != HttpStatusCode.PartialContent)
                        throw new Exception(Txt.T("o servidor não aceitou pedir só um pedaço do arquivo (Range)", "the server did not accept a partial (Range) request"));
                    using (var rs = resp.GetResponseStream())
                    {
                        long got = 0; int lidos;
                        // Each read is capped at what is still missing from this request; a read
                        // of 0 ends the loop.
                        while (got < pedido && (lidos = rs.Read(buf, 0, (int)Math.Min(buf.Length, pedido - got))) > 0)
                        {
                            saida.Write(buf, 0, lidos);
                            got += lidos; copiado += lidos;
                            // Progress, speed and the cancel check are updated after every buffer.
                            Interlocked.Exchange(ref Feito, feitoBase + copiado);
                            Medir();
                            Checar();
                        }
                        // A short response becomes an IOException; RestaurarArquivo retries,
                        // resuming from what already reached the temp file.
                        if (got < pedido) throw new IOException(Txt.T("a conexão fechou no meio", "the connection closed early"));
                    }
                }
            }
        }

        void Checar()
        {
            // Every cancel point goes through here, so a cancel always surfaces as
            // OperationCanceledException.
            if (Cancelar) throw new OperationCanceledException();
        }

        void Medir()
        {
            var agora = DateTime.UtcNow;
            double dt = (agora - ultimoTempo).TotalSeconds;
            // Sampled at most once per second, so short bursts do not skew the rate.
            if (dt >= 1.0)
            {
                long f = Interlocked.Read(ref Feito);
                double inst = (f - ultimoFeito) / dt;
                // The first sample is taken as is, later ones blend 70/30: 1000 B/s previous and
                // 2000 B/s now give 1300 B/s.
                Velocidade = Velocidade <= 0 ? inst : Velocidade * 0.7 + inst * 0.3;
                ultimoFeito = f;
                ultimoTempo = agora;
            }
        }

        /// <summary>
        /// Leaves part i fully downloaded and hash-checked under its final name, or throws.
        /// </summary>
        void BaixarParte(int i)
        {
            var parte = m.Partes[i];
            var final = Path.Combine(dl, parte.Arquivo);
            // Bytes arrive in the .part file; only a verified file is renamed to the final name,
            // which later runs trust.
            var tmp = final + ".part";
            var txt = string.Format(Txt.T("parte {0} de {1}", "part {0} of {1}"), i + 1, m.Partes.Count);

            // A final file of the right size and hash is reused as is; anything else under that
            // name is deleted and downloaded again.
            if (File.Exists(final))
            {
                var fi = new FileInfo(final);
                if (fi.Length == parte.Tamanho)
                {
                    Etapa = Txt.T("Conferindo ", "Verifying ") + txt + "...";
                    if (Sha(final) == parte.Sha256)
                    {
                        // Progress jumps to the end of this part when it is reused.
                        Interlocked.Exchange(ref Feito, inicio[i] + parte.Tamanho);
                        return;
                    }
                }
                File.Delete(final);
            }

            int tentativa = 0;
            while (true)
            {
                Checar();
                tentativa++;
                try
                {
                    // The resume point is the .part length; a .part longer than the part is
                    // discarded.
                    long baixado = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
                    if (baixado > parte.Tamanho) { File.Delete(tmp); baixado = 0; }

                    if (baixado < parte.Tamanho)
                    {
                        Etapa = (baixado > 0 ? Txt.T("Continuando o download (", "Resuming download (") : Txt.T("Baixando (", "Downloading (")) + txt + ")";

                        Rede.AtivarTls();
                        var req = (HttpWebRequest)WebRequest.Create(Rede.PreferirHttp(m.UrlDaParte(parte)));
                        req.UserAgent = Rede.Agente;
                        req.Timeout = 30000;
                        req.ReadWriteTimeout = 60000;
                        req.AllowAutoRedirect = true;
                        // Open-ended Range from the bytes already saved.
                        if (baixado > 0) req.AddRange(baixado);

                        using (var resp = (HttpWebResponse)req.GetResponse())
                        {
                            // An HTML answer (for example an error page) is rejected rather than
                            // written into the part.
                            if (resp.ContentType != null && resp.ContentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                                throw new Exception(Txt.T("o servidor devolveu uma página em vez do arquivo", "the server returned a web page instead of the file"));
                            var modo = FileMode.Append;
                            // A server that ignores Range answers 200 with the whole part, so the
                            // file is truncated and filled from the start.
                            if (baixado > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                            {
                                baixado = 0; modo = FileMode.Create;
                                Log("servidor ignorou Range; recomecando parte");
                            }
                            if (baixado == 0) modo = FileMode.Create;

                            using (var rs = resp.GetResponseStream())
                            using (var saida = new FileStream(tmp, modo, FileAccess.Write, FileShare.Read, 1024 * 1024))
                            {
                                var buf = new byte[256 * 1024];
                                long noParte = baixado;
                                int lidos;
                                // Reading stops at the manifest size, even if the server sends
                                // more.
                                while (noParte < parte.Tamanho && (lidos = rs.Read(buf, 0, (int)Math.Min(buf.Length, parte.Tamanho - noParte))) > 0)
                                {
                                    saida.Write(buf, 0, lidos);
                                    noParte += lidos;
                                    // Feito is absolute: the part's start plus bytes held for it.
                                    Interlocked.Exchange(ref Feito, inicio[i] + noParte);
                                    Medir();
                                    // Flushing before the cancel keeps the written bytes in .part,
                                    // so the next run resumes from them.
                                    if (Cancelar) { saida.Flush(); throw new OperationCanceledException(); }
                                }
                            }
                        }
                    }

                    // Also covers the case where .part was already complete and nothing was
                    // requested.
                    long tam = new FileInfo(tmp).Length;
                    if (tam < parte.Tamanho)
                        throw new IOException(Txt.T("a conexão fechou no meio", "the connection closed early"));

                    Etapa = Txt.T("Conferindo ", "Verifying ") + txt + "...";
                    Velocidade = 0;
                    var h = Sha(tmp);
                    // A mismatch deletes the .part, resets progress to the part's start and
                    // retries; the third mismatch ends as FalhaFinal, which the catches below
                    // rethrow.
                    if (h != parte.Sha256)
                    {
                        File.Delete(tmp);
                        Interlocked.Exchange(ref Feito, inicio[i]);
                        Log("sha diferente em " + parte.Arquivo);
                        if (tentativa >= 3) throw new FalhaFinal(Txt.T("A parte chegou com defeito (SHA-256 diferente) 3 vezes: ",
                            "The part arrived corrupted (SHA-256 mismatch) 3 times: ") + parte.Arquivo);
                        continue;
                    }
                    // The rename happens only after the hash matched.
                    File.Move(tmp, final);
                    Log("ok " + parte.Arquivo);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                catch (FalhaFinal) { throw; }
                catch (Exception ex)
                {
                    // Same HTTP handling as RestaurarArquivo: 404/403 are final, and 416 clears
                    // the .part so the next request starts at 0.
                    if (ex is WebException && ((WebException)ex).Response is HttpWebResponse)
                    {
                        var sc = ((HttpWebResponse)((WebException)ex).Response).StatusCode;
                        if (sc == HttpStatusCode.NotFound || sc == HttpStatusCode.Forbidden)
                            throw new FalhaFinal(Txt.T("O servidor não tem o arquivo ", "The server does not have the file ") + parte.Arquivo + " (" + (int)sc + ")");
                        // Range impossivel (parcial maior que o arquivo novo): recomeca
                        if (sc == HttpStatusCode.RequestedRangeNotSatisfiable && File.Exists(tmp))
                            File.Delete(tmp);
                    }

                    // The sixth failure gives up.
                    if (tentativa >= 6)
                        throw new Exception(Txt.T("Não consegui baixar o jogo agora: ", "Could not download the game now: ") + ex.Message);

                    // Same backoff as RestaurarArquivo: 4, 8, 16, then 30 s, counted down one
                    // second at a time with a cancel check.
                    int espera = Math.Min(30, 2 << tentativa);
                    Log("falha tentativa " + tentativa + ": " + ex.Message);
                    for (int s = espera; s > 0; s--)
                    {
                        Detalhe = string.Format(Txt.T("A conexão caiu — tentando de novo em {0} s ({1}/6)", "Connection dropped — retrying in {0} s ({1}/6)"), s, tentativa);
                        Thread.Sleep(1000);
                        Checar();
                    }
                    Detalhe = "";
                }
            }
        }

        /// <summary>
        /// Returns the file's SHA-256 as lowercase hex; callers compare it exactly with manifest
        /// strings.
        /// </summary>
        internal static string Sha(string arquivo)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            {
                var hash = sha.ComputeHash(fs);
                var sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // Consome entradas do stream a partir de `offset`, deixando so o que ainda
        // usa bytes do MPK no pacote (nunca extrai o stream inteiro para um arquivo).
        // fim = true quando a entrada MPKZ foi confirmada.
        long Extrair(LeitorPartes r, long offset, long disponivel, Estado e, ref bool fim)
        {
            // Package layout as read here: a 12-byte header beginning "MPK1", then entries of
            // "MPKE", a 2-byte name length, the UTF-8 name, an 8-byte size, 8-byte ticks and the
            // content, closed by "MPKZ". Numbers are read with BitConverter in machine byte order.
            // The return value is the offset of the first entry not fully inside disponivel, so
            // only whole entries are written.
            var tmp = new byte[16];

            if (offset == 0)
            {
                // Fewer than 12 bytes available: returns 0 so the header is read again once more
                // data arrives.
                if (disponivel < 12) return 0;
                r.Ler(0, tmp, 0, 12);
                // Only the first four header bytes are checked; the other eight are skipped.
                if (Encoding.ASCII.GetString(tmp, 0, 4) != "MPK1")
                    throw new Exception(Txt.T("O pacote baixado não é um pacote Mystic (mpk1).", "The downloaded package is not a Mystic package (mpk1)."));
                offset = 12;
            }

            DateTime ultimo = DateTime.UtcNow;
            var io = new byte[1024 * 1024];
            // The folder prefix with a trailing separator, used to reject paths that land outside
            // it.
            string raiz = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            while (true)
            {
                Checar();

                // Each "not enough data" return hands back the entry's start offset unchanged, so
                // the entry is parsed again in full with the next part.
                if (offset + 4 > disponivel) return offset;
                r.Ler(offset, tmp, 0, 4);
                string magic = Encoding.ASCII.GetString(tmp, 0, 4);
                // End marker: the offset after it is returned and fim tells Executar to stop
                // downloading.
                if (magic == "MPKZ")
                {
                    fim = true;
                    return offset + 4;
                }
                if (magic != "MPKE") throw new Exception(Txt.T("Pacote corrompido na posição ", "Corrupted package at position ") + offset);

                // em MPKE: tamanho do nome (2) + nome + tamanho (8) + data (8)
                if (offset + 6 > disponivel) return offset;
                r.Ler(offset + 4, tmp, 0, 2);
                int lennome = BitConverter.ToUInt16(tmp, 0);
                // Header size is 6 plus the name plus 16; a 10-byte name gives 32, so an entry at
                // 12 holding 100 bytes is followed by the next at 144.
                long cabecalho = 6 + lennome + 16;
                if (offset + cabecalho > disponivel) return offset;

                var nomeBytes = new byte[lennome];
                r.Ler(offset + 6, nomeBytes, 0, lennome);
                r.Ler(offset + 6 + lennome, tmp, 0, 16);
                long tamanho = BitConverter.ToInt64(tmp, 0);
                long ticks = BitConverter.ToInt64(tmp, 8);
                // A negative size is treated as corruption.
                if (tamanho < 0) throw new Exception("tamanho invalido");
                if (offset + cabecalho + tamanho > disponivel) return offset;   // conteudo ainda nao chegou

                string rel = Encoding.UTF8.GetString(nomeBytes).Replace('/', '\\');
                // Names with .., rooted names and anything resolving outside the folder are all
                // rejected before any write.
                if (rel.Contains("..") || Path.IsPathRooted(rel))
                    throw new Exception("caminho invalido no pacote: " + rel);
                var destino = Path.GetFullPath(Path.Combine(pasta, rel));
                if (!destino.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("caminho fora da pasta: " + rel);

                Etapa = Txt.T("Instalando...", "Installing...");
                Detalhe = rel;
                Directory.CreateDirectory(Path.GetDirectoryName(destino));

                long lerDe = offset + cabecalho;
                long resta = tamanho;
                // Clears read-only so FileMode.Create can truncate a file from an earlier partial
                // run.
                if (File.Exists(destino)) File.SetAttributes(destino, FileAttributes.Normal);
                using (var fs = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
                {
                    while (resta > 0)
                    {
                        // Content is copied in 1 MB slices through the reader, which may span part
                        // files.
                        int lidos = (int)Math.Min(io.Length, resta);
                        r.Ler(lerDe, io, 0, lidos);
                        fs.Write(io, 0, lidos);
                        lerDe += lidos;
                        resta -= lidos;
                        // A cancel stops mid-file; the partial file is then deleted and the offset
                        // is not advanced, so the entry is extracted again on resume.
                        if (Cancelar) break;
                    }
                }
                if (Cancelar) { try { File.Delete(destino); } catch { } throw new OperationCanceledException(); }
                // The packaged timestamp is applied best-effort.
                try { File.SetLastWriteTimeUtc(destino, new DateTime(ticks, DateTimeKind.Utc)); } catch { }

                offset += cabecalho + tamanho;
                // The offset is saved at most every 2 s; entries after the last save are extracted
                // again on resume, which FileMode.Create allows.
                if ((DateTime.UtcNow - ultimo).TotalSeconds >= 2)
                {
                    e.Offset = offset;
                    e.Gravar();
                    ultimo = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// True only when both the launcher and client executables exist and the installed version
        /// equals versao; any exception counts as not installed.
        /// </summary>
        public static bool JaInstalado(string pasta, string versao)
        {
            try
            {
                if (!File.Exists(Path.Combine(pasta, "Mir4Launcher", "Mir4Launcher.exe"))) return false;
                if (!File.Exists(Path.Combine(pasta, "Mir4Client", "MirMobile", "Binaries", "Win64", "Mir4G.exe"))) return false;
                // The version file written by Finalizar takes priority over the client's ini.
                var versaoFile = Path.Combine(pasta, "mystic-versao.txt");
                if (File.Exists(versaoFile))
                    return File.ReadAllText(versaoFile).Trim() == versao;
                var ini = Path.Combine(pasta, "Mir4Client", "MirMobile", "Content", "additional", "buildversion.ini");
                if (!File.Exists(ini)) return false;
                string a = "", b = "", c = "";
                // Fallback: Major.Minor.Patch from the ini; values 1, 2 and 3 give "1.2.3".
                // Substring(13) skips each 13-character key with its '='.
                foreach (var rawLine in File.ReadAllLines(ini))
                {
                    var line = rawLine.Trim();
                    if (line.StartsWith("MajorVersion=")) a = line.Substring(13).Trim();
                    else if (line.StartsWith("MinorVersion=")) b = line.Substring(13).Trim();
                    else if (line.StartsWith("PatchVersion=")) c = line.Substring(13).Trim();
                }
                return (a + "." + b + "." + c) == versao;
            }
            catch { return false; }
        }

        public static string ServidorDe(string patch)
        {
            string serv = (patch ?? "").TrimEnd('/');
            if (serv.EndsWith("/launcher", StringComparison.OrdinalIgnoreCase))
                serv = serv.Substring(0, serv.Length - "/launcher".Length);
            if (!string.IsNullOrEmpty(serv)) return serv;
            if (!string.IsNullOrEmpty(Mystic.Servidor)) return Mystic.Servidor.TrimEnd('/');
            return "";
        }

        public static string HostDoServidor(string servidor)
        {
            string s = (servidor ?? "").Trim();
            if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) s = s.Substring(7);
            else if (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) s = s.Substring(8);
            int fim = s.IndexOfAny(new char[] { '/', '\\' });
            if (fim >= 0) s = s.Substring(0, fim);
            int dois = s.LastIndexOf(':');
            if (dois > 0 && s.IndexOf(':') == dois) s = s.Substring(0, dois);
            return s.Trim();
        }

        public static void AplicarServidor(string pasta, string servidor)
        {
            // Passes a null manifest, so the Manifesto line is taken from the existing Mystic.ini.
            AplicarServidor(pasta, servidor, null);
        }

        // o Jogar.bat do proprio pacote e o responsavel por apontar a pasta nova
        public const string JogarBat = "@echo off\r\n" +
            "rem GarreTix - abre o launcher DESTA pasta (gerado pelo instalador).\r\n" +
            "setlocal\r\n" +
            "net session >nul 2>&1 || (powershell -NoProfile -WindowStyle Hidden -Command \"Start-Process -FilePath '%~f0' -Verb RunAs -WindowStyle Minimized\" & exit /b)\r\n" +
            "set \"MYSTIC=%~dp0\"\r\n" +
            "if \"%MYSTIC:~-1%\"==\"\\\" set \"MYSTIC=%MYSTIC:~0,-1%\"\r\n" +
            "if not exist \"%MYSTIC%\\Mir4Launcher\\Mir4Launcher.exe\" (echo Nao achei Mir4Launcher\\Mir4Launcher.exe ao lado deste Jogar.bat. & pause & exit /b 1)\r\n" +
            "reg add \"HKCU\\Software\\WEMADE\\Mir4Launcher\" /v ProgramFolder /t REG_SZ /d \"%MYSTIC%\" /f >nul\r\n" +
            "reg add \"HKCU\\Software\\WEMADE\\Mir4Launcher\" /v ProgramPath /t REG_SZ /d \"%MYSTIC%\\Mir4Launcher\\Mir4Launcher.exe\" /f >nul\r\n" +
            "reg add \"HKLM\\SOFTWARE\\WOW6432Node\\WEMADE\\Mir4Launcher\" /v ProgramFolder /t REG_SZ /d \"%MYSTIC%\" /f >nul 2>&1\r\n" +
            "reg add \"HKLM\\SOFTWARE\\WOW6432Node\\WEMADE\\Mir4Launcher\" /v ProgramPath /t REG_SZ /d \"%MYSTIC%\\Mir4Launcher\\Mir4Launcher.exe\" /f >nul 2>&1\r\n" +
            // Servidor do Mystic.ini: reaplica no .config do launcher e no ServerInfoURL do buildversion.ini
            "powershell -NoProfile -ExecutionPolicy Bypass -Command \"$r=$env:MYSTIC; $f=Join-Path $r 'Mystic.ini'; if (Test-Path -LiteralPath $f) { $s=((Get-Content -LiteralPath $f) | Where-Object { $_ -match '^\\s*Servidor\\s*=' } | Select-Object -First 1); if ($s) { $s=($s -replace '^\\s*Servidor\\s*=\\s*','').Trim().TrimEnd('/'); $cf=Join-Path $r 'Mir4Launcher\\Mir4Launcher.exe.config'; try { [xml]$x=Get-Content -LiteralPath $cf; $a=$x.configuration.appSettings.add | Where-Object { $_.key -eq 'patch' }; if ($a -and $a.value -ne ($s + '/launcher')) { $a.value=$s + '/launcher'; $x.Save($cf) } } catch {}; $ini=Join-Path $r 'Mir4Client\\MirMobile\\Content\\additional\\buildversion.ini'; if (Test-Path -LiteralPath $ini) { $t=[IO.File]::ReadAllText($ini); $n=[regex]::Replace($t, '(?m)^[ \\t]*ServerInfoURL[ \\t]*=[^\\r\\n]*', ('ServerInfoURL=' + [char]34 + $s + '/serverinfo.json' + [char]34)); if ($n -ne $t) { [IO.File]::WriteAllText($ini, $n) } } } }\"\r\n" +
            // Versao do jogo no clientdata.mgd, pedida a API do launcher
            "powershell -NoProfile -ExecutionPolicy Bypass -Command \"$r=$env:MYSTIC; try { [xml]$c=Get-Content -LiteralPath (Join-Path $r 'Mir4Launcher\\Mir4Launcher.exe.config'); $p=($c.configuration.appSettings.add | Where-Object { $_.key -eq 'patch' }).value; if ($p) { $v=[string](Invoke-RestMethod -Method Post -Uri ($p.TrimEnd('/') + '/getGameVersion') -Body '{\\\"ServiceID\\\":720}' -ContentType 'application/json' -TimeoutSec 10).ReleaseGameVersion; if ($v -and $v -ne '0') { $d=Join-Path $env:LOCALAPPDATA 'Mir4Launcher'; New-Item -ItemType Directory -Force -Path $d | Out-Null; [IO.File]::WriteAllText((Join-Path $d 'clientdata.mgd'), ('{\\\"client_version\\\":\\\"' + $v + '\\\",\\\"one_process_id\\\":\\\"-1\\\",\\\"two_process_id\\\":\\\"-1\\\"}')) } } } catch {}\"\r\n" +
            "start \"\" /D \"%MYSTIC%\\Mir4Launcher\" \"%MYSTIC%\\Mir4Launcher\\Mir4Launcher.exe\"\r\n" +
            "exit /b 0\r\n";

        public static void AplicarServidor(string pasta, string servidor, string manifesto)
        {
            // An empty server changes nothing.
            if (string.IsNullOrEmpty(servidor)) return;

            // The Manifesto line uses the argument, else the value already in the ini, else an
            // empty string; written as UTF-8 without BOM.
            File.WriteAllText(Path.Combine(pasta, "Mystic.ini"),
                "; GarreTix - endereco do servidor. Para trocar de servidor, mude so estas linhas (pode ser IP ou dominio).\r\n" +
                "Servidor=" + servidor + "\r\n" +
                "Manifesto=" + (manifesto ?? Mystic.LerIni(pasta, "Manifesto") ?? "") + "\r\n",
                new UTF8Encoding(false));

            var hostIP = HostDoServidor(servidor);
            // servidor.txt is written only when a host could be extracted.
            if (!string.IsNullOrEmpty(hostIP))
            {
                File.WriteAllText(Path.Combine(pasta, "servidor.txt"),
                    "# IP do servidor MIR4 (so mude a linha de baixo).\r\n" +
                    "# Gravado pelo instalador a partir do manifesto.\r\n" +
                    "# Linhas com # sao ignoradas.\r\n" + hostIP + "\r\n",
                    new UTF8Encoding(false));
            }

            // Best-effort; a failure here does not stop the config and ini updates below.
            try { Textos.Gravar(pasta, hostIP); } catch { }

            // Troca so o endereco: as outras chaves continuam como o pacote mandou.
            AjustarConfig(Path.Combine(pasta, "Mir4Launcher", "Mir4Launcher.exe.config"), servidor + "/launcher");

            string ini = Path.Combine(pasta, "Mir4Client", "MirMobile", "Content", "additional", "buildversion.ini");
            if (File.Exists(ini))
            {
                var txt = File.ReadAllText(ini);
                // Multiline regex: every ServerInfoURL line is replaced with the quoted server URL
                // plus /serverinfo.json; a file without such a line is written back unchanged.
                txt = System.Text.RegularExpressions.Regex.Replace(txt,
                    @"(?m)^[ \t]*ServerInfoURL[ \t]*=[^\r\n]*",
                    "ServerInfoURL=\"" + servidor + "/serverinfo.json\"");
                File.WriteAllText(ini, txt, new UTF8Encoding(false));
            }
        }


        public static void BaixarBanners(string pasta, string servidor)
        {
            // Posts "{}" to the launcher's getMainImage and saves each listed image into the
            // launcher cache.
            if (string.IsNullOrEmpty(servidor) || string.IsNullOrEmpty(pasta)) return;

            string cache = Path.Combine(pasta, "Mir4Launcher", "cache");
            Directory.CreateDirectory(cache);

            var resposta = Rede.EnviarTexto(servidor.TrimEnd('/') + "/launcher/getMainImage", "{}");
            var js = new JavaScriptSerializer();
            var raiz = js.Deserialize<System.Collections.Generic.Dictionary<string, object>>(resposta);
            object listaBruta;
            if (raiz == null || !raiz.TryGetValue("ImageFileData", out listaBruta) || listaBruta == null) return;

            // The ImageFileData value is taken as text and parsed again as a JSON array of URLs.
            var lista = js.Deserialize<System.Collections.ArrayList>(Convert.ToString(listaBruta));
            if (lista == null || lista.Count == 0) return;

            var nomes = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int i = 0;
            foreach (var item in lista)
            {
                string url = Rede.PreferirHttp(Convert.ToString(item));
                if (string.IsNullOrEmpty(url)) continue;
                i++;

                // The name comes from the URL path; if the URL can't be parsed "1.png" stays, and
                // an empty or invalid name becomes the position, such as "2.png".
                string nome = "1.png";
                try { nome = Path.GetFileName(new Uri(url).AbsolutePath); } catch { }
                if (string.IsNullOrEmpty(nome) || nome.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    nome = i + ".png";

                // A failed download throws out of the method, so the pruning below runs only after
                // every image was saved.
                Rede.BaixarArquivo(url, Path.Combine(cache, nome));
                nomes.Add(nome);
            }

            // tira os de versoes antigas: sem isso o launcher mistura os arquivos de
            // dias diferentes no mesmo balanco de imagem
            foreach (var arq in Directory.GetFiles(cache, "*.*"))
            {
                string ext = Path.GetExtension(arq).ToLowerInvariant();
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg") continue;
                if (!nomes.Contains(Path.GetFileName(arq))) { try { File.Delete(arq); } catch { } }
            }
        }


        public static string GravarJogarBat(string pasta)
        {
            // Overwrites any Jogar.bat in the folder with the JogarBat text.
            var bat = Path.Combine(pasta, "Jogar.bat");
            File.WriteAllText(bat, JogarBat, new UTF8Encoding(false));
            return bat;
        }

        void Finalizar(Estado e)
        {
            // Common final steps for both paths; it throws if the launcher named by the manifest
            // is not in the folder.
            Etapa = Txt.T("Terminando...", "Finishing...");
            Detalhe = "";
            LauncherExe = Path.Combine(pasta, m.Launcher);
            if (!File.Exists(LauncherExe))
                throw new Exception(Txt.T("O launcher não veio no pacote: ", "The launcher is missing from the package: ") + m.Launcher);

            // The server comes from the manifest, or is derived from its Patch URL.
            string servDestino = !string.IsNullOrEmpty(m.Servidor) ? m.Servidor : ServidorDe(m.Patch);
            AplicarServidor(pasta, servDestino, m.Url);
            // Copying the executable and fetching banners are best-effort: failures are logged and
            // installation continues.
            try { Mystic.CopiarSe(pasta); } catch (Exception ex) { Log("copia do exe: " + ex.Message); }
            try { BaixarBanners(pasta, servDestino); } catch (Exception ex) { Log("banners: " + ex.Message); }
            Log("servidor=" + servDestino);

            // Written after the server settings; JaInstalado reads this file on later runs.
            File.WriteAllText(Path.Combine(pasta, "mystic-versao.txt"), m.Versao);

            if (Registrar)
            {
                // HKCU values pointing the launcher at this folder and executable.
                using (var k = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\WEMADE\Mir4Launcher"))
                {
                    k.SetValue("ProgramFolder", pasta, RegistryValueKind.String);
                    k.SetValue("ProgramPath", LauncherExe, RegistryValueKind.String);
                }
                Log("HKCU ProgramFolder=" + pasta);
            }

            // icone: um arquivo .ico de verdade, para os atalhos nao herdarem o icone do
            // .exe que abrem
            var ico = Path.Combine(pasta, "GarreTix.ico");
            try
            {
                // The embedded icon is copied out; any failure, including a missing resource,
                // makes the shortcuts use the launcher's own icon.
                using (var st = System.Reflection.Assembly.GetExecutingAssembly()
                                .GetManifestResourceStream("BrameVik.icone.ico"))
                using (var fs = File.Create(ico))
                    st.CopyTo(fs);
            }
            catch { ico = LauncherExe; }

            // O "Jogar.bat" e gravado por cima do que veio no pacote: sozinho ele
            // aponta a chave WEMADE de volta para esta pasta.
            var jogarBat = GravarJogarBat(pasta);
            Log("Jogar.bat=" + jogarBat);

            // atalhos
            if (Atalhos)
            {
                // Desktop and Start-menu shortcuts both point at GarreTix.exe in the folder; in
                // reactivation mode existing .lnk files are left as they are.
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Reparar/reativar: so preenche o atalho que faltar.
                if (!AtalhosSoSeFaltar || !File.Exists(Path.Combine(desktop, m.Nome + ".lnk")))
                    Atalho.Criar(Path.Combine(desktop, m.Nome + ".lnk"),
                                 Path.Combine(pasta, "GarreTix.exe"), ico, Txt.T("Jogar ", "Play ") + m.Nome);

                var menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), m.Nome);
                Directory.CreateDirectory(menu);
                if (!AtalhosSoSeFaltar || !File.Exists(Path.Combine(menu, m.Nome + ".lnk")))
                    Atalho.Criar(Path.Combine(menu, m.Nome + ".lnk"),
                                 Path.Combine(pasta, "GarreTix.exe"), ico, Txt.T("Jogar ", "Play ") + m.Nome);
                Log("atalhos criados");
            }

            // apaga a pasta de download se ficou vazia
            try
            {
                // _download is removed only when empty; a quick restore (dl null) skips this.
                if (dl != null && Directory.Exists(dl) && Directory.GetFileSystemEntries(dl).Length == 0)
                    Directory.Delete(dl);
            }
            catch { }

            // Phase instalado with offset 0, so the next Executar does not resume extraction.
            e.Fase = "instalado";
            e.Offset = 0;
            e.Gravar();
            Etapa = Txt.T("Pronto! O ", "Done! ") + m.Nome + Txt.T(" está instalado.", " is installed.");
            Detalhe = pasta;
            // Progress forced to the end.
            Interlocked.Exchange(ref Feito, Total);
        }

        // Atualiza a configuracao do launcher mantendo todas as chaves do pacote.
        public static void AjustarConfig(string arquivo, string patch)
        {
            // XmlResolver = null stops the load from fetching external resources.
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            // A missing config gets a minimal one that only declares the .NET 4.8 runtime.
            if (File.Exists(arquivo)) doc.Load(arquivo);
            else doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                             "<configuration><startup><supportedRuntime version=\"v4.0\" " +
                             "sku=\".NETFramework,Version=v4.8\" /></startup></configuration>");

            var raiz = doc.DocumentElement;
            var apps = raiz.SelectSingleNode("appSettings") as XmlElement;
            // appSettings is placed after startup when present, otherwise as the first child.
            if (apps == null)
            {
                apps = doc.CreateElement("appSettings");
                var startup = raiz.SelectSingleNode("startup");
                if (startup != null) raiz.InsertAfter(apps, startup); else raiz.PrependChild(apps);
            }
            // Only the patch entry is created or overwritten; other keys keep their values.
            var patchAdd = apps.SelectSingleNode("add[@key='patch']") as XmlElement;
            if (patchAdd == null)
            {
                patchAdd = doc.CreateElement("add");
                patchAdd.SetAttribute("key", "patch");
                apps.AppendChild(patchAdd);
            }
            patchAdd.SetAttribute("value", patch);

            // liga TLS forte e as versoes padrao do sistema no launcher
            var runtime = raiz.SelectSingleNode("runtime") as XmlElement;
            if (runtime == null) { runtime = doc.CreateElement("runtime"); raiz.AppendChild(runtime); }
            // The two TLS switches are added when absent; if both names already appear, the value
            // is left as it is, whatever it sets them to.
            var ctx = runtime.SelectSingleNode("AppContextSwitchOverrides") as XmlElement;
            if (ctx == null)
            {
                ctx = doc.CreateElement("AppContextSwitchOverrides");
                ctx.SetAttribute("value", "Switch.System.Net.DontEnableSchUseStrongCrypto=false;Switch.System.Net.DontEnableSystemDefaultTlsVersions=false");
                runtime.AppendChild(ctx);
            }
            else
            {
                string v = ctx.GetAttribute("value") ?? "";
                bool f1 = v.IndexOf("DontEnableSchUseStrongCrypto", StringComparison.OrdinalIgnoreCase) >= 0;
                bool f2 = v.IndexOf("DontEnableSystemDefaultTlsVersions", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!(f1 && f2))
                {
                    // A ';' is added before appending to an existing list.
                    if (v.Length > 0 && !v.EndsWith(";")) v += ";";
                    ctx.SetAttribute("value", v + "Switch.System.Net.DontEnableSchUseStrongCrypto=false;Switch.System.Net.DontEnableSystemDefaultTlsVersions=false");
                }
            }

            // Saving creates the file when it did not exist; the Windows TLS adjustment that
            // follows is best-effort.
            doc.Save(arquivo);
            try { Rede.AjustarTlsWindows(); } catch { }
        }
    }

}
