/*
 * Shows a cross-fading image slideshow with a caption bar, position dots and previous/next
 * buttons. Images and captions sit in parallel lists that share one index. Ir moves that index,
 * restarts the fade timer that raises mistura from 0 to 1, and restarts the auto-advance
 * countdown. Pintar draws the outgoing image opaque, then the incoming one at alpha mistura,
 * slightly enlarged while anima drives the zoom for indices in respirando. PintarFundo reuses the
 * same drawing inside another control's clipped area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace WellaBex.Launcher
{
    /// <summary>Carrossel de imagens em fade, com barra inferior de legenda + botões prev/próxima.
    /// Auto-play a cada 7 s; imagens "respirando" ganham um zoom lento.</summary>
    internal class Carrossel : Control, IFundo
    {
        private readonly List<Image> imagens = new List<Image>();
        private readonly List<string> legendas = new List<string>();
        /// <summary>
        /// Indices into imagens that get the slow zoom; each is recorded before the image is
        /// appended, so it matches that image's position.
        /// </summary>
        private readonly HashSet<int> respirando = new HashSet<int>();
        private int atual, anterior;
        /// <summary>
        /// Opacity of the current image over the previous one; 1 means no fade is running, so the
        /// first paint shows only the current image.
        /// </summary>
        private float mistura = 1f;
        /// <summary>
        /// Position in the zoom cycle, kept in 0..1 and wrapping.
        /// </summary>
        private float fase;
        private readonly Timer trocar = new Timer { Interval = 7000 };
        /// <summary>
        /// Each tick adds 0.12, so a fade ends after 9 ticks (8 ticks reach only 0.96), about 0.3
        /// s.
        /// </summary>
        private readonly Timer fade = new Timer { Interval = 33 };
        /// <summary>
        /// At 0.0092222225 per 83 ms tick, one full zoom cycle takes about 108 ticks, roughly 9 s.
        /// </summary>
        private readonly Timer anima = new Timer { Interval = 83 };
        public readonly BotaoAzul Anterior = new BotaoAzul { Icone = Icone.SetaEsquerda, Redondo = true,
            AccessibleName = Idioma.T("launcher.carrossel.anterior"), TabStop = true };
        public readonly BotaoAzul Proxima = new BotaoAzul { Icone = Icone.SetaDireita, Redondo = true,
            AccessibleName = Idioma.T("launcher.carrossel.proxima"), TabStop = true };

        public Carrossel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AccessibleRole = AccessibleRole.Graphic;
            AccessibleName = Idioma.T("launcher.carrossel.acc");
            foreach (BotaoAzul b in new[] { Anterior, Proxima })
            {
                b.Size = new Size(40, 40);
                Controls.Add(b);
            }
            Anterior.Click += delegate { Ir(-1); };
            Proxima.Click += delegate { Ir(1); };
            // No advance while the cursor is over the control; the timer keeps running and tries
            // again 7 s later.
            trocar.Tick += delegate { if (!ClientRectangle.Contains(PointToClient(Cursor.Position))) Ir(1); };
            fade.Tick += delegate { mistura = Math.Min(1f, mistura + 0.12f); if (mistura >= 1f) fade.Stop(); Invalidate(); };
            // fase only moves while a zooming image is shown; otherwise it freezes rather than
            // resetting.
            anima.Tick += delegate { if (respirando.Contains(atual)) { fase = (fase + 0.0092222225f) % 1f; Invalidate(); } };
            trocar.Start();
            anima.Start();
        }

        public void Adicionar(Image img, string legenda)
        {
            imagens.Add(img);
            legendas.Add(legenda);
            Invalidate();
        }

        /// <summary>Troca as legendas (na mesma ordem das imagens) após mudar o idioma.</summary>
        public void TrocarLegendas(params string[] novas)
        {
            // Extra captions are ignored, and images without a new caption keep their old one.
            for (int i = 0; i < novas.Length && i < legendas.Count; i++) legendas[i] = novas[i];
            AccessibleName = Idioma.T("launcher.carrossel.acc");
            Anterior.AccessibleName = Idioma.T("launcher.carrossel.anterior");
            Proxima.AccessibleName = Idioma.T("launcher.carrossel.proxima");
            Invalidate();
        }

        /// <summary>Adiciona uma imagem que, enquanto exibida, faz um zoom lento de ida e volta.</summary>
        public void AdicionarRespirando(Image img, string legenda)
        {
            respirando.Add(imagens.Count);
            Adicionar(img, legenda);
        }

        public void Ir(int passo)
        {
            // With zero or one image there is nothing to switch to, and this also avoids a modulo
            // by zero.
            if (imagens.Count < 2) return;
            anterior = atual;
            // Adding Count keeps the result non-negative for a negative step: with 3 images at
            // index 0, (0 - 1 + 3) % 3 = 2.
            atual = (atual + passo + imagens.Count) % imagens.Count;
            mistura = 0;
            fade.Start();
            AccessibleDescription = legendas[atual];
            // Restarting the timer gives a full 7 s after a manual change, so an auto-advance does
            // not follow right away.
            trocar.Stop(); trocar.Start();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // The margin is a third of the button height: 40 px buttons give 13 px from the left
            // and bottom edges, and Proxima sits 6 px right of Anterior.
            int y = Anterior.Height / 3;
            Anterior.Location = new Point(y, Height - Anterior.Height - y);
            Proxima.Location = new Point(Anterior.Right + y / 2, Anterior.Top);
        }

        protected override bool IsInputKey(Keys k)
        {
            // Claiming the arrow keys stops them from moving focus and lets OnKeyDown use them to
            // change image.
            if (k == Keys.Left || k == Keys.Right) return true;
            return base.IsInputKey(k);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left) Ir(-1); else if (e.KeyCode == Keys.Right) Ir(1);
            base.OnKeyDown(e);
        }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        /// <summary>
        /// Clicking takes focus so the arrow keys work afterwards.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }
        protected override void Dispose(bool d) { if (d) { trocar.Dispose(); fade.Dispose(); anima.Dispose(); } base.Dispose(d); }

        private static void Cobrir(Graphics g, Image img, Rectangle r, float alfa)
        {
            // Scales to cover: the larger ratio fills r and overflows on one axis, centred. For
            // example, 1600x900 into 800x600 gives k = 0.667, so the image is 1067x600, starting
            // 133 px left of r.
            float k = Math.Max((float)r.Width / img.Width, (float)r.Height / img.Height);
            float w = img.Width * k, h = img.Height * k;
            RectangleF dest = new RectangleF(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
            if (alfa >= 1f) { g.DrawImage(img, dest); return; }
            using (ImageAttributes ia = new ImageAttributes())
            {
                // Only the alpha scale changes; the rest of the matrix stays identity.
                ia.SetColorMatrix(new ColorMatrix { Matrix33 = alfa });
                g.DrawImage(img, Rectangle.Round(dest), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, ia);
            }
        }

        protected override void OnPaint(PaintEventArgs e) { Pintar(e.Graphics); }

        public void PintarFundo(Graphics g, Rectangle area)
        {
            // The caller's clip is saved and restored so drawing is limited to area.
            Region salvo = g.Clip; g.SetClip(area); Pintar(g); g.Clip = salvo; salvo.Dispose();
        }

        private void Pintar(Graphics g)
        {
            // Bilinear durante o fade e na respiração; bicúbico com a imagem parada.
            g.InterpolationMode = (mistura < 1f || respirando.Contains(atual))
                ? InterpolationMode.HighQualityBilinear : InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Cores.Painel);
            if (imagens.Count > 0)
            {
                // During a fade the previous image lies fully opaque underneath the fading one.
                if (mistura < 1f) Cobrir(g, imagens[anterior], ClientRectangle, 1f);
                Rectangle alvo = ClientRectangle;
                if (respirando.Contains(atual))
                {
                    // k follows a cosine from 0 up to 0.04 at fase 0.5 and back. A 1000 px wide
                    // control grows by 20 px per side at the peak.
                    float k = 0.04f * (0.5f - 0.5f * (float)Math.Cos(fase * 2f * Math.PI));
                    alvo = Rectangle.Inflate(alvo, (int)(alvo.Width * k / 2), (int)(alvo.Height * k / 2));
                }
                Region clip = g.Clip;
                // The enlarged target extends past the control, so the clip is narrowed to the
                // client area.
                g.SetClip(ClientRectangle, CombineMode.Intersect);
                Cobrir(g, imagens[atual], alvo, mistura);
                g.Clip = clip; clip.Dispose();
                // The caption bar covers the bottom third of the control.
                Rectangle barra = new Rectangle(0, Height * 2 / 3, Width, Height - Height * 2 / 3);
                // The gradient rectangle extends one pixel beyond each end of the bar, so the bar
                // lies inside the gradient's range.
                using (LinearGradientBrush gb = new LinearGradientBrush(new Rectangle(barra.X, barra.Y - 1, barra.Width, barra.Height + 2),
                    Color.FromArgb(0, 0, 0, 0), Color.FromArgb(200, 5, 8, 18), LinearGradientMode.Vertical)) g.FillRectangle(gb, barra);
                // Scales pixel offsets for the display; it is 1 at 96 DPI.
                float dpi = g.DpiX / 96f;
                using (Font f = Tipo.F("Segoe UI Semibold", 13f, GraphicsUnit.Point, FontStyle.Regular)) TextRenderer.DrawText(g, legendas[atual], f,
                    new Point(Proxima.Right + (int)(16 * dpi), Anterior.Top + (int)(8 * dpi)), Color.White);
                float d = 4 * dpi;
                // Dots are right-aligned, 14 px apart with a 12 px margin at 96 DPI, and centred
                // on the buttons. Four images start at Width - 68.
                float x0 = Width - imagens.Count * 14 * dpi - 12 * dpi, y0 = Anterior.Top + Anterior.Height / 2 - d;
                for (int i = 0; i < imagens.Count; i++)
                    using (SolidBrush db = new SolidBrush(i == atual ? Cores.Amarelo : Color.FromArgb(150, 255, 255, 255)))
                        g.FillEllipse(db, x0 + i * 14 * dpi, y0, d * 2, d * 2);
            }
            // A focused control gets a thicker, lighter border.
            using (Pen p = new Pen(Focused ? Cores.AzulClaro : Cores.Moldura, Focused ? 2 : 1))
                g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}
