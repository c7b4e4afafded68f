/*
 * Shows the song lyrics in a card drawn over a darkened snapshot of the host window, with an
 * English tab and, when the interface language has one, a translation tab. Carregar fills the
 * English, Portuguese and Spanish row lists once from the embedded JSON. Organizar gives every row
 * an offset in units of U and records the height of the shown list, which Rolar, Polegar and the
 * mouse handlers use to clamp and map scrolling. Abrir takes the snapshot and sizes the panel
 * before showing it; Fechar hides it, frees the snapshot and raises Fechou.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WellaBex.Launcher
{
    /// Letra da música, aberta sobre o launcher por cima de uma foto escurecida da janela.
    /// Duas abas: inglês (a original) e a tradução do idioma escolhido.
    internal sealed class PainelLetra : Control, IFundo
    {
        /// <summary>
        /// The English tab starts highlighted because atual starts as the English list; Aba later
        /// swaps Principal and Discreto between the two tabs.
        /// </summary>
        private readonly BotaoAzul abaEn = new BotaoAzul { Text = "English", Raio = 10, Principal = true };
        private readonly BotaoAzul abaTraducao = new BotaoAzul { Raio = 10, Discreto = true };
        private readonly BotaoAzul fechar = new BotaoAzul { Raio = 12, Principal = true };
        /// <summary>
        /// One drawn row: Y is its offset from the top of the lyric content and Alt its height,
        /// both set by Organizar in current units; Titulo marks a section heading and Refrao a row
        /// of a chorus section.
        /// </summary>
        private sealed class Linha { public string Texto; public bool Titulo, Refrao; public float Y, Alt; }

        /// A letra sai do JSON embarcado nos recursos, uma lista de seções por idioma.
        private readonly List<Linha> en = new List<Linha>();
        /// <summary>
        /// Only these two translation keys are filled; keys for other languages in the JSON are not
        /// read.
        /// </summary>
        private readonly Dictionary<string, List<Linha>> traducoes = new Dictionary<string, List<Linha>>
        {
            { "pt", new List<Linha>() }, { "es", new List<Linha>() },
        };
        /// <summary>
        /// List currently drawn and scrolled; set to en or to a value of traducoes.
        /// </summary>
        private List<Linha> atual;
        /// <summary>
        /// Remembers the chosen tab so AplicarTextos can rebuild the same tab after a language
        /// change.
        /// </summary>
        private bool noOriginal = true;
        /// <summary>
        /// Snapshot of the host window taken in Abrir and drawn as the backdrop; disposed on close,
        /// on the next Abrir and in Dispose.
        /// </summary>
        private Bitmap foto;
        /// <summary>
        /// rolagem is the scroll offset in pixels, kept between 0 and Maximo; conteudo is the total
        /// height of atual as measured by Organizar.
        /// </summary>
        private float rolagem, conteudo;
        /// <summary>
        /// Card, visible lyric area and scrollbar track, all recomputed by Organizar from the
        /// current width.
        /// </summary>
        private RectangleF cartao, area, trilho;
        private bool arrastando;
        /// <summary>
        /// Distance from the thumb's top to where the drag began, so the thumb does not jump to the
        /// cursor.
        /// </summary>
        private float arrasteDy;

        public event EventHandler Fechou;

        public PainelLetra()
        {
            // Double-buffered user painting avoids flicker while scrolling, and Selectable lets
            // Focus give the panel the keyboard.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            Visible = false;
            Cursor = Cursors.Default;
            AccessibleRole = AccessibleRole.Pane;
            // Loading comes first so AplicarTextos and Organizar see filled lists; AplicarTextos
            // does not call Aba here because the panel is still hidden.
            Carregar();
            AplicarTextos();
            atual = en;
            fechar.Click += delegate { Fechar(); };
            abaEn.Click += delegate { Aba(true); };
            abaTraducao.Click += delegate { Aba(false); };
            Controls.AddRange(new Control[] { abaEn, abaTraducao, fechar });
        }

        /// <summary>
        /// Any failure reading or parsing the resource is swallowed; the loop after the catch then
        /// gives each list that is still empty a single placeholder row.
        /// </summary>
        private void Carregar()
        {
            try
            {
                string json;
                using (var fluxo = Assembly.GetExecutingAssembly().GetManifestResourceStream("letra.json"))
                using (var leitor = new StreamReader(fluxo, Encoding.UTF8))
                    json = leitor.ReadToEnd();
                // The root maps language codes to arrays of sections; "en" is read
                // unconditionally, each translation only if its key is present.
                var raiz = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
                Montar(en, (object[])raiz["en"]);
                foreach (var par in traducoes)
                    if (raiz.ContainsKey(par.Key)) Montar(par.Value, (object[])raiz[par.Key]);
            }
            catch (Exception) { }
            // sem letra no recurso para algum idioma: nenhuma aba fica vazia
            foreach (var lista in new[] { en, traducoes["pt"], traducoes["es"] })
                if (lista.Count == 0)
                    lista.Add(new Linha { Texto = Idioma.T("launcher.letra.indisponivel") });
        }

        /// Tradução do idioma atual (null em inglês).
        private List<Linha> Traducao
        {
            get { return Idioma.Atual == "en" ? null : traducoes[Idioma.Atual]; }
        }

        /// Rótulos no idioma atual: painel, abas e botão de fechar.
        public void AplicarTextos()
        {
            AccessibleName = Idioma.T("launcher.letra.painel");
            abaEn.AccessibleName = Idioma.T("launcher.letra.original");
            abaTraducao.Text = Idioma.Atual == "en" ? "" : Idioma.Nome(Idioma.Atual);
            abaTraducao.AccessibleName = Idioma.T("launcher.letra.traducao");
            abaTraducao.Visible = Traducao != null;
            fechar.Text = Idioma.T("launcher.fechar");
            fechar.AccessibleName = Idioma.T("launcher.letra.fechar");
            // If the language became English, Traducao is null and this falls back to the original
            // tab.
            if (Visible) Aba(noOriginal || Traducao == null); // monta o texto do idioma novo
        }

        /// <summary>
        /// Flattens sections into rows: each section adds a heading row from "secao" and then one
        /// row per string in "linhas", all tagged with the section's "refrao" flag. A chorus with
        /// three lines adds four rows, all with Refrao true.
        /// </summary>
        private static void Montar(List<Linha> destino, object[] secoes)
        {
            foreach (Dictionary<string, object> sec in secoes)
            {
                bool refrao = (bool)sec["refrao"];
                destino.Add(new Linha { Texto = (string)sec["secao"], Titulo = true, Refrao = refrao });
                foreach (object l in (object[])sec["linhas"])
                    destino.Add(new Linha { Texto = (string)l, Refrao = refrao });
            }
        }

        public void Abrir(Control janela, bool ingles)
        {
            if (foto != null) foto.Dispose();
            foto = new Bitmap(janela.ClientSize.Width, janela.ClientSize.Height);
            // Hiding first keeps a previously open panel out of the snapshot, and Update flushes
            // pending paints so the capture is current.
            Visible = false;
            janela.Update();
            janela.DrawToBitmap(foto, new Rectangle(Point.Empty, janela.ClientSize));
            // Covers the whole client area, so clicks anywhere land here and those outside the
            // card close it.
            SetBounds(0, 0, janela.ClientSize.Width, janela.ClientSize.Height);
            // Choosing the tab before showing lays out and resets scrolling, so the first visible
            // frame is already correct.
            Aba(ingles);
            Visible = true;
            BringToFront();
            Focus();
        }

        public void Fechar()
        {
            // The guard raises Fechou once per opening even if the button and an outside click
            // both arrive.
            if (!Visible) return;
            Visible = false;
            if (foto != null) { foto.Dispose(); foto = null; }
            // Copying the handler to a local keeps the null check and the call on the same
            // delegate.
            var h = Fechou;
            if (h != null) h(this, EventArgs.Empty);
        }

        private void Aba(bool ingles)
        {
            if (Traducao == null) ingles = true; // não há tradução: fica no original
            noOriginal = ingles;
            atual = ingles ? en : Traducao;
            // Each tab starts at the top of its text; Organizar right after remeasures conteudo
            // for the new list.
            rolagem = 0f;
            abaEn.Principal = ingles; abaEn.Discreto = !ingles;
            abaTraducao.Principal = !ingles; abaTraducao.Discreto = ingles;
            abaEn.Invalidate(); abaTraducao.Invalidate();
            Organizar();
            Invalidate();
        }

        /// Unidade de medida: a largura atual dividida em 1000 partes.
        private float U { get { return Width / 1000f; } }

        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Organizar(); }

        /// <summary>
        /// Lays everything out on a 1000-unit grid across the width. At a width of 1000, u is 1:
        /// the card is 640×480 at (180,72), the text area is 560×272 at (212,188), and the track is
        /// 8 wide at x 780.
        /// </summary>
        private void Organizar()
        {
            float u = U;
            // Before the control has a width there is nothing to lay out.
            if (u <= 0) return;
            cartao = new RectangleF(180 * u, 72 * u, 640 * u, 480 * u);

            var fonteAba = Tipo.F("Segoe UI Semibold", 13f * u, GraphicsUnit.Pixel, FontStyle.Regular);
            Tipo.Trocar(fonteAba, Font, abaEn, abaTraducao);
            Tipo.Trocar(Tipo.F("Segoe UI Black", 15f * u, GraphicsUnit.Pixel, FontStyle.Regular), Font, fechar);
            // With both tabs, English ends 6u left of the card centre and the translation starts
            // 6u right of it.
            if (Traducao != null)
                abaEn.SetBounds((int)(cartao.X + cartao.Width / 2 - 156 * u), (int)(cartao.Y + 64 * u), (int)(150 * u), (int)(40 * u));
            else // sem tradução a aba do inglês fica sozinha, bem no meio do cartão
                abaEn.SetBounds((int)(cartao.X + cartao.Width / 2 - 75 * u), (int)(cartao.Y + 64 * u), (int)(150 * u), (int)(40 * u));
            abaTraducao.SetBounds((int)(cartao.X + cartao.Width / 2 + 6 * u), (int)(cartao.Y + 64 * u), (int)(150 * u), (int)(40 * u));
            // The close button sits 20u above the card's bottom edge, under the text area's 92u
            // bottom margin.
            fechar.SetBounds((int)(cartao.X + cartao.Width / 2 - 88 * u), (int)(cartao.Bottom - 20 * u - 48 * u), (int)(176 * u), (int)(48 * u));

            area = new RectangleF(cartao.X + 32 * u, cartao.Y + 116 * u, cartao.Width - 64 * u - 16 * u, cartao.Height - 116 * u - 92 * u);
            trilho = new RectangleF(area.Right + 8 * u, area.Y, 8 * u, area.Height);

            // All three lists are measured so switching tabs or languages needs no extra pass, but
            // only atual sets conteudo. A heading gets a 10u gap above it and 20u of height, other
            // rows 22u: a heading and three lines land at 10, 30, 52 and 74, totalling 96.
            float y;
            foreach (var lista in new[] { en, traducoes["pt"], traducoes["es"] })
            {
                y = 0;
                foreach (var l in lista)
                {
                    if (l.Titulo) { y += 10 * u; l.Alt = 20 * u; }
                    else l.Alt = 22 * u;
                    l.Y = y;
                    y += l.Alt;
                }
                if (lista == atual) conteudo = y;
            }
            // Rolar(0) re-clamps the offset, since a wider window or a different list can shrink
            // Maximo.
            Rolar(0);
        }

        /// <summary>
        /// Largest scroll offset; 0 when the content fits, which also hides the scrollbar.
        /// </summary>
        private float Maximo { get { return Math.Max(0, conteudo - area.Height); } }

        public void Rolar(float delta)
        {
            // Clamping here lets callers pass any delta; Home and End rely on it with ±1000000.
            rolagem = Math.Max(0, Math.Min(Maximo, rolagem + delta));
            Invalidate();
        }

        /// Teclas de cursor e de página rolam a letra; devolve se a tecla foi tratada.
        public bool Tecla(Keys k)
        {
            // A page is the area height minus one 22u row, so one line stays visible across page
            // jumps.
            float u = U, pagina = area.Height - 22 * u;
            switch (k)
            {
                case Keys.Up: Rolar(-44 * u); return true;
                case Keys.Down: Rolar(44 * u); return true;
                case Keys.Prior: Rolar(-pagina); return true;
                case Keys.Next: Rolar(pagina); return true;
                case Keys.Home: Rolar(-1000000); return true;
                case Keys.End: Rolar(1000000); return true;
            }
            return false;
        }

        // Sem isto as setas virariam navegação de foco e nunca chegariam ao OnKeyDown da janela.
        protected override bool IsInputKey(Keys k) { return k == Keys.Up || k == Keys.Down || base.IsInputKey(k); }

        /// <summary>
        /// Each wheel notch (Delta 120) moves 66u, three rows' height; a negative Delta scrolls
        /// down.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { Rolar(-e.Delta / 120f * 66f * U); base.OnMouseWheel(e); }

        /// <summary>
        /// The thumb's share of the track matches the visible share of the content, but never under
        /// 32u. With area and track 272 tall and conteudo 544, the thumb is 136 tall, Maximo is
        /// 272, and at rolagem 136 it sits 68 below the track top.
        /// </summary>
        private RectangleF Polegar()
        {
            if (Maximo <= 0) return RectangleF.Empty;
            float h = Math.Max(32 * U, trilho.Height * area.Height / conteudo);
            float y = trilho.Y + (trilho.Height - h) * (rolagem / Maximo);
            return new RectangleF(trilho.X, y, trilho.Width, h);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Taking focus on click sends later arrow and page keys to this panel.
            Focus();
            RectangleF p = Polegar();
            // The hit area is widened 8u each side because the track itself is only 8u wide.
            if (!p.IsEmpty && RectangleF.Inflate(p, 8 * U, 0).Contains(e.Location))
            {
                arrastando = true;
                arrasteDy = e.Y - p.Y;
                return;
            }
            else if (!cartao.Contains(e.Location)) Fechar(); // fora do cartão, fecha
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (arrastando)
            {
                RectangleF p = Polegar();
                float f = trilho.Height - p.Height;
                if (f > 0)
                {
                    // Inverse of Polegar: the thumb top's place within the track's free space f is
                    // scaled to 0..Maximo.
                    rolagem = Math.Max(0, Math.Min(Maximo, (e.Y - arrasteDy - trilho.Y) / f * Maximo));
                    Invalidate();
                }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e) { arrastando = false; base.OnMouseUp(e); }

        /// Fundo liso do painel, pintado atrás dos controles filhos.
        public void PintarFundo(Graphics g, Rectangle r)
        {
            using (var c = new SolidBrush(Cores.Painel)) g.FillRectangle(c, r);
        }

        protected override void OnPaintBackground(PaintEventArgs e) { } // OnPaint cobre o quadro todo

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            float u = U;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Snapshot first, then a mostly opaque dark overlay (alpha 190) so the card stands
            // out.
            if (foto != null) g.DrawImage(foto, 0, 0);
            using (var v = new SolidBrush(Color.FromArgb(190, 3, 5, 12))) g.FillRectangle(v, ClientRectangle);
            using (GraphicsPath p = Cores.Arredondado(cartao, 14 * u))
            {
                using (var fundo = new SolidBrush(Cores.Painel)) g.FillPath(fundo, p);
                using (var borda = new Pen(Cores.Moldura, Math.Max(1f, u))) g.DrawPath(borda, p);
            }

            using (var titulo = Tipo.F("Segoe UI Black", 17f * u, GraphicsUnit.Pixel, FontStyle.Regular))
                TextRenderer.DrawText(g, "FORBIDDEN FILE", titulo,
                    new Rectangle((int)cartao.X, (int)(cartao.Y + 18 * u), (int)cartao.Width, (int)(36 * u)),
                    Cores.Amarelo, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // linhas rolando — só o que cabe na área, recortado ao passar da borda
            Region limpo = g.Clip;
            // The clip is widened 4u sideways so chorus bands, which extend past the area, keep
            // their sides; rows scrolled past the top or bottom are cut at the edge.
            g.SetClip(Rectangle.Round(RectangleF.Inflate(area, 4 * u, 0)));
            using (var corpo = Tipo.F("Segoe UI", 14f * u, GraphicsUnit.Pixel, FontStyle.Regular))
            using (var refrao = Tipo.F("Segoe UI Semibold", 14f * u, GraphicsUnit.Pixel, FontStyle.Regular))
            using (var rotulo = Tipo.F("Segoe UI Semibold", 12f * u, GraphicsUnit.Pixel, FontStyle.Regular))
            {
                // faixa do refrão: contínuo onde houver, atrás do texto
                float faixaDe = -1, faixaAte = 0;
                // Runs one step past the end so a chorus ending on the last row is still closed
                // and drawn. Consecutive chorus rows merge into one band from the first row's Y to
                // the last row's bottom, padded 4u.
                for (int i = 0; i <= atual.Count; i++)
                {
                    bool nele = i < atual.Count && atual[i].Refrao;
                    if (nele) { if (faixaDe < 0) faixaDe = atual[i].Y; faixaAte = atual[i].Y + atual[i].Alt; }
                    if (!nele && faixaDe >= 0)
                    {
                        var faixa = new RectangleF(area.X - 4 * u, area.Y + faixaDe - rolagem - 4 * u, area.Width + 8 * u, faixaAte - faixaDe + 8 * u);
                        using (GraphicsPath gp = Cores.Arredondado(faixa, 10 * u))
                        using (var fb = new SolidBrush(Color.FromArgb(34, 45, 82))) g.FillPath(fb, gp);
                        // Yellow bar along the band's left edge, inset 10u at top and bottom.
                        using (var ba = new SolidBrush(Cores.Amarelo)) g.FillRectangle(ba, faixa.X + 2 * u, faixa.Y + 10 * u, 3 * u, faixa.Height - 20 * u);
                        faixaDe = -1;
                    }
                }

                foreach (var l in atual)
                {
                    float y = area.Y + l.Y - rolagem;
                    // Rows wholly above or below the area are skipped.
                    if (y + l.Alt < area.Y || y > area.Bottom) continue;
                    // Chorus rows are indented 14u to clear their band's yellow bar.
                    var box = new Rectangle((int)(area.X + (l.Refrao ? 14 * u : 0)), (int)y, (int)area.Width, (int)l.Alt);
                    if (l.Titulo)
                        TextRenderer.DrawText(g, l.Texto.ToUpper(), rotulo, box, l.Refrao ? Cores.Amarelo : Cores.Suave, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    else
                        TextRenderer.DrawText(g, l.Texto, l.Refrao ? refrao : corpo, box, l.Refrao ? Color.White : Cores.Texto, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
            // Restores the saved clip so the scrollbar draws outside the text area.
            g.Clip = limpo; limpo.Dispose();

            // An empty thumb means the content fits, so neither track nor thumb is drawn.
            RectangleF pol = Polegar();
            if (!pol.IsEmpty)
            {
                using (GraphicsPath tr = Cores.Arredondado(trilho, 4 * u))
                using (var ptr = new SolidBrush(Color.FromArgb(40, 255, 255, 255))) g.FillPath(ptr, tr);
                using (GraphicsPath pl = Cores.Arredondado(pol, 4 * u))
                using (var pb = new SolidBrush(Cores.AzulClaro)) g.FillPath(pb, pl);
            }
        }

        protected override void Dispose(bool d)
        {
            // Only the snapshot is freed here; the tab and close buttons are child controls.
            if (d && foto != null) foto.Dispose();
            base.Dispose(d);
        }
    }
}
