/*
 * A borderless WinForms window that runs either an install or an uninstall as three steps held in
 * passo: 0 is the choice screen, 1 runs the work on a background thread behind a progress bar, and
 * 2 is the finished card. The primary button drives the flow through Primario, and each worker
 * thread returns to the UI thread with BeginInvoke, sets passo and calls MostrarPasso, which sets
 * visibility and then calls AplicarTextos for the language-dependent text. Uninstalling uses two
 * processes: the window copies its own executable to the temp folder, starts the copy with the
 * folder and its own process id, and closes; the copy, built with pastaRemover, waits for that
 * process, removes the folder and deletes itself once closed. Pintar draws everything by hand,
 * scaled from the primary button's real width, and PintarFundo lets child controls reuse the
 * background. Environment variables turn on unattended screenshot modes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace WellaBex.Launcher {

// Instalador e desinstalador numa só janela: a própria janela troca de passo.
internal sealed class TelaInstalacao : Form, IFundo {
    /// <summary>
    /// ReleaseCapture and SendMessage move the window by dragging its header; PrintWindow copies
    /// the window into a bitmap for the screenshot modes.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool ReleaseCapture();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);

    /// <summary>
    /// Fixed for the window's life; it picks the texts, the visible controls and whether Primario
    /// installs or uninstalls.
    /// </summary>
    readonly ModoTela modo;
    readonly Image fundo, logo;
    /// <summary>
    /// Started in OnLoad unless in print mode or running as the copied uninstaller; disposed in
    /// OnFormClosed.
    /// </summary>
    readonly Musica musica = new Musica();
    /// <summary>
    /// The primary button's 168-pixel design width is the scale reference that Pintar and
    /// MostrarPasso divide by.
    /// </summary>
    readonly BotaoAzul primario = new BotaoAzul { Principal = true, Raio = 12f, Icone = Icone.Jogar },
        secundario = new BotaoAzul { Discreto = true, Raio = 12f },
        alterar = new BotaoAzul { Discreto = true, Raio = 10f },
        som = new BotaoAzul { Redondo = true },
        fechar = new BotaoAzul { Icone = Icone.Fechar, Redondo = true };
    readonly CaixaMarcar atalho = new CaixaMarcar { Marcado = true };
    readonly Barra barra = new Barra { Visible = false };
    readonly Dialogo dialogo = new Dialogo();
    readonly ToolTip dica = new ToolTip { InitialDelay = 400 };
    readonly System.Collections.Generic.List<BotaoBandeira> bandeiras = new System.Collections.Generic.List<BotaoBandeira>();
    /// <summary>
    /// pasta is the target folder shown in the path box; estadoTexto is the status line drawn only
    /// during passo 1.
    /// </summary>
    string pasta, estadoTexto = "";
    /// <summary>
    /// 0 = choosing, 1 = working (closing blocked, bar shown), 2 = finished card.
    /// </summary>
    int passo;
    /// <summary>
    /// Set only in the copied uninstaller; it triggers automatic removal, hides the flags and sound
    /// button, and makes the executable delete itself on close.
    /// </summary>
    readonly string pastaRemover;
    /// <summary>
    /// Id of the process that started the copy; 0 means there is nothing to wait for.
    /// </summary>
    readonly int pidEsperar;

    public TelaInstalacao(ModoTela modo, string pastaRemover = null, int pidEsperar = 0) {
        this.modo = modo; this.pastaRemover = pastaRemover; this.pidEsperar = pidEsperar;
        // Install starts from the default folder; uninstall uses the folder passed in, or else the
        // folder of the running executable.
        pasta = modo == ModoTela.Instalar ? Instalacao.PastaPadrao : (pastaRemover ?? Path.GetDirectoryName(Application.ExecutablePath));
        Text = "Shadows Pokémon";
        // The SetBounds values below are in 96-dpi units and get scaled with the form.
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 480); BackColor = Cores.Fundo; ForeColor = Cores.Texto;
        Font = Tipo.F("Segoe UI", 10);
        DoubleBuffered = true; KeyPreview = true;
        fundo = Recurso("fundo.jpg"); logo = Recurso("logo.png");
        using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("icone.ico"))
            if (s != null) Icon = new Icon(s);

        // Flags sit 44 pixels apart from x=480, so the third one (b=2) is at x=568.
        for (int b = 0; b < Idioma.Codigos.Length; b++) {
            var bd = new BotaoBandeira(Idioma.Codigos[b]);
            bd.SetBounds(480 + b * 44, 12, 40, 40);
            bandeiras.Add(bd);
        }
        som.SetBounds(656, 12, 40, 40); fechar.SetBounds(704, 12, 40, 40);
        // AplicarTextos is rerun so the sound icon, accessible name and tooltip match the new mute
        // state.
        som.Click += delegate { musica.AlternarMudo(); AplicarTextos(); };
        fechar.Click += delegate { Close(); };
        // Campo do caminho à esquerda, botão alterar à direita; a caixa marcar ocupa a linha inteira (sem cortar o texto).
        alterar.SetBounds(560, 236, 176, 40); alterar.Click += delegate { EscolherPasta(); };
        atalho.SetBounds(20, 292, 520, 40);
        barra.SetBounds(24, 352, 712, 12);
        secundario.SetBounds(392, 408, 168, 48); primario.SetBounds(568, 408, 168, 48);
        primario.Font = Tipo.F("Segoe UI Black", 12); secundario.Font = Tipo.F("Segoe UI Semibold", 11); alterar.Font = Tipo.F("Segoe UI Semibold", 10);
        primario.Click += delegate { Primario(); }; secundario.Click += delegate { Close(); };
        AcceptButton = primario;

        Controls.AddRange(new Control[] { som, fechar, alterar, atalho, barra, secundario, primario, dialogo });
        Controls.AddRange(bandeiras.ToArray());
        // Tab order is set explicitly: primary, secondary, change folder, shortcut, then the
        // flags, sound and close.
        var tab = new System.Collections.Generic.List<Control> { primario, secundario, alterar, atalho };
        tab.AddRange(bandeiras.ToArray()); tab.Add(som); tab.Add(fechar);
        for (int t = 0; t < tab.Count; t++) tab[t].TabIndex = t;
        Idioma.Mudou += delegate { AplicarTextos(); };
        MouseDown += delegate(object s, MouseEventArgs e) {
            // Sends WM_NCLBUTTONDOWN with HTCAPTION (0xA1, 2) so Windows drags the borderless
            // window as if its title bar were pressed. Only the top 64 px strip (at 96 dpi, scaled
            // like Pintar) starts a drag, so clicks lower down still reach the form.
            if (e.Button == MouseButtons.Left && e.Y < (int)(64 * primario.Width / 168f)) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
        };
        // Uninstall has no folder or shortcut choice and no play icon from the first paint.
        if (modo == ModoTela.Desinstalar) {
            alterar.Visible = false; atalho.Visible = false; primario.Icone = Icone.Nenhum;
        }
        AplicarTextos();
    }

    /// <summary>
    /// A missing resource gives a blank 16×9 bitmap, so Pintar still has nonzero sizes to divide
    /// by.
    /// </summary>
    static Image Recurso(string nome) {
        var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(nome);
        return s != null ? Image.FromStream(s) : new Bitmap(16, 9);
    }

    /// <summary>
    /// Passo 1 shares the step 0 title and body; only passo 2 switches to the finished keys.
    /// </summary>
    string Titulo { get {
        if (modo == ModoTela.Instalar) return Idioma.T(passo == 2 ? "instalador.concluido.titulo" : "instalador.titulo");
        return Idioma.T(passo == 2 ? "desinstalar.concluido.titulo" : "desinstalar.titulo");
    } }
    string Corpo { get {
        if (modo == ModoTela.Instalar) return Idioma.T(passo == 2 ? "instalador.concluido.texto" : "instalador.texto");
        return Idioma.T(passo == 2 ? "desinstalar.concluido.texto" : "desinstalar.texto");
    } }

    /// <summary>
    /// Button captions are set only for passo 0 and 2; during passo 1 the primary button is hidden
    /// and the secondary keeps its earlier caption. Invalidate(true) repaints the children too.
    /// </summary>
    void AplicarTextos() {
        Text = Titulo;
        alterar.Text = alterar.AccessibleName = Idioma.T("instalador.alterar");
        dica.SetToolTip(alterar, Idioma.T("instalador.alterar.dica"));
        atalho.Text = atalho.AccessibleName = Idioma.T("instalador.atalho");
        som.Icone = musica.Mudo ? Icone.Mudo : Icone.Som;
        som.AccessibleName = musica.Mudo ? Idioma.T("launcher.som.ligar") : Idioma.T("launcher.som.desligar");
        dica.SetToolTip(som, som.AccessibleName); som.Invalidate();
        fechar.AccessibleName = Idioma.T("instalador.fechar"); dica.SetToolTip(fechar, fechar.AccessibleName);
        foreach (var bd in bandeiras) {
            bd.AccessibleName = Idioma.Nome(bd.Codigo);
            dica.SetToolTip(bd, Idioma.T("idioma.escolher") + ": " + Idioma.Nome(bd.Codigo)); bd.Invalidate();
        }
        if (passo == 0) {
            primario.Text = Idioma.T(modo == ModoTela.Instalar ? "instalador.instalar" : "desinstalar.botao");
            secundario.Text = Idioma.T("instalador.cancelar");
        } else if (passo == 2) {
            primario.Text = Idioma.T(modo == ModoTela.Instalar ? "instalador.abrir" : "instalador.fechar");
            secundario.Text = Idioma.T("instalador.fechar");
        }
        primario.AccessibleName = primario.Text; secundario.AccessibleName = secundario.Text;
        Invalidate(true);
    }

    /// <summary>
    /// The copied uninstaller posts Remover with BeginInvoke, so removal starts only after loading
    /// finishes.
    /// </summary>
    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e); CenterToScreen(); primario.Focus();
        if (Environment.GetEnvironmentVariable("SP_LAUNCHER_PRINT") == null && pastaRemover == null) musica.Iniciar();
        // Desinstalador recém-copiado: assume o papel de executar no cartão final — sem ele
        // a tela final "desinstalado" ficava para sempre com a barra indeterminada animada.
        if (modo == ModoTela.Desinstalar && pastaRemover != null)
            BeginInvoke((Action)Remover);
        // Modo de teste/capturas: percorre idiomas × passos sozinho e salva PNG de cada janela.
        string auto = Environment.GetEnvironmentVariable("SP_LAUNCHER_AUTO");
        // Auto mode needs both SP_LAUNCHER_AUTO (the output folder) and SP_LAUNCHER_TESTE=1.
        if (!string.IsNullOrEmpty(auto) && Environment.GetEnvironmentVariable("SP_LAUNCHER_TESTE") == "1") {
            var timer = new System.Windows.Forms.Timer { Interval = 1500 };
            timer.Tick += delegate {
                // Every 1.5 s it captures the window, except while the work runs or a dialog is
                // open, and then moves on by pressing the primary button itself.
                if (passo == 1 || dialogo.Aberto) return;
                // Ciclo com desinstalador reutilizado: instalar → desinstalar → confirmar → desinstalado.
                string nome = (modo == ModoTela.Instalar ? "instalar" : pastaRemover != null ? "desinstalar-final" : "desinstalar")
                    + "-passo" + passo + "-" + Idioma.Atual + ".png";
                // Flag 2 asks PrintWindow for the fully rendered content, which is then saved as a
                // PNG named after mode, step and language.
                using (var quadro = new Bitmap(ClientSize.Width, ClientSize.Height)) {
                    using (var gq = Graphics.FromImage(quadro)) {
                        IntPtr hq = gq.GetHdc(); PrintWindow(Handle, hq, 2); gq.ReleaseHdc(hq);
                        quadro.Save(Path.Combine(auto, nome), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                // The copied uninstaller closes after its final card; an install presses Primario
                // at every step, and at passo 2 that opens the game and closes. Uninstall at passo
                // 0 presses Primario, which starts the copy.
                if (passo == 2 && pastaRemover != null) { timer.Stop(); Close(); }
                else if (passo == 2 || pastaRemover == null) { if (passo == 2) timer.Stop(); Primario(); }
            };
            timer.Start();
        }
        string print = Environment.GetEnvironmentVariable("SP_LAUNCHER_PRINT");
        if (!string.IsNullOrEmpty(print)) {
            // A missing or unreadable SP_LAUNCHER_PASSO gives 0; a value of 2 first passes through
            // the working state (status text, bar at 0.6) and then shows the finished card.
            int passoPedido; int.TryParse(Environment.GetEnvironmentVariable("SP_LAUNCHER_PASSO") ?? "0", out passoPedido);
            if (passoPedido >= 1) { passo = 1; estadoTexto = Idioma.T(modo == ModoTela.Instalar ? "instalador.passo.atalhos" : "desinstalar.removendo"); barra.Fracao = 0.6; MostrarPasso(); }
            if (passoPedido >= 2) { passo = 2; MostrarPasso(); }
            // The 900 ms delay lets the window paint before the capture; the closing that follows
            // is allowed even at passo 1, because OnFormClosing lets print mode through.
            var t = new System.Windows.Forms.Timer { Interval = 900 };
            t.Tick += delegate {
                t.Stop(); Activate();
                using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height)) {
                    using (var g = Graphics.FromImage(bmp)) { IntPtr hdc = g.GetHdc(); PrintWindow(Handle, hdc, 2); g.ReleaseHdc(hdc); bmp.Save(print, System.Drawing.Imaging.ImageFormat.Png); }
                }
                Close();
            };
            t.Start();
        }
    }

    /// <summary>
    /// The chosen path is redrawn by Pintar, which is why Invalidate follows the change.
    /// </summary>
    void EscolherPasta() {
        using (var d = new FolderBrowserDialog { Description = Idioma.T("instalador.escolher_pasta"), SelectedPath = Directory.Exists(pasta) ? pasta : "", ShowNewFolderButton = true }) {
            if (d.ShowDialog(this) != DialogResult.OK) return;
            string escolhida = d.SelectedPath;
            // Pasta vazia ou já com o jogo: usa-a direto. Pasta errada/grande: cria uma "WellaBex" dentro.
            bool vazia = Directory.GetFileSystemEntries(escolhida).Length == 0;
            bool jaECa = File.Exists(Path.Combine(escolhida, Instalacao.NomeExe));
            // Example: choosing "D:\Jogos" that already holds files gives "D:\Jogos\WellaBex". An
            // empty folder, or one already containing the launcher, is used as is.
            pasta = vazia || jaECa ? escolhida : Path.Combine(escolhida, "WellaBex");
            Invalidate();
        }
    }

    /// <summary>
    /// Example: an install at passo 2 shows both buttons and puts the play icon on the primary one;
    /// an uninstall at passo 2 shows only the primary button.
    /// </summary>
    void MostrarPasso() {
        bool planeamento = passo == 0, executando = passo == 1;
        alterar.Visible = planeamento && modo == ModoTela.Instalar;
        atalho.Visible = planeamento && modo == ModoTela.Instalar;
        barra.Visible = executando;
        primario.Visible = !executando; secundario.Visible = planeamento || (passo == 2 && modo == ModoTela.Instalar);
        primario.Icone = passo == 2 && modo == ModoTela.Instalar ? Icone.Jogar : Icone.Nenhum;
        // Tela final do desinstalar herdada da final do instalar: o "Fechar" ficava no secundário.
        // The 96-dpi position is scaled by the same factor as Pintar's, and the DPI-scaled button
        // keeps its size.
        if (passo == 2 && modo == ModoTela.Desinstalar) { float e = primario.Width / 168f; primario.Location = new Point((int)Math.Round(568 * e), (int)Math.Round(408 * e)); }
        // Reutilizado para desinstalar, a janela dispensa as escolhas do instalar: fica só
        // o essencial — imagem, barra do que retira, cartão final; língua permanece.
        bool reutilizado = modo == ModoTela.Desinstalar && pastaRemover != null;
        // Flags are disabled during the work so the language can't change mid-step.
        foreach (var bd in bandeiras) { bd.Enabled = !executando; bd.Visible = !reutilizado; }
        som.Visible = !reutilizado;
        AplicarTextos(); if (primario.Visible) primario.Focus();
    }

    /// <summary>
    /// On the finished card, an install starts the installed executable with "--reiniciado" from
    /// its folder; a failed start is ignored and the window still closes.
    /// </summary>
    void Primario() {
        if (passo == 2) {
            if (modo == ModoTela.Instalar) try {
                Process.Start(new ProcessStartInfo(Path.Combine(pasta, Instalacao.NomeExe), "--reiniciado") { UseShellExecute = false, WorkingDirectory = pasta });
            } catch (Exception) { }
            Close(); return;
        }
        if (modo == ModoTela.Instalar) Instalar(); else ConfirmarDesinstalar();
    }

    /// <summary>
    /// The bar starts at -1 (indeterminate) until the first progress report.
    /// </summary>
    void Instalar() {
        passo = 1; barra.Fracao = -1; MostrarPasso();
        // Folder and checkbox state are read into locals on the UI thread before the worker
        // starts.
        string destino = pasta; bool mesa = atalho.Marcado;
        new Thread(delegate() {
            Exception erro = null;
            try {
                int n = 0;
                // n is only touched inside the marshalled delegate, so it changes on the UI thread
                // only; the first report gives 1/3 ≈ 0.33 and the third gives 1.0.
                Instalacao.Instalar(destino, mesa, delegate(string s) { BeginInvoke((Action)delegate { estadoTexto = s; barra.Fracao = (++n) / 3.0; Invalidate(); }); });
                Thread.Sleep(400); // ver Remover: garante os 100 % no ecrã
            } catch (Exception e) { erro = e; }
            // On error the window goes back to passo 0 so the user can retry, and the exception
            // message appears in the error dialog.
            BeginInvoke((Action)delegate {
                if (erro == null) { passo = 2; MostrarPasso(); }
                else { passo = 0; MostrarPasso(); dialogo.Abrir(this, TipoDialogo.Erro, Idioma.T("instalador.erro.titulo"), Idioma.T("instalador.erro.texto", "erro", erro.Message), Idioma.T("dialogo.entendi"), null); }
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The trailing backslash keeps "C:\Jogo" from matching a game running under "C:\Jogo2\".
    /// </summary>
    bool JogoDestaPastaAberto() {
        string alvo = Path.GetFullPath(pasta).TrimEnd('\\') + "\\";
        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Atualizador.NomeExeJogo))) {
            try { if (p.MainModule.FileName.StartsWith(alvo, StringComparison.OrdinalIgnoreCase)) return true; }
            catch (Exception) { return true; } // sem acesso ao módulo: trata como aberto, por segurança
        }
        return false;
    }

    /// <summary>
    /// Uninstall stops while the game runs from this folder, since its files would be in use.
    /// </summary>
    void ConfirmarDesinstalar() {
        if (JogoDestaPastaAberto()) {
            dialogo.Abrir(this, TipoDialogo.Aviso, Idioma.T("dialogo.jogo_aberto.titulo"),
                Idioma.T("desinstalar.jogo_aberto"), Idioma.T("dialogo.entendi"), null);
            return;
        }
        try {
            string copia = Path.Combine(Path.GetTempPath(), "WellaBex-desinstalar.exe");
            File.Copy(Application.ExecutablePath, copia, true);
            // The trailing backslash is trimmed because "C:\X\" followed by a quote would read as
            // an escaped quote on the command line; the current process id lets the copy wait for
            // this window to exit.
            Process.Start(new ProcessStartInfo(copia, "--desinstalar-final \"" + pasta.TrimEnd('\\') + "\" " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
            musica.Encerrar(300); Hide(); Close();
        } catch (Exception e) { dialogo.Abrir(this, TipoDialogo.Erro, Idioma.T("dialogo.erro.titulo"), e.Message, Idioma.T("dialogo.entendi"), null); }
    }

    /// <summary>
    /// The progress callback is ignored, so the bar stays indeterminate until the finished card.
    /// </summary>
    void Remover() {
        passo = 1; barra.Fracao = -1; estadoTexto = Idioma.T("desinstalar.removendo"); MostrarPasso();
        string alvo = pastaRemover; int pid = pidEsperar;
        new Thread(delegate() {
            // Waits up to 15 s for the launching window to exit so its files are released; a
            // process that is already gone throws and is skipped.
            try { if (pid > 0) Process.GetProcessById(pid).WaitForExit(15000); } catch (Exception) { }
            string sobrou = Instalacao.Remover(alvo, delegate(string s) { });
            Thread.Sleep(400); // deixa o último "A remover" 100 % ser lido antes do cartão final
            BeginInvoke((Action)delegate {
                passo = 2; MostrarPasso();
                // A nonempty return names what could not be removed; the finished card is still
                // shown, with a warning on top.
                if (sobrou != "")
                    dialogo.Abrir(this, TipoDialogo.Aviso, Idioma.T("desinstalar.erro.titulo"), Idioma.T("desinstalar.erro.texto", "pasta", sobrou), Idioma.T("dialogo.entendi"), null);
            });
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// With KeyPreview on, an open dialog takes every key first; Escape closes the window except
    /// during the work.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e) {
        if (dialogo.Aberto) { dialogo.Tecla(e.KeyCode); e.Handled = e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.Escape && passo != 1) { Close(); e.Handled = true; return; }
        base.OnKeyDown(e);
    }
    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Closing by the user is refused while the work runs, except in print mode.
        if (passo == 1 && e.CloseReason == CloseReason.UserClosing && Environment.GetEnvironmentVariable("SP_LAUNCHER_PRINT") == null) { e.Cancel = true; return; }
        base.OnFormClosing(e);
    }
    protected override void OnFormClosed(FormClosedEventArgs e) {
        musica.Dispose();
        // A running executable can't delete itself, so cmd waits through three pings (about two
        // seconds) for this process to end and then deletes the copy.
        if (pastaRemover != null) try {
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + Application.ExecutablePath + "\"") { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        } catch (Exception) { }
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e) { Pintar(e.Graphics, false); }
    /// <summary>
    /// Clips to the child's area, draws only background and logo, then restores the clip and
    /// disposes the saved region.
    /// </summary>
    public void PintarFundo(Graphics g, Rectangle area) { Region r = g.Clip; g.SetClip(area); Pintar(g, true); g.Clip = r; r.Dispose(); }

    void Pintar(Graphics g, bool soFundo) {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        // e is the DPI factor: at 120 dpi the button is 210 pixels wide, so e=1.25.
        float e = primario.Width / 168f;
        // Cover scaling takes the larger ratio so the image fills the window and is centred, with
        // the overflow cut off; a 1920×1080 image in 760×480 uses 0.444, drawn 853 wide at
        // x=-46.5.
        float cover = Math.Max((float)Width / fundo.Width, (float)Height / fundo.Height);
        g.DrawImage(fundo, (Width - fundo.Width * cover) / 2, (Height - fundo.Height * cover) / 2, fundo.Width * cover, fundo.Height * cover);
        using (var esc = new SolidBrush(Color.FromArgb(215, Cores.Fundo))) g.FillRectangle(esc, ClientRectangle);
        // The gradient rectangle is one pixel taller than the filled band so the gradient doesn't
        // start over on its last row.
        using (var topo = new System.Drawing.Drawing2D.LinearGradientBrush(new RectangleF(0, 0, Width, 64 * e + 1), Color.FromArgb(240, 17, 22, 40), Color.FromArgb(200, 11, 16, 32), System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            g.FillRectangle(topo, 0, 0, Width, 64 * e);
        using (var p = new Pen(Cores.Moldura)) g.DrawLine(p, 0, 64 * e, Width, 64 * e);

        float h = 58 * e;
        g.DrawImage(logo, 16 * e, 3 * e, h * logo.Width / logo.Height, h);
        // PintarFundo stops here, so children get only background, header and logo.
        if (soFundo) return;
        using (var ft = Tipo.F("Segoe UI Black", 17 * e, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, "SHADOWS POKÉMON", ft, new Point((int)(80 * e), (int)(18 * e)), Cores.Amarelo);

        var area = new Rectangle((int)(24 * e), (int)(88 * e), Width - (int)(48 * e), (int)(30 * e));
        using (var ft = Tipo.F("Segoe UI Black", 21 * e, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, Titulo, ft, area, Cores.Amarelo, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        using (var f = Tipo.F("Segoe UI", 14 * e, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, Corpo, f, new Rectangle(area.X, (int)(128 * e), area.Width, (int)(72 * e)), Cores.Texto, TextFormatFlags.WordBreak);

        // The path box shows at passo 0, and for uninstall during the work as well; for install it
        // ends 8e left of the change button, for uninstall it spans the full width.
        if (passo == 0 || (modo == ModoTela.Desinstalar && passo != 2)) {
            using (var f = Tipo.F("Segoe UI Semibold", 12 * e, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, Idioma.T("instalador.pasta"), f, new Point((int)(24 * e), (int)(212 * e)), Cores.Suave);
            float extremo = modo == ModoTela.Instalar ? alterar.Left - 8 * e : Width - 24 * e;
            var caixa = new RectangleF(24 * e, 236 * e, extremo - 24 * e, 40 * e);
            using (var c = Cores.Arredondado(caixa, 10 * e))
            using (var cor = new SolidBrush(Color.FromArgb(14, 22, 44)))
            using (var p = new Pen(Cores.Moldura)) { g.FillPath(cor, c); g.DrawPath(p, c); }
            using (var f = Tipo.F("Segoe UI", 13 * e, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, pasta, f, Rectangle.Round(RectangleF.Inflate(caixa, -12 * e, 0)), Cores.Texto, TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter);
        }
        // The status line from the worker's reports is drawn only while the work runs.
        if (passo == 1) using (var f = Tipo.F("Segoe UI Semibold", 14 * e, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, estadoTexto, f, new Point((int)(24 * e), (int)(318 * e)), Cores.Texto);
        // A separator above the buttons and a one-pixel frame, since the window has no border.
        using (var p = new Pen(Cores.Moldura)) { g.DrawLine(p, 24 * e, 392 * e, Width - 24 * e, 392 * e); g.DrawRectangle(p, 0, 0, Width - 1, Height - 1); }
    }
}

}
