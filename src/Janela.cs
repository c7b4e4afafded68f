/*
 * Runs a borderless launcher window that checks and updates the game install on a background
 * thread, shows progress, news and release notes, and starts the game. Verificar starts a worker
 * thread that calls Atualizador. Progress comes back through BeginInvoke to MostrarDoTrabalho and
 * Mostrar, and the final result goes to Mostrar and AvisarErro. Meanwhile the prazo timer can
 * expire a stalled round, and the rodada counter makes its late result be ignored. Mostrar keeps
 * the last Progresso in ultimo, which AplicarTextos replays on a language change and OnFormClosing
 * checks before allowing a close during a download. The window paints its own background, which
 * child controls reuse through PintarFundo, and environment variables switch it into a capture
 * mode that renders fixed content and saves a PNG instead of checking.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace WellaBex.Launcher
{
    /// <summary>Janela sem borda, com fundo pintado à mão (GDI+).</summary>
    internal sealed class Janela : Form, IFundo
    {
        /// <summary>
        /// Opened by the two community buttons; if the browser cannot be started, the exception is
        /// swallowed in their click handlers.
        /// </summary>
        private const string ConviteDiscord = "https://discord.gg/convite-exemplo";
        private const string PerfilInstagram = "https://www.instagram.com/perfil.exemplo/";
        // Uma verificação que fica parada sem reportar progresso expira sozinha.
        private static readonly int LimiteParado = PrazoTeste(120);
        /// <summary>
        /// Second, longer limit that applies only once the worker has reported the launcher
        /// self-update step; it is measured from that report, not from the last signal.
        /// </summary>
        private static readonly int LimiteLauncher = PrazoTeste(180);
        /// <summary>
        /// Dimmer than Cores.Suave; AtualizarSom gives it to the song name while the music is
        /// muted.
        /// </summary>
        private static readonly Color SuaveApagado = Color.FromArgb(128, 136, 150);

        /// <summary>
        /// Both limits can be shortened together through SP_LAUNCHER_PRAZO_TESTE: "30" gives each
        /// one 30 seconds. An unset variable, text that is not an integer, or a value below 5 keeps
        /// the default passed in.
        /// </summary>
        private static int PrazoTeste(int padrao)
        {
            int v;
            return int.TryParse(Environment.GetEnvironmentVariable("SP_LAUNCHER_PRAZO_TESTE") ?? "", out v) && v >= 5
                ? v : padrao;
        }

        /// <summary>
        /// Does discovery, update and news download; its progress callback is invoked from the
        /// worker thread started in Verificar.
        /// </summary>
        private readonly Atualizador at;
        private readonly Image fundo;
        private readonly Image logo;
        /// <summary>
        /// Cache of the background photo, scaled to cover the window and darkened; Pintar rebuilds
        /// it whenever the window size differs from the bitmap's.
        /// </summary>
        private Bitmap fundoPronto;

        private readonly Carrossel carrossel = new Carrossel();
        private readonly TextoSoLeitura novidades = new TextoSoLeitura();
        private readonly Label status = new Label();
        private readonly Label detalhe = new Label();
        private readonly Label porcento = new Label();
        private readonly Label versao = new Label();
        private readonly Label titulo = new Label();
        private readonly Barra barra = new Barra();
        private readonly BotaoAzul jogar = new BotaoAzul { Icone = Icone.Jogar, Principal = true, Raio = 12 };
        private readonly BotaoAzul tentar = new BotaoAzul { Icone = Icone.Recarregar, Discreto = true, Visible = false };
        private readonly BotaoAzul minimizar = new BotaoAzul { Icone = Icone.Minimizar, Redondo = true };
        private readonly BotaoAzul fechar = new BotaoAzul { Icone = Icone.Fechar, Redondo = true };
        /// <summary>
        /// One flag button per language code, created in the constructor in the order of
        /// Idioma.Codigos.
        /// </summary>
        private readonly List<BotaoBandeira> bandeiras = new List<BotaoBandeira>();
        private readonly BotaoAzul som = new BotaoAzul { Redondo = true };
        private readonly ToolTip dica = new ToolTip { InitialDelay = 400, ReshowDelay = 100, AutoPopDelay = 6000 };
        private readonly Label nomeMusica = new Label { Text = "♪ " + Musica.Nome, TextAlign = ContentAlignment.MiddleRight };
        private readonly Musica musica = new Musica();
        private readonly BotaoAzul letra = new BotaoAzul { Discreto = true, Raio = 10 };
        private readonly PainelLetra painelLetra = new PainelLetra();
        private readonly Dialogo dialogo = new Dialogo();
        private readonly LinkLabel site = new LinkLabel { AutoSize = true };
        private readonly BotaoAzul discord = new BotaoAzul { Text = "Discord", Discreto = true, Raio = 10 };
        private readonly BotaoAzul instagram = new BotaoAzul { Text = "Instagram", AccessibleName = "Instagram", Discreto = true, Raio = 10 };
        /// <summary>
        /// Ticks once per second while counting segundosParaRepetir down to an automatic new check.
        /// </summary>
        private readonly Timer repetir = new Timer { Interval = 1000 };
        /// <summary>
        /// Polled once per second while trabalhando is true, to detect a check that stalled or ran
        /// too long.
        /// </summary>
        private readonly Timer prazo = new Timer { Interval = 1000 };

        /// <summary>
        /// Lets OnFormClosing pass a close during a download without asking; it is set after the
        /// user confirms, and before the restart closes the window.
        /// </summary>
        private bool fecharConfirmado;
        /// <summary>
        /// Stage of the last popup shown. AvisarErro skips another popup for the same stage until a
        /// Pronto, Verificando or Baixando result clears it; callers set it to null to force a
        /// popup.
        /// </summary>
        private Etapa? ultimoAviso;
        private int segundosParaRepetir;
        /// <summary>
        /// True from Verificar until its result is handled or Expirou runs. It stops a second
        /// worker from starting, and it makes MostrarDoTrabalho drop reports that arrive
        /// afterwards.
        /// </summary>
        private bool trabalhando;
        /// <summary>
        /// Last Progresso given to Mostrar; AplicarTextos redraws from it and OnFormClosing reads
        /// its stage.
        /// </summary>
        private Progresso ultimo;
        // Última vez que o worker reportou um sinal.
        private DateTime ultimoSinal;
        /// <summary>
        /// Set by the first report of the launcher self-update step. Its presence enables the
        /// LimiteLauncher deadline and selects the timeout message in Expirou.
        /// </summary>
        private DateTime? inicioLauncher;
        // Evita que um resultado de verificação já expirada reabra a janela.
        private int rodada;
        // Modo de captura (variáveis de ambiente): não verifica nem toca música,
        // e fecha sem perguntar.
        private bool modoPrint;
        // Notícias (notas de versão + notícias) do launcher.json, guardadas como
        // vieram para reescrever ao trocar de idioma.
        private string novidadesJson;
        /// <summary>
        /// Separates a failed download (null json, true) from one not yet finished (null json,
        /// false), so a language change shows the error text instead of the loading text.
        /// </summary>
        private bool novidadesFalhou;
        // --- mover a janela arrastando o fundo ---
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);
        /// <summary>
        /// Used by AbrirJogo to tell when the game's main window has appeared.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        /// <summary>
        /// Used only in capture mode to render the client area into a bitmap.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);

        public Janela()
        {
            Text = "Shadows Pokémon";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Every coordinate below is laid out for this 1000×624 client size at 96 DPI; OnLoad
            // rescales them all at once when needed.
            ClientSize = new Size(1000, 624);
            DoubleBuffered = true;
            KeyPreview = true;
            fundo = Recurso("fundo.jpg");
            logo = Recurso("logo.png");
            // If there is no icon resource, the form keeps its default icon.
            using (var ico = Assembly.GetExecutingAssembly().GetManifestResourceStream("icone.ico"))
                if (ico != null) Icon = new Icon(ico);

            string pasta = Path.GetDirectoryName(Application.ExecutablePath);
            // The callback runs on the worker thread, so it marshals each report to the UI thread.
            // Reports sent before the window handle exists are dropped, because BeginInvoke needs
            // a handle.
            at = new Atualizador(pasta, p => { if (IsHandleCreated) BeginInvoke((Action<Progresso>)MostrarDoTrabalho, p); });

            titulo.Text = "SHADOWS POKÉMON";
            titulo.Font = Tipo.F("Segoe UI Black", 17);
            titulo.ForeColor = Cores.Amarelo;
            titulo.AutoSize = true;
            titulo.BackColor = Color.Transparent;
            titulo.Location = new Point(88, 14);
            // The title label also starts a window drag; Arrastar accepts a drag from it at any
            // height.
            titulo.MouseDown += Arrastar;

            minimizar.SetBounds(896, 12, 40, 40);
            fechar.SetBounds(944, 12, 40, 40);
            som.SetBounds(848, 12, 40, 40);
            som.Click += (a, b) => { musica.AlternarMudo(); AtualizarSom(); };
            // Bandeiras de idioma no cabeçalho.
            for (int i = 0; i < Idioma.Codigos.Length; i++)
            {
                var b = new BotaoBandeira(Idioma.Codigos[i]);
                // Flags are 40 px wide and 44 px apart: the first at x 464, the second at 508, the
                // third at 552.
                b.SetBounds(464 + i * 44, 12, 40, 40);
                bandeiras.Add(b);
            }
            // Each language change rewrites every visible text through AplicarTextos.
            Idioma.Mudou += (a, b) => AplicarTextos();
            letra.Imagem = NotaMusical();
            letra.SetBounds(616, 12, 108, 40);
            letra.Click += (a, b) => AbrirLetra();
            // Ao fechar a letra, o Enter e o foco voltam ao JOGAR.
            painelLetra.Fechou += (a, b) => { AcceptButton = jogar; jogar.Focus(); };
            nomeMusica.SetBounds(732, 12, 108, 40);
            nomeMusica.ForeColor = Cores.Suave;
            nomeMusica.Font = Tipo.F("Segoe UI", 9);
            nomeMusica.Cursor = Cursors.Hand;
            // Clicking the song name acts exactly like the sound button, toggling mute.
            nomeMusica.Click += (a, b) => som.PerformClick();
            AtualizarSom();
            minimizar.Click += (a, b) => { WindowState = FormWindowState.Minimized; };
            fechar.Click += (a, b) => Close();

            carrossel.SetBounds(24, 88, 600, 336);
            // The four slides are added in the same order as the four captions later passed to
            // TrocarLegendas, so captions line up by position; only the second uses
            // AdicionarRespirando.
            carrossel.Adicionar(Recurso("carrossel-1.jpg"), "");
            carrossel.AdicionarRespirando(Recurso("tema-capa.jpg"), "");
            carrossel.Adicionar(Recurso("carrossel-2.jpg"), "");
            carrossel.Adicionar(Recurso("carrossel-3.jpg"), "");

            novidades.SetBounds(656, 136, 312, 280);
            novidades.ReadOnly = true;
            novidades.BorderStyle = BorderStyle.None;
            novidades.BackColor = Cores.Painel;
            novidades.ForeColor = Cores.Texto;
            novidades.Font = Tipo.F("Segoe UI", 10);
            novidades.DetectUrls = false;
            novidades.ScrollBars = RichTextBoxScrollBars.Vertical;
            // I-beam would suggest the text can be edited; the box is read-only.
            novidades.Cursor = Cursors.Arrow;
            // Stays on screen until CarregarNovidades, called from the worker thread, delivers the
            // json or its failure.
            novidades.Text = Idioma.T("launcher.novidades.carregando");

            status.SetBounds(24, 456, 688, 24);
            status.Font = Tipo.F("Segoe UI Semibold", 11);
            status.AutoEllipsis = true;
            detalhe.SetBounds(24, 480, 688, 24);
            detalhe.ForeColor = Cores.Suave;
            detalhe.AutoEllipsis = true;
            detalhe.Font = Tipo.F("Segoe UI", 10);
            barra.SetBounds(24, 512, 688, 16);
            // Placed over the right end of the progress bar, so the percentage reads beside the
            // fill.
            porcento.SetBounds(656, 504, 64, 32);
            porcento.TextAlign = ContentAlignment.MiddleRight;
            porcento.Font = Tipo.F("Segoe UI Semibold", 10);
            versao.SetBounds(24, 536, 688, 24);
            versao.ForeColor = Cores.Suave;
            versao.Font = Tipo.F("Segoe UI", 9.5f);

            // Site (left) and the community links (centre) share the bottom strip.
            site.AutoSize = false;
            site.Font = Tipo.F("Segoe UI Semibold", 10);
            site.SetBounds(24, 568, 200, 40);
            site.TextAlign = ContentAlignment.MiddleLeft;
            site.LinkBehavior = LinkBehavior.HoverUnderline;
            site.LinkColor = Cores.AzulClaro;
            site.ActiveLinkColor = Cores.Amarelo;
            site.VisitedLinkColor = Cores.AzulClaro;
            // The link opens only when at.Site begins with "http"; otherwise clicking does
            // nothing.
            site.LinkClicked += (a, b) => { if (at.Site.StartsWith("http")) Process.Start(at.Site); };
            discord.Imagem = Recurso("discord.png");
            discord.SetBounds(232, 568, 160, 40);
            discord.Click += (a, b) => { try { Process.Start(ConviteDiscord); } catch { } };
            instagram.Imagem = Recurso("instagram.png");
            instagram.SetBounds(400, 568, 160, 40);
            instagram.Click += (a, b) => { try { Process.Start(PerfilInstagram); } catch { } };

            jogar.SetBounds(736, 456, 248, 72);
            jogar.Font = Tipo.F("Segoe UI Black", 16);
            // Starts in the busy state; the first Mostrar call sets it from the stage it receives.
            jogar.Ocupado = true;
            jogar.Click += (a, b) => AbrirJogo();
            tentar.SetBounds(736, 544, 248, 48);
            // Verificar returns at once if a check is already running, so repeated clicks start
            // only one worker.
            tentar.Click += (a, b) => Verificar();

            // Enter triggers JOGAR; AbrirLetra clears this while the lyrics are open and
            // painelLetra.Fechou restores it.
            AcceptButton = jogar;
            AplicarTextos();

            // Ordem de tabulação: JOGAR e tentar primeiro, depois o conteúdo e por fim o cabeçalho.
            var ordem = new List<Control> { jogar, tentar, carrossel, carrossel.Anterior, carrossel.Proxima, novidades, site, discord, instagram };
            ordem.AddRange(bandeiras.ToArray());
            ordem.AddRange(new Control[] { letra, som, minimizar, fechar });
            // Each control's TabIndex is its position in the list, so JOGAR gets 0.
            for (int i = 0; i < ordem.Count; i++) ordem[i].TabIndex = i;
            Controls.AddRange(new Control[] { titulo, nomeMusica, letra, som, minimizar, fechar,
                carrossel, novidades, status, detalhe, barra, versao, site, discord, instagram, jogar, tentar,
                painelLetra });
            Controls.AddRange(bandeiras.ToArray());
            Controls.Add(dialogo);
            // Labels painted over the custom background need transparent backgrounds to show it.
            foreach (Control c in new Control[] { status, detalhe, porcento, versao, site, nomeMusica })
                c.BackColor = Color.Transparent;
            AtualizarVersao();
            // The check expires when no report has arrived for more than LimiteParado seconds (120
            // by default). It also expires when the launcher update started more than
            // LimiteLauncher seconds ago (180 by default). Once trabalhando is false, the timer
            // stops itself.
            prazo.Tick += (a, b) =>
            {
                if (!trabalhando) prazo.Stop();
                else if ((DateTime.UtcNow - ultimoSinal).TotalSeconds > LimiteParado ||
                         (inicioLauncher.HasValue && (DateTime.UtcNow - inicioLauncher.Value).TotalSeconds > LimiteLauncher))
                    Expirou();
            };

            // Starting from 30, each tick shows the remaining seconds (29, 28, ...); the tick that
            // reaches 0 stops the timer and starts a new check.
            repetir.Tick += (a, b) =>
            {
                if (--segundosParaRepetir <= 0) { repetir.Stop(); Verificar(); }
                else detalhe.Text = Idioma.T("launcher.repetir", "s", segundosParaRepetir);
            };
            MouseDown += Arrastar;
        }

        /// <summary>Escreve os textos correntes. Corre na carga e cada vez que o
        /// jogador troca de idioma; não refaz contas de posição nem dimensão.</summary>
        private void AplicarTextos()
        {
            // Only texts, accessible names and tooltips change here; sizes and positions stay as
            // laid out.
            jogar.AccessibleName = Idioma.T("launcher.jogar");
            tentar.Text = tentar.AccessibleName = Idioma.T("launcher.tentar");
            minimizar.AccessibleName = Idioma.T("launcher.minimizar");
            fechar.AccessibleName = Idioma.T("launcher.fechar");
            letra.Text = Idioma.T("launcher.letra");
            letra.AccessibleName = Idioma.T("launcher.letra.acc");
            site.Text = Idioma.T("launcher.site");
            discord.AccessibleName = Idioma.T("launcher.discord");
            novidades.AccessibleName = Idioma.T("launcher.novidades.acc");
            carrossel.TrocarLegendas(
                Idioma.T("launcher.carrossel.boas_vindas"),
                Idioma.T("launcher.carrossel.tema", "musica", Musica.Nome),
                Idioma.T("launcher.carrossel.mundo"),
                Idioma.T("launcher.carrossel.capture"));
            dica.SetToolTip(jogar, Idioma.T("launcher.dica.jogar"));
            dica.SetToolTip(tentar, Idioma.T("launcher.dica.tentar"));
            dica.SetToolTip(minimizar, Idioma.T("launcher.dica.minimizar"));
            dica.SetToolTip(fechar, Idioma.T("launcher.dica.fechar"));
            dica.SetToolTip(carrossel.Anterior, Idioma.T("launcher.dica.anterior"));
            dica.SetToolTip(carrossel.Proxima, Idioma.T("launcher.dica.proxima"));
            dica.SetToolTip(letra, Idioma.T("launcher.dica.letra", "musica", Musica.Nome));
            dica.SetToolTip(site, Idioma.T("launcher.dica.site"));
            dica.SetToolTip(discord, Idioma.T("launcher.discord"));
            dica.SetToolTip(instagram, "Instagram");
            foreach (var b in bandeiras)
            {
                // Each flag is named in the current language and repainted so it can reflect the
                // newly chosen language.
                b.AccessibleName = Idioma.Nome(b.Codigo);
                dica.SetToolTip(b, Idioma.T("idioma.escolher") + ": " + Idioma.Nome(b.Codigo));
                b.Invalidate();
            }
            painelLetra.AplicarTextos();
            AtualizarSom();
            // O botão grande reflete a fase da verificação; se ainda não chegou
            // nenhuma, cai no estado inicial.
            if (ultimo != null) Mostrar(ultimo); else jogar.Text = Idioma.T("launcher.verificando");
            AtualizarVersao();
            // As notícias e notas vêm do launcher.json já descarregado; ao trocar
            // de idioma volta-se a escrevê-las, com a data e os rótulos no
            // idioma escolhido.
            if (novidadesJson != null || novidadesFalhou) PreencherNovidades(novidadesJson);
            else novidades.Text = Idioma.T("launcher.novidades.carregando");
            // Invalidating children too repaints the painted news header and the controls that
            // draw the form background through PintarFundo.
            Invalidate(true);
        }

        private static Image Recurso(string nome)
        {
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(nome);
            // When no embedded resource has that name, a new blank 16×9 bitmap is returned rather
            // than null, so drawing code can always use its width and height.
            return s != null ? Image.FromStream(s) : new Bitmap(16, 9);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The working area leaves out the taskbar, so the fit is measured against the space
            // actually usable.
            var area = Screen.FromControl(this).WorkingArea;
            // Em ecrãs pequenos encolhe a janela para caber na área útil; em
            // ecrãs maiores fica em 100%.
            float escala = Math.Min(1, Math.Min((area.Width - 16f) / Width, (area.Height - 16f) / Height));
            float pedida;
            // SP_LAUNCHER_ESCALA, parsed with invariant culture (for example "1.5"), overrides the
            // fit only when it lies from 1 to 3.
            if (float.TryParse(Environment.GetEnvironmentVariable("SP_LAUNCHER_ESCALA") ?? "",
                NumberStyles.Float, CultureInfo.InvariantCulture, out pedida) && pedida >= 1 && pedida <= 3)
                escala = pedida;
            // Factors within 0.02 of 1, such as 0.99, leave the layout untouched.
            if (Math.Abs(escala - 1) > 0.02f)
            {
                // Stored statically because Mostrar sizes the JOGAR font with this factor on every
                // update.
                BotaoAzul.Escala = escala;
                Scale(new SizeF(escala, escala));
                // Scale moves and resizes the controls but leaves fonts unchanged, so each direct
                // child's font size is multiplied by the same factor.
                foreach (Control c in Controls)
                    c.Font = new Font(c.Font.FontFamily, c.Font.Size * escala, c.Font.Style);
            }
            // The window is centred again because scaling changed its size.
            CenterToScreen();
            jogar.Focus();
            string print = Environment.GetEnvironmentVariable("SP_LAUNCHER_LETRA");
            string printJanela = Environment.GetEnvironmentVariable("SP_LAUNCHER_PRINT");
            // SP_LAUNCHER_LETRA takes precedence; SP_LAUNCHER_PRINT alone selects a capture of the
            // main window with fixed content.
            if (string.IsNullOrEmpty(print) && !string.IsNullOrEmpty(printJanela))
            {
                // Captura da janela: notícias e estado fixos, sem depender da rede.
                print = printJanela;
                // "baixando" and "semrede" pick those stages; any other value, or none, shows the
                // ready state.
                string estado = Environment.GetEnvironmentVariable("SP_LAUNCHER_ESTADO") ?? "pronto";
                const string nt = "{\"noticias\":[{\"titulo\":\"Client 0.057: abertura nova\",\"resumo\":\"Login em tela cheia, letra da música e idiomas.\",\"data\":\"2026-10-06\"}],\"notas\":[{\"versao\":\"0.057\",\"data\":\"2026-10-06\",\"notas\":[\"Abertura nova do client\",\"Português, English e Español\"]}]}";
                // Kept in novidadesJson as well, so a language change during capture rewrites the
                // same fixed news.
                novidadesJson = nt; PreencherNovidades(nt);
                if (estado == "baixando")
                    Mostrar(new Progresso { Etapa = Etapa.Baixando, Texto = Idioma.T("launcher.at.baixando_versao", "versao", "0.057") + "...",
                        Detalhe = Idioma.T("launcher.at.progresso", "feito", Atualizador.Mb(193986560L), "total", Atualizador.Mb(440401920L), "vel", Atualizador.Mb(6291456L)) + "  ·  " + Idioma.T("launcher.at.falta", "tempo", "39 s"),
                        Fracao = 0.44 });
                else if (estado == "semrede")
                    Mostrar(new Progresso { Etapa = Etapa.SemRede, ChaveTexto = "launcher.at.sem_rede", Fracao = 0, PodeJogar = false });
                else
                    Mostrar(new Progresso { Etapa = Etapa.Pronto, ChaveTexto = "launcher.pronto", ChaveDetalhe = "launcher.atualizado", Fracao = 1, PodeJogar = true });
            }
            // Capture mode skips the closing confirmation in OnFormClosing.
            modoPrint = !string.IsNullOrEmpty(print);
            string dialogoTeste = Environment.GetEnvironmentVariable("SP_LAUNCHER_DIALOGO");
            if (modoPrint && !string.IsNullOrEmpty(dialogoTeste))
            {
                // The test dialog opens from a one-shot timer 300 ms later, after OnLoad has
                // returned.
                var td = new Timer { Interval = 300 };
                td.Tick += (a, b) =>
                {
                    td.Stop();
                    // "fechar" shows the close question, "manutencao" the maintenance notice, and
                    // "abrir" a launch failure; any other value shows the no-network error.
                    if (dialogoTeste == "fechar")
                        dialogo.Abrir(this, TipoDialogo.Pergunta, Idioma.T("dialogo.fechar.titulo"), Idioma.T("dialogo.fechar.texto"), Idioma.T("dialogo.fechar.sim"), Idioma.T("dialogo.fechar.nao"), null);
                    else if (dialogoTeste == "manutencao")
                        AvisarErro(new Progresso { Etapa = Etapa.Manutencao, ChaveTexto = "launcher.at.manutencao" });
                    else if (dialogoTeste == "abrir")
                        AvisarErro(new Progresso { Etapa = Etapa.Erro, ChaveTexto = "launcher.abrir_erro", VarsTexto = new object[] { "erro", "Acesso negado." }, ChaveDetalhe = "launcher.abrir_erro_dica" });
                    else
                        AvisarErro(new Progresso { Etapa = Etapa.SemRede, ChaveTexto = "launcher.at.sem_rede" });
                };
                td.Start();
            }
            // Ensaio da captura: abre a letra (se pedida) e rola para baixo, para
            // a janela do print vir completa. Fora disso a letra não é aberta sozinha.
            if (!string.IsNullOrEmpty(print))
            {
                // The capture is taken in two delayed steps: 700 ms to open and scroll the lyrics,
                // then 500 ms more before the bitmap is rendered.
                var t = new Timer { Interval = 700 };
                t.Tick += (a, b) =>
                {
                    t.Stop();
                    // The lyrics open unless the capture path is SP_LAUNCHER_PRINT's value, that
                    // is, when the capture was asked for through SP_LAUNCHER_LETRA.
                    if (printJanela == null || print != printJanela)
                        AbrirLetra(Environment.GetEnvironmentVariable("SP_LAUNCHER_LETRA_ABA") != "pt");
                    if (Environment.GetEnvironmentVariable("SP_LAUNCHER_LETRA_ROLAR") == "1")
                        painelLetra.Rolar(1000000);
                    var t2 = new Timer { Interval = 500 };
                    t2.Tick += (b, c) =>
                    {
                        t2.Stop();
                        // The window is activated first so it is rendered in its active state.
                        Activate();
                        using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                        using (var g = Graphics.FromImage(bmp))
                        {
                            IntPtr hdc = g.GetHdc();
                            PrintWindow(Handle, hdc, 2); // PW_RENDERFULLCONTENT
                            g.ReleaseHdc(hdc);
                            // The capture is saved as PNG to the path given by the environment
                            // variable, and the window then closes itself.
                            bmp.Save(print, ImageFormat.Png);
                        }
                        Close();
                    };
                    t2.Start();
                };
                t.Start();
                // Returning here is what keeps capture mode from calling Verificar and starting
                // the music.
                return;
            }
            Verificar();
            musica.Iniciar();
        }

        private void AbrirLetra()
        {
            AbrirLetra(true);
        }

        private void AbrirLetra(bool ingles)
        {
            // Clearing AcceptButton keeps Enter from launching the game while the lyrics are open;
            // the Fechou handler restores it.
            AcceptButton = null;
            painelLetra.Abrir(this, ingles);
        }

        private static Bitmap NotaMusical()
        {
            // Draws a white pair of beamed notes on a 96×96 transparent bitmap: two oval heads,
            // two stems and a slanted beam joining their tops.
            var bmp = new Bitmap(96, 96);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var c = new SolidBrush(Color.White))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillEllipse(c, 12, 64, 28, 22);
                g.FillEllipse(c, 56, 56, 28, 22);
                g.FillRectangle(c, 32, 22, 7, 50);
                g.FillRectangle(c, 76, 14, 7, 50);
                g.FillPolygon(c, new[] { new Point(32, 22), new Point(83, 12), new Point(83, 30), new Point(32, 40) });
            }
            return bmp;
        }

        private void AtualizarSom()
        {
            // The icon, accessible name, tooltip and song label colour all follow musica.Mudo, so
            // this runs after every toggle and language change.
            som.Icone = musica.Mudo ? Icone.Mudo : Icone.Som;
            som.Invalidate();
            som.AccessibleName = musica.Mudo ? Idioma.T("launcher.som.ligar") : Idioma.T("launcher.som.desligar");
            dica.SetToolTip(som, musica.Mudo ? Idioma.T("launcher.som.ligar") : Idioma.T("launcher.som.silenciar"));
            nomeMusica.ForeColor = musica.Mudo ? SuaveApagado : Cores.Suave;
            nomeMusica.AccessibleName = Idioma.T(musica.Mudo ? "launcher.musica.acc_mudo" : "launcher.musica.acc",
                "musica", Musica.Nome);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The music player is released when the window closes, including after the game
            // launches.
            musica.Dispose();
            base.OnFormClosed(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // KeyPreview sends keys to the form first. An open dialog takes every key, then an
            // open lyrics panel does; Enter and Esc close the panel.
            if (dialogo.Aberto) { dialogo.Tecla(e.KeyCode); e.Handled = e.SuppressKeyPress = true; return; }
            if (painelLetra.Visible)
            {
                if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Return) painelLetra.Fechar();
                else painelLetra.Tecla(e.KeyCode);
                e.Handled = e.SuppressKeyPress = true; return;
            }
            // Esc minimiza; não fecha.
            if (e.KeyCode == Keys.Escape) { WindowState = FormWindowState.Minimized; e.Handled = true; return; }
            // As setas trocam a imagem do carrossel, exceto quando as notícias ou
            // o próprio carrossel têm o foco.
            if (!novidades.Focused && !carrossel.Focused && (e.KeyCode == Keys.Left || e.KeyCode == Keys.Right)
                && !e.Control && !e.Alt) { carrossel.Ir(e.KeyCode == Keys.Left ? -1 : 1); e.Handled = true; }
            base.OnKeyDown(e);
        }

        private void Arrastar(object s, MouseEventArgs e)
        {
            // No fundo da janela só se arrasta pela faixa acima do carrossel.
            if (e.Button == MouseButtons.Left && (s != this || e.Y < carrossel.Top - 8))
            {
                // Mouse capture is released first so that the message sent next can start the
                // system window move while the button is still held.
                ReleaseCapture();
                SendMessage(Handle, 0xA1, 2, 0);
            }
        }

        protected override void OnPaint(PaintEventArgs e) { Pintar(e.Graphics); }

        // O carrossel e o RichTextBox pintam o próprio fundo com esta função,
        // recortada à área pedida.
        public void PintarFundo(Graphics g, Rectangle area)
        {
            // The whole background is painted, but the clip limits output to the requested area.
            // Afterwards the saved region is put back and disposed.
            Region anterior = g.Clip;
            g.SetClip(area);
            Pintar(g);
            g.Clip = anterior; anterior.Dispose();
        }

        private void Pintar(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            // O fundo escurecido é igual em todos os frames; desenha-se uma imagem pronta.
            // Mudanças de tamanho recalculam-na.
            if (fundoPronto == null || fundoPronto.Width != Width || fundoPronto.Height != Height)
            {
                if (fundoPronto != null) fundoPronto.Dispose();
                fundoPronto = new Bitmap(Math.Max(1, Width), Math.Max(1, Height), PixelFormat.Format32bppPArgb);
                using (Graphics gg = Graphics.FromImage(fundoPronto))
                {
                    gg.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    // The photo is scaled to cover the window. For a 1920×1080 photo and a
                    // 1000×624 window, z = max(0.521, 0.578) = 0.578, so it is drawn about 1109 px
                    // wide starting at x ≈ −54, cropping both sides equally.
                    float z = Math.Max((float)Width / fundo.Width, (float)Height / fundo.Height);
                    gg.DrawImage(fundo, (Width - fundo.Width * z) / 2f, (Height - fundo.Height * z) / 2f,
                        fundo.Width * z, fundo.Height * z);
                    // An overlay of Cores.Fundo at alpha 200 darkens the photo so text stays
                    // readable.
                    using (var cob = new SolidBrush(Color.FromArgb(200, Cores.Fundo)))
                        gg.FillRectangle(cob, 0, 0, Width, Height);
                }
            }
            g.DrawImageUnscaled(fundoPronto, 0, 0);
            // Reescalar a chrome inteira pela razão do carrossel.
            float k = carrossel.Width / 600f;
            using (var topo = new LinearGradientBrush(new RectangleF(0, 0, Width, 64 * k + 1),
                Color.FromArgb(240, 17, 22, 40), Color.FromArgb(200, 11, 16, 32), LinearGradientMode.Vertical))
                g.FillRectangle(topo, 0, 0, Width, 64 * k);
            using (var linha = new Pen(Cores.Moldura))
            g.DrawLine(linha, 0, 64 * k, Width, 64 * k);
            float ah = 58 * k;
            // The logo is drawn 58k tall with its own aspect ratio and centred in a 52k-wide slot
            // starting at x 24k; a square logo lands at 21k.
            g.DrawImage(logo, 24 * k + (52 * k - ah * logo.Width / logo.Height) / 2, 3 * k,
                ah * logo.Width / logo.Height, ah);
            using (var fTi = Tipo.F("Segoe UI", 12 * k, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, "Launcher", fTi, new Point((int)(titulo.Right + 8 * k),
                    (int)(titulo.Top + titulo.Height - 24 * k)), Cores.Suave);

            // The news panel spans 8k beyond the text box on each side and exactly the carousel's
            // height, so both boxes line up.
            var painelN = RectangleF.FromLTRB(novidades.Left - 8 * k, carrossel.Top, novidades.Right + 8 * k, carrossel.Bottom);
            using (var caminho = Cores.Arredondado(painelN, 8 * k))
            {
                using (var f = new SolidBrush(Cores.Painel)) g.FillPath(f, caminho);
                using (var p = new Pen(Cores.Moldura)) g.DrawPath(p, caminho);
            }
            // The header strip sits 1 px inside the panel border and is 40k tall; its corner
            // radius is a little smaller so it fits inside the rounded outline.
            var topoN = new RectangleF(painelN.X + 1, painelN.Y + 1, painelN.Width - 2, 40 * k);
            using (var caminho = Cores.Arredondado(topoN, 7 * k))
            using (var f = new LinearGradientBrush(topoN, Cores.AzulClaro, Cores.AzulEscuro, LinearGradientMode.Vertical))
                g.FillPath(f, caminho);
            using (var fN = Tipo.F("Segoe UI Black", 15 * k, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, Idioma.T("launcher.novidades.titulo"), fN, Rectangle.Round(topoN),
                    Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Separator line drawn 16k below the carousel, above the status area.
            using (var p = new Pen(Cores.Moldura)) g.DrawLine(p, 24 * k, carrossel.Bottom + 16 * k, Width - 16 * k, carrossel.Bottom + 16 * k);
            using (var p = new Pen(Cores.Moldura)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        private void Verificar()
        {
            // Called by tentar, the countdown, the error dialog and OnLoad; only one worker can
            // run at a time.
            if (trabalhando) return;
            trabalhando = true;
            repetir.Stop();
            tentar.Visible = false;
            jogar.Text = Idioma.T("launcher.verificando");
            jogar.Ocupado = true;
            // Fracao −1 marks an indeterminate stage: Mostrar shows no percentage.
            Mostrar(new Progresso { Etapa = Etapa.Verificando, ChaveTexto = "launcher.at.verificando", Fracao = -1 });
            // The round number is captured so that the worker's result can be checked against
            // rodada when it arrives.
            int minha = ++rodada;
            ultimoSinal = DateTime.UtcNow;
            // Cleared so that only the launcher update of this round starts the longer deadline.
            inicioLauncher = null;
            prazo.Start();
            // The worker runs discovery, the news download and the update in that order; a true
            // result from Atualizar means the launcher must restart.
            new Thread(() =>
            {
                Progresso fim; bool reiniciar = false;
                try
                {
                    at.Descobrir();
                    CarregarNovidades();
                    reiniciar = at.Atualizar();
                    fim = new Progresso { Etapa = Etapa.Pronto, ChaveTexto = "launcher.pronto", ChaveDetalhe = "launcher.atualizado", Fracao = 1, PodeJogar = true };
                }
                catch (FalhaAtualizacao e) { fim = new Progresso { Etapa = e.Etapa, ChaveTexto = e.Chave, VarsTexto = e.Vars, Fracao = 0, PodeJogar = false }; }
                catch (Exception e) { fim = new Progresso { Etapa = Etapa.Erro, ChaveTexto = "launcher.erro_generico", VarsTexto = new object[] { "erro", e.Message }, Fracao = 0, PodeJogar = false }; }
                // The result goes back to the UI thread, where rodada and trabalhando are read and
                // written.
                BeginInvoke((Action)(() =>
                {
                    // A round that Expirou already abandoned still carries out a requested
                    // restart, but its other results are dropped, so no popup reappears.
                    if (minha != rodada)
                    {
                        if (reiniciar) Reiniciar();
                        return;
                    }
                    trabalhando = false;
                    prazo.Stop();
                    // After a normal result, the status is shown and AvisarErro decides whether a
                    // popup is needed.
                    if (reiniciar) Reiniciar(); else { Mostrar(fim); AvisarErro(fim); }
                }));
            }) { IsBackground = true }.Start();
        }

        private void Reiniciar()
        {
            prazo.Stop();
            trabalhando = false;
            Mostrar(new Progresso { Etapa = Etapa.Verificando, ChaveTexto = "launcher.at.reiniciando", Fracao = -1 });
            string atual = Application.ExecutablePath;
            // The 6 characters of ".velho" are stripped, so a launcher running as
            // "Launcher.exe.velho" starts "Launcher.exe" from the same folder.
            if (atual.EndsWith(".velho", StringComparison.OrdinalIgnoreCase)) atual = atual.Substring(0, atual.Length - 6);
            try
            {
                // The new process gets "--reiniciado" and its own folder as working directory.
                Process.Start(new ProcessStartInfo(atual, "--reiniciado")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(atual)
                });
            }
            catch (Exception e)
            {
                // Se o novo launcher não arranca, desfaz-se a troca — senão a
                // instalação fica sem Launcher.exe.
                try { Atualizador.DesfazerTrocaLauncher(); } catch (Exception) { }
                // The failure message includes the exception text, and play stays disabled.
                var fim = new Progresso { Etapa = Etapa.Erro, ChaveTexto = "launcher.at.reiniciar_falhou", VarsTexto = new object[] { "erro", e.Message }, Fracao = 0, PodeJogar = false };
                Mostrar(fim);
                // Clearing ultimoAviso forces the popup even if an error popup was shown earlier.
                ultimoAviso = null;
                AvisarErro(fim);
                return;
            }
            // Closing is marked as confirmed so OnFormClosing never asks during the restart.
            fecharConfirmado = true;
            Close();
        }

        private void MostrarDoTrabalho(Progresso p)
        {
            // Reports that arrive after the round ended or expired are ignored, so they cannot
            // overwrite the final state.
            if (!trabalhando) return;
            ultimoSinal = DateTime.UtcNow;
            // Only the first report with this key sets the start time; later ones keep it, so
            // LimiteLauncher counts from the beginning of the launcher update.
            if (p.ChaveTexto == "launcher.at.atualizando_launcher" && !inicioLauncher.HasValue)
                inicioLauncher = ultimoSinal;
            Mostrar(p);
        }

        private void Expirou()
        {
            prazo.Stop();
            bool noLauncher = inicioLauncher.HasValue;
            // Bumping rodada makes the worker's eventual result count as stale in Verificar's
            // callback.
            rodada++;
            trabalhando = false;
            // The updater is asked to stop; the thread itself is not waited for.
            at.Cancelar();
            // The message says whether the launcher update or the general check took too long.
            var fim = new Progresso { Etapa = Etapa.Erro, ChaveTexto = noLauncher ? "launcher.at.demorou_launcher" : "launcher.at.demorou",
                Fracao = 0, PodeJogar = false };
            Mostrar(fim);
            // Clearing ultimoAviso ensures the timeout always produces a popup.
            ultimoAviso = null;
            AvisarErro(fim);
        }

        /// <summary>Popup para o que a janela não consegue mostrar a tempo: sem
        /// internet ao iniciar, bloqueio remoto e falhas inesperadas.</summary>
        private void AvisarErro(Progresso p)
        {
            // Progress stages never produce a popup, and they re-arm it for the next error.
            if (p.Etapa == Etapa.Pronto || p.Etapa == Etapa.Verificando || p.Etapa == Etapa.Baixando) { ultimoAviso = null; return; }
            if (ultimoAviso == p.Etapa) return;   // não repete a cada repetição da sondagem
            ultimoAviso = p.Etapa;
            // Title key by stage. Errors from starting or watching the game share one title; every
            // other error uses the generic title.
            string titulo = p.Etapa == Etapa.SemRede ? "dialogo.semrede.titulo"
                : p.Etapa == Etapa.Manutencao ? "dialogo.manutencao.titulo"
                : p.Etapa == Etapa.VersaoNova ? "dialogo.versao_nova.titulo"
                : p.Etapa == Etapa.JogoAberto ? "dialogo.jogo_aberto.titulo"
                : (p.ChaveTexto == "launcher.abrir_erro" || p.ChaveTexto == "launcher.fechou") ? "dialogo.abrir_erro.titulo"
                : "dialogo.erro.titulo";
            // The detail, when not empty, follows the main text after a blank line.
            string texto = p.TextoAtual + (p.DetalheAtual != "" ? "\n\n" + p.DetalheAtual : "");
            // Manutenção e versão nova só pedem confirmação; o resto oferece tentar de novo.
            bool espera = p.Etapa == Etapa.Manutencao || p.Etapa == Etapa.VersaoNova;
            // Notices get a single acknowledge button. Errors offer retry and "not now": retry
            // calls Verificar, while any other answer returns focus to JOGAR when it is enabled.
            dialogo.Abrir(this, espera ? TipoDialogo.Aviso : TipoDialogo.Erro, Idioma.T(titulo),
                texto, espera ? Idioma.T("dialogo.entendi") : Idioma.T("launcher.tentar"),
                espera ? null : Idioma.T("dialogo.agora_nao"),
                ok => { if (ok && !espera) Verificar(); else if (jogar.Enabled) jogar.Focus(); });
        }

        private void Mostrar(Progresso p)
        {
            // Stored so that AplicarTextos can redraw this state in another language and
            // OnFormClosing can see a download in progress.
            ultimo = p;

            status.Text = p.TextoAtual;
            // Green for ready, red for no network or error, warning colour for maintenance, new
            // version or game already open; everything else uses the normal text colour.
            status.ForeColor = p.Etapa == Etapa.Pronto ? Cores.Ok
                : p.Etapa == Etapa.SemRede || p.Etapa == Etapa.Erro ? Cores.Erro
                : p.Etapa == Etapa.Manutencao || p.Etapa == Etapa.VersaoNova || p.Etapa == Etapa.JogoAberto ? Cores.Aviso : Cores.Texto;
            detalhe.Text = p.DetalheAtual;
            barra.Fracao = p.Fracao;
            // The percentage appears only with a known fraction during download, ready or
            // checking: Fracao 0.44 shows "44%", Fracao −1 shows nothing.
            porcento.Text = p.Fracao >= 0 && (p.Etapa == Etapa.Baixando || p.Etapa == Etapa.Pronto || p.Etapa == Etapa.Verificando)
                ? Math.Round(p.Fracao * 100) + "%" : "";

            // Any stage other than checking or downloading counts as idle; only idle states can
            // enable JOGAR.
            bool emIdle = p.Etapa != Etapa.Verificando && p.Etapa != Etapa.Baixando;
            bool antes = jogar.Ocupado;
            jogar.Ocupado = !emIdle;
            jogar.Enabled = emIdle && p.PodeJogar;
            // While busy, the button shows the download percentage or the checking text. When
            // idle, it shows "play" for ready, "play anyway" for other states that still allow
            // play, or plain "play" disabled.
            jogar.Text = !emIdle ? (p.Etapa == Etapa.Baixando ? (p.Fracao >= 0 ? Idioma.T("launcher.baixando_pct", "pct", Math.Round(p.Fracao * 100)) : Idioma.T("launcher.baixando")) : Idioma.T("launcher.verificando"))
                : p.Etapa == Etapa.Pronto ? Idioma.T("launcher.jogar")
                : p.PodeJogar ? Idioma.T("launcher.jogar_mesmo_assim") : Idioma.T("launcher.jogar");
            jogar.Icone = jogar.Enabled ? Icone.Jogar : Icone.Hora;
            // Texts longer than 12 characters drop the font from 16 to 13 points, times
            // BotaoAzul.Escala, so longer translations fit the button.
            Tipo.Trocar(new Font(jogar.Font.FontFamily, (jogar.Text.Length > 12 ? 13 : 16) * BotaoAzul.Escala, jogar.Font.Style), Font, jogar);
            // While disabled, the accessible description explains what the launcher is waiting
            // for.
            jogar.AccessibleDescription = jogar.Enabled ? "" : Idioma.T("launcher.aguarde", "texto", p.TextoAtual);
            // Ao ficar pronto depois de ocupado, o JOGAR pulsa.
            if (p.Etapa == Etapa.Pronto && antes) jogar.Pulsar();

            // Retry shows only in idle states that are not ready.
            tentar.Visible = emIdle && p.Etapa != Etapa.Pronto;
            // These states schedule an automatic new check in 30 seconds; each call resets the
            // count to 30.
            if (p.Etapa == Etapa.Manutencao || p.Etapa == Etapa.VersaoNova || (p.Etapa == Etapa.SemRede && !p.PodeJogar))
            { segundosParaRepetir = 30; repetir.Start(); }
            // Ao terminar, o foco passa para o JOGAR: Enter abre o jogo, em vez
            // de cair no link do site.
            if (p.Etapa == Etapa.Pronto) jogar.Focus();
            AtualizarVersao();

            // While downloading with a known fraction, the caption gains the rounded percentage,
            // for example 44% for 0.44.
            Text = p.Etapa == Etapa.Baixando && p.Fracao >= 0 ? "Shadows Pokémon — " + Math.Round(p.Fracao * 100) + "%" : "Shadows Pokémon";
        }

        private void AtualizarVersao()
        {
            // An empty installed version shows the not-installed text; the launcher's own version
            // is always appended after a separator.
            versao.Text = (at.VersaoInstalada != "" ? Idioma.T("launcher.versao_jogo", "versao", at.VersaoInstalada)
                    : Idioma.T("launcher.nao_instalado")) + "   ·   "
                + Idioma.T("launcher.versao_launcher", "versao", Config.Versao);
        }

        private void CarregarNovidades()
        {
            string texto;
            // The news is requested in the current language; any exception turns into null, which
            // PreencherNovidades shows as an error.
            try { texto = at.Novidades(Idioma.Atual); }
            catch (Exception) { texto = null; }
            // This runs on the worker thread, so the text box is filled on the UI thread; the json
            // is kept to rewrite it on a later language change.
            BeginInvoke((Action)(() => { novidadesJson = texto; novidadesFalhou = texto == null; PreencherNovidades(texto); }));
        }

        // O JavaScriptSerializer entrega os números do json como decimal e as
        // listas como ArrayList.
        private void PreencherNovidades(string jsonTexto)
        {
            // The box is emptied first, so each call rebuilds the whole text.
            novidades.Clear();
            Dictionary<string, object> raiz = null;
            // A null input or json that fails to parse leaves raiz null and shows the error line.
            try { if (jsonTexto != null) raiz = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(jsonTexto); }
            catch (Exception) { }
            if (raiz == null)
            {
                Escrever(Idioma.T("launcher.novidades.erro"), false, Cores.Suave);
                return;
            }
            // A key holding something other than a list gives null and its section is skipped.
            ArrayList notas = raiz.ContainsKey("notas") ? raiz["notas"] as ArrayList : null;
            ArrayList noticias = raiz.ContainsKey("noticias") ? raiz["noticias"] as ArrayList : null;
            if (noticias != null && noticias.Count > 0)
            {
                Escrever(Idioma.T("launcher.novidades.noticias"), true, Cores.Amarelo);
                // Each news item shows its date and title in bold, then its summary in the softer
                // colour when not empty.
                foreach (Dictionary<string, object> n in noticias)
                {
                    Escrever(Data(n) + "  " + Campo(n, "titulo"), true, Cores.Texto);
                    if (Campo(n, "resumo") != "") Escrever(Campo(n, "resumo"), false, Cores.Suave);
                }
                Escrever("", false, Cores.Texto);
            }
            // Each version gets a bold header with its optional date, then one bullet line per
            // note, then a blank line.
            if (notas != null) foreach (Dictionary<string, object> n in notas)
            {
                string cabeca = Idioma.T("launcher.novidades.versao", "versao", Campo(n, "versao"));
                Escrever(cabeca + (Data(n) != "" ? "  ·  " + Data(n) : ""), true, Cores.Amarelo);
                ArrayList itens = n.ContainsKey("notas") ? n["notas"] as ArrayList : null;
                if (itens != null) foreach (object i in itens) Escrever("•  " + i, false, Cores.Texto);
                Escrever("", false, Cores.Texto);
            }
            // Valid json with neither section filled shows the empty-news text.
            if (novidades.TextLength == 0) Escrever(Idioma.T("launcher.novidades.vazio"), false, Cores.Suave);
            // The caret goes back to the start so the newest entries are visible, not the end of
            // the text.
            novidades.SelectionStart = 0;
            novidades.ScrollToCaret();
        }

        private static string Campo(Dictionary<string, object> d, string k)
        {
            // A missing key or a null value gives "", so callers can test for empty text instead
            // of null.
            return d.ContainsKey(k) && d[k] != null ? d[k].ToString() : "";
        }

        /// <summary>A data (yyyy-MM-dd) é escrita na cultura do idioma escolhido.
        /// Se a data não tiver essa forma, vai como veio.</summary>
        private static string Data(Dictionary<string, object> d)
        {
            string bruto = Campo(d, "data");
            DateTime t;
            // Any value not in exactly yyyy-MM-dd form, including "", is returned unchanged.
            return DateTime.TryParseExact(bruto, "yyyy-MM-dd", null, DateTimeStyles.None, out t)
                ? t.ToString("d", Idioma.Cultura) : bruto;
        }

        private void Escrever(string texto, bool negrito, Color cor)
        {
            // The caret is moved to the end so the font and colour set next apply to the appended
            // text only.
            novidades.SelectionStart = novidades.TextLength;
            novidades.SelectionFont = Tipo.F("Segoe UI", negrito ? 10.5f : 10, negrito ? FontStyle.Bold : FontStyle.Regular);
            novidades.SelectionColor = cor;
            novidades.AppendText(texto + "\n");
        }

        private void AbrirJogo()
        {
            // Enter reaches this through AcceptButton even while JOGAR is disabled, so the enabled
            // state is checked again.
            if (!jogar.Enabled) return;
            string exeJogo = Path.Combine(at.PastaJogo, Atualizador.NomeExeJogo);
            Process proc;
            try
            {
                // The game starts in its own folder and receives the current language as
                // "--idioma=" plus the code.
                proc = Process.Start(new ProcessStartInfo(exeJogo, "--idioma=" + Idioma.Atual)
                { WorkingDirectory = at.PastaJogo, UseShellExecute = false });
            }
            catch (Exception e)
            {
                // Se o Windows bloquear o jogo ou o antivírus o apagar, a janela
                // acusa o erro em vez de ficar calada.
                var falha = new Progresso { Etapa = Etapa.Erro, ChaveTexto = "launcher.abrir_erro",
                    VarsTexto = new object[] { "erro", e.Message }, Fracao = 0, PodeJogar = true, ChaveDetalhe = "launcher.abrir_erro_dica" };
                // The failure keeps PodeJogar true, so JOGAR stays enabled for another attempt.
                Mostrar(falha);
                ultimoAviso = null;
                AvisarErro(falha);
                return;
            }
            // The music is ended only after the game process has started, so a failed launch keeps
            // it playing.
            musica.Encerrar(1200);
            // A splash shows while the launcher window is hidden and the game loads.
            var splash = new Splash(fundo, logo);
            splash.Show();
            Hide();
            var inicio = Stopwatch.StartNew();
            // Polls the game every 250 ms until it either exits or shows a window.
            var vigia = new Timer { Interval = 250 };
            vigia.Tick += (a, b) =>
            {
                // Refresh is needed so that HasExited and MainWindowHandle reflect the process's
                // current state.
                proc.Refresh();
                if (proc.HasExited)
                {
                    // Se o jogo fecha antes de mostrar a janela, o jogador é avisado
                    // do código de saída e a janela do launcher volta.
                    vigia.Stop(); splash.Close(); Show(); Activate();
                    // The exit code is shown in the message, and play stays enabled for another
                    // try.
                    var fim = new Progresso { Etapa = Etapa.Erro, ChaveTexto = "launcher.fechou",
                        VarsTexto = new object[] { "codigo", proc.ExitCode }, Fracao = 0, PodeJogar = true, ChaveDetalhe = "launcher.fechou_dica" };
                    Mostrar(fim);
                    ultimoAviso = null;
                    AvisarErro(fim);
                }
                else if (proc.MainWindowHandle != IntPtr.Zero && IsWindowVisible(proc.MainWindowHandle)
                    || inicio.Elapsed.TotalSeconds > 120)
                { vigia.Stop(); splash.Close(); Close(); }
            };
            vigia.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close during a download asks for confirmation; closes by the system,
            // confirmed closes and capture mode pass straight through.
            if (ultimo != null && ultimo.Etapa == Etapa.Baixando && e.CloseReason == CloseReason.UserClosing && !fecharConfirmado && !modoPrint)
            {
                e.Cancel = true;
                // A minimized window is restored first so that the confirmation dialog can be
                // seen.
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                dialogo.Abrir(this, TipoDialogo.Pergunta, Idioma.T("dialogo.fechar.titulo"), Idioma.T("dialogo.fechar.texto"),
                    Idioma.T("dialogo.fechar.sim"), Idioma.T("dialogo.fechar.nao"), ok => { if (ok) { fecharConfirmado = true; Close(); } });
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
