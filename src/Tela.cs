/*
 * Runs the installer window as a chain of steps. When shown, it reads the manifest on a background
 * thread and hands the result back to the UI thread. Install or Repair then starts a Motor on a
 * worker thread. A 250 ms UI timer polls that Motor until the thread ends, and then shows the
 * result. The fields m (manifest), mo (current Motor), t (worker) and pasta (folder) are shared by
 * these steps, and Livre keeps the buttons in line with them. Closing mid-run pauses the Motor and
 * waits for it to stop.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace BrameVik
{
    // Janela do instalador: lê o manifesto, instala, pausa/continua, repara e oferece JOGAR.
    public class Tela : Form
    {
        /// <summary>
        /// Manifest address; it is read again on every call to LerManifesto, including the Try
        /// again button.
        /// </summary>
        readonly string url;
        readonly bool direto;       // aberta pelo Jogar: vai direto para a conferência
        /// <summary>
        /// Stays null until a manifest read succeeds; while null, Repair stays disabled and Install
        /// only retries the read.
        /// </summary>
        Manifesto m;
        /// <summary>
        /// Motor of the current or last run; the timer, Pause and OnFormClosing all act on it, and
        /// Comecar replaces it on each start.
        /// </summary>
        Motor mo;
        /// <summary>
        /// Worker of the last start; the timer uses IsAlive to detect the end, and OnFormClosing
        /// joins it.
        /// </summary>
        Thread t;
        /// <summary>
        /// Trimmed folder of the last start; Jogar launches the installed exe from here.
        /// </summary>
        string pasta;

        readonly Label titulo = new Label(), etapa = new Label(), detalhe = new Label(), info = new Label();
        /// <summary>
        /// Range is 0..1000, so the bar moves in tenths of a percent; Mostrar scales Feito/Total
        /// into it.
        /// </summary>
        readonly ProgressBar barra = new ProgressBar { Maximum = 1000 };
        readonly TextBox caixa = new TextBox();
        readonly Button procurar = new Button(), instalar = new Button(), reparar = new Button(), pausar = new Button(), jogar = new Button();
        /// <summary>
        /// A Forms timer raises Tick on the UI thread, so its handler can update controls without
        /// Invoke.
        /// </summary>
        readonly System.Windows.Forms.Timer relogio = new System.Windows.Forms.Timer { Interval = 250 };

        /// <summary>
        /// With no folder given, the constructor falls back to the folder saved in the state file.
        /// </summary>
        public Tela(string url) : this(url, null, false) { }

        /// <summary>
        /// An explicit pasta overrides the saved folder; direto makes Lido start a repair as soon
        /// as the manifest is read.
        /// </summary>
        public Tela(string url, string pasta, bool direto)
        {
            this.url = url;
            this.direto = direto;
            Text = Txt.T("Instalador GarreTix", "GarreTix installer");
            ClientSize = new Size(560, 250);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Por(titulo, 12, 12, 536, 36, "GarreTix", null);
            titulo.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
            Por(caixa, 12, 56, 440, 24, null, null);
            Por(procurar, 460, 54, 88, 26, "...", Procurar);
            Por(etapa, 12, 92, 536, 20, null, null);
            Por(detalhe, 12, 114, 536, 36, null, null);
            Por(barra, 12, 154, 536, 20, null, null);
            Por(info, 12, 178, 536, 20, null, null);
            Por(instalar, 12, 208, 120, 30, Txt.T("Instalar", "Install"), delegate { Comecar(false); });
            Por(reparar, 140, 208, 120, 30, Txt.T("Reparar", "Repair"), delegate { Comecar(true); });
            // Pause only asks the Motor to stop; the thread then ends, the timer calls Fim, and
            // Fim relabels Install as Resume when the Motor reports Pausado.
            Por(pausar, 268, 208, 120, 30, Txt.T("Pausar", "Pause"), delegate { mo.Cancelar = true; });
            Por(jogar, 428, 208, 120, 30, Txt.T("JOGAR", "PLAY"), Jogar);
            jogar.Visible = pausar.Enabled = false;
            // Mostrar runs before the IsAlive check, so the Motor's final state is shown once
            // before Fim stops the timer.
            relogio.Tick += delegate
            {
                Mostrar(mo);
                if (!t.IsAlive) Fim(mo);
            };

            // o instalador continua de onde parou: a pasta vem do arquivo de estado
            var est = Estado.Ler();
            // Priority is the explicit folder, then the saved one, then empty; Lido replaces an
            // empty box with a default.
            caixa.Text = pasta ?? (est != null ? est.Pasta : "");
        }

        /// <summary>
        /// Places a control at fixed pixel bounds; a null text keeps the control's own text, and a
        /// null handler adds no click.
        /// </summary>
        void Por(Control c, int x, int y, int w, int h, string texto, EventHandler clique)
        {
            c.Bounds = new Rectangle(x, y, w, h);
            if (texto != null) c.Text = texto;
            if (clique != null) c.Click += clique;
            Controls.Add(c);
        }

        /// <summary>
        /// livre true means idle: the folder and Install are usable, Repair needs a manifest, and
        /// Pause is enabled only while busy with a Motor. So during the manifest read, when mo may
        /// still be null, Pause stays off.
        /// </summary>
        void Livre(bool livre)
        {
            caixa.Enabled = procurar.Enabled = instalar.Enabled = livre;
            reparar.Enabled = livre && m != null;
            pausar.Enabled = !livre && mo != null;
        }

        /// <summary>
        /// The read starts here, not in the constructor, because BeginInvoke in LerManifesto needs
        /// the window handle, which exists once the form is shown.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LerManifesto();
        }

        /// <summary>
        /// Any exception from Manifesto.Ler is turned into a message by Rede.Mensagem; Lido then
        /// receives either the manifest or that message on the UI thread.
        /// </summary>
        void LerManifesto()
        {
            Livre(false);
            etapa.Text = Txt.T("Lendo o manifesto...", "Reading the manifest...");
            detalhe.Text = "";
            new Thread(() =>
            {
                Manifesto lido = null;
                string erro = null;
                try { lido = Manifesto.Ler(url); } catch (Exception ex) { erro = Rede.Mensagem(ex); }
                try { BeginInvoke((Action)(() => Lido(lido, erro))); } catch (InvalidOperationException) { }   // janela já fechada
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// On failure, Install becomes Try again; because m is null, the next click reads the
        /// manifest again instead of installing.
        /// </summary>
        void Lido(Manifesto lido, string erro)
        {
            m = lido;
            Livre(true);
            if (m == null)
            {
                etapa.Text = Txt.T("Não consegui ler o manifesto.", "Could not read the manifest.");
                detalhe.Text = erro;
                instalar.Text = Txt.T("Tentar de novo", "Try again");
                return;
            }
            // The title shows the name, the version and the package size from Formato.Bytes.
            titulo.Text = m.Nome + " " + m.Versao + " — " + Formato.Bytes(m.TamanhoPacote);
            instalar.Text = Txt.T("Instalar", "Install");
            etapa.Text = Txt.T("Escolha a pasta e clique em Instalar.", "Choose the folder and click Install.");
            // Only an empty box gets the default: the drive root of the current directory plus the
            // manifest folder, so C:\Users\x with "GarreTix" gives C:\GarreTix.
            if (caixa.Text.Length == 0) caixa.Text = Path.Combine(Path.GetPathRoot(Environment.CurrentDirectory), m.Pasta);
            if (direto) Comecar(true);
        }

        void Procurar(object s, EventArgs e)
        {
            using (var d = new FolderBrowserDialog { SelectedPath = caixa.Text })
                if (d.ShowDialog(this) == DialogResult.OK) caixa.Text = d.SelectedPath;
        }

        /// <summary>
        /// The manifest, a new Motor and the folder are copied into locals, so the worker keeps
        /// this start's values even if the fields change later. Install runs Motor.Rodar. Repair
        /// tries the file list first: if the list reads, it uses RodarRapido; if the list is null,
        /// it uses a full Rodar in repair mode. If reading the list throws, the Motor is marked
        /// failed and Fim shows the message.
        /// </summary>
        void Comecar(bool rep)
        {
            if (m == null) { LerManifesto(); return; }
            // A non-null result is the reason to show; nothing starts.
            string proibida = PastaProibida(caixa.Text);
            if (proibida != null) { MessageBox.Show(this, proibida, "GarreTix"); return; }
            // Trimmed the same way PastaProibida trims, so the checked path is the one that gets
            // installed to.
            pasta = caixa.Text.Trim();
            var man = m;
            var motor = mo = new Motor();
            string destino = pasta;
            t = new Thread(() =>
            {
                if (!rep) { motor.Rodar(man, destino, false); return; }
                ListaArquivos l;
                try { l = ListaArquivos.Ler(man); }
                catch (Exception ex) { motor.Erro = Rede.Mensagem(ex); motor.Falhou = true; return; }
                if (l != null) motor.RodarRapido(man, l, destino);
                else motor.Rodar(man, destino, true);
            }) { IsBackground = true };
            jogar.Visible = false;
            // mo is already set here, so Livre(false) enables Pause.
            Livre(false);
            t.Start();
            // The timer starts after the thread, so the first Tick sees the new thread through
            // t.IsAlive.
            relogio.Start();
        }

        // Andamento do Motor; Fim mostra o resultado quando ele para.
        void Mostrar(Motor x)
        {
            etapa.Text = x.Etapa;
            detalhe.Text = x.Detalhe;
            // Total and Feito are longs written by the worker thread; Interlocked.Read keeps a
            // 32-bit process from reading a half-written value.
            long total = Interlocked.Read(ref x.Total), feito = Interlocked.Read(ref x.Feito);
            // For example, Feito 40 of Total 100 gives 400, which is 40%; a Total of 0 leaves the
            // bar empty.
            barra.Value = total > 0 ? (int)Math.Max(0, Math.Min(1000, feito * 1000 / total)) : 0;
            // The speed is shown only when positive; for example, 13107200 bytes/s shows as 12.5
            // MB/s.
            info.Text = x.Info + (x.Velocidade > 0 ? "  " + Formato.Bytes((long)x.Velocidade) + "/s" : "");
        }

        void Fim(Motor x)
        {
            relogio.Stop();
            Livre(true);
            pausar.Enabled = false;
            // A paused run offers Resume, which restarts through Comecar with the same folder.
            instalar.Text = x.Pausado ? Txt.T("Continuar", "Resume") : Txt.T("Instalar", "Install");
            if (x.Falhou)
            {
                etapa.Text = Txt.T("A instalação falhou.", "The installation failed.");
                detalhe.Text = x.Erro;
            }
            // JOGAR appears only after a run that finished; a failure or a pause keeps it hidden.
            jogar.Visible = x.Acabou;
        }

        void Jogar(object s, EventArgs e)
        {
            // Starts the installed exe with --jogar, using the install folder as its working
            // directory, and then closes the installer.
            Process.Start(new ProcessStartInfo(Path.Combine(pasta, "GarreTix.exe"), "--jogar")
            { UseShellExecute = true, WorkingDirectory = pasta });
            Close();
        }

        // Fechar no meio pausa o Motor e espera ele parar, para o estado ficar gravado.
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Join blocks the UI thread until the Motor stops; the worker is a background thread,
            // so without the join, process exit could cut it off before it saves its state.
            if (t != null && t.IsAlive)
            {
                mo.Cancelar = true;
                t.Join();
            }
            base.OnFormClosing(e);
        }

        // null = pasta boa; senão o motivo e o que fazer, em duas linhas.
        public static string PastaProibida(string pasta)
        {
            // A null path makes Trim throw; the catch turns that, and any invalid path, into the
            // invalid-path message.
            string cheia;
            try { cheia = Path.GetFullPath(pasta.Trim()); }
            catch { cheia = null; }
            if (string.IsNullOrWhiteSpace(pasta) || cheia == null)
                return Txt.T("O caminho da pasta não é válido.\nEscolha outra pasta, por exemplo C:\\GarreTix.",
                    "The folder path is not valid.\nChoose another folder, for example C:\\GarreTix.");
            char[] sep = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string sem = cheia.TrimEnd(sep);
            // This rejects a drive root: "C:\" trims to "C:", which is no longer than its root
            // "C:", and "/" trims to "", the same as its trimmed root.
            if (sem.Length <= Path.GetPathRoot(cheia).TrimEnd(sep).Length)
                return Txt.T("Não instale na raiz do disco.\nEscolha uma pasta dentro dele, por exemplo C:\\GarreTix.",
                    "Do not install at the root of a drive.\nChoose a folder inside it, for example C:\\GarreTix.");
            foreach (var f in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string sp = Environment.GetFolderPath(f).TrimEnd(sep);
                // An empty path means the folder is not defined here; without the skip, sp plus a
                // separator would be just "\" or "/", and every rooted path starting with it would
                // be refused.
                if (sp.Length == 0) continue;
                // The separator is appended before the prefix test, so C:\Program FilesX does not
                // count as inside C:\Program Files; the comparison ignores case, as Windows paths
                // do.
                if (sem.Equals(sp, StringComparison.OrdinalIgnoreCase) || sem.StartsWith(sp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return Txt.T("O Windows protege esta pasta e o jogo não consegue gravar nela.\nEscolha outra pasta, por exemplo C:\\GarreTix.",
                        "Windows protects this folder and the game cannot write to it.\nChoose another folder, for example C:\\GarreTix.");
            }
            return null;
        }

        // Desenha a janela na etapa pedida (inicio, progresso, pronto, erro) e grava um PNG.
        public void Foto(string qual, string saida)
        {
            // A Motor that no thread runs, with Total 100, so Feito counts as a percentage: the
            // progress stage shows 40% at 12.5 MB/s.
            var x = new Motor { Total = 100 };
            if (qual == "progresso")
            {
                x.Etapa = string.Format(Txt.T("Baixando (parte {0} de {1})", "Downloading (part {0} of {1})"), 2, 5);
                x.Feito = 40;
                x.Velocidade = 12.5 * 1024 * 1024;
                // mo is set so Livre(false) enables Pause, as during a real download.
                mo = x;
                Livre(false);
            }
            else if (qual == "pronto") { x.Acabou = true; x.Etapa = Txt.T("Pronto! O GarreTix está instalado.", "Done! GarreTix is installed."); x.Feito = 100; }
            else if (qual == "erro") { x.Falhou = true; x.Erro = Txt.T("O servidor não tem o arquivo do pacote (404)", "The server does not have the package file (404)"); }
            else x.Etapa = Txt.T("Escolha a pasta e clique em Instalar.", "Choose the folder and click Install.");
            Mostrar(x);
            // Every stage except progress goes through Fim, which sets the final button texts and
            // whether JOGAR shows.
            if (qual != "progresso") Fim(x);
            using (var bmp = new Bitmap(Width, Height))
            {
                DrawToBitmap(bmp, new Rectangle(Point.Empty, Size));
                // o DrawToBitmap do Mono não desenha os controles: cada um vai no seu lugar
                int borda = (Width - ClientSize.Width) / 2, topo = Height - ClientSize.Height - borda;
                using (var g = Graphics.FromImage(bmp))
                    foreach (Control c in Controls)
                        using (var b = new Bitmap(c.Width, c.Height))
                        {
                            c.DrawToBitmap(b, new Rectangle(Point.Empty, c.Size));
                            if (c != jogar || x.Acabou) g.DrawImage(b, borda + c.Left, topo + c.Top);   // Visible é falso com a janela fechada
                        }
                bmp.Save(saida, ImageFormat.Png);
            }
        }
    }
}
