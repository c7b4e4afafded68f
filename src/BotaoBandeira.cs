/*
 * A flag button that switches the launcher's language: a click passes its code to Idioma.Definir.
 * It draws itself fully. The background comes from a parent that implements IFundo, so the button
 * blends into a custom-painted parent. Selection is read from Idioma.Atual at each paint and is
 * not stored in the button. Hover and focus only trigger a repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WellaBex.Launcher {
    // Botão com a bandeira de um idioma; o clique troca o idioma do launcher.
    internal sealed class BotaoBandeira : Button {
        public readonly string Codigo;
        /// <summary>
        /// Idioma.Bandeira returns a blank 4x3 bitmap when the resource is missing, so DrawImage
        /// always gets an image.
        /// </summary>
        private readonly Image bandeira;
        private bool sobre;

        public BotaoBandeira(string codigo) {
            Codigo = codigo;
            bandeira = Idioma.Bandeira(codigo);
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.RadioButton;
            AccessibleName = Idioma.Nome(codigo);
            Text = "";
            // Clicking the flag that is already chosen does nothing, because Definir returns early
            // when the code equals Atual.
            Click += (s, e) => Idioma.Definir(Codigo);
        }

        private bool Escolhida { get { return Idioma.Atual == Codigo; } }

        protected override void OnMouseEnter(EventArgs e) { sobre = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { sobre = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnPaintBackground(PaintEventArgs e) {
            var f = Parent as IFundo;
            if (f == null) { base.OnPaintBackground(e); return; }
            var st = e.Graphics.Save();
            // Shifts the origin so the parent's coordinates in Bounds land on this control: for a
            // button at (100,20), the parent paints its region at (100,20) and it appears at (0,0)
            // here.
            e.Graphics.TranslateTransform(-Left, -Top);
            f.PintarFundo(e.Graphics, Bounds);
            e.Graphics.Restore(st);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            OnPaintBackground(e);
            // Sizes scale from a 40-pixel-high reference. A 40-high button gives u=1, an inset of
            // 3 and a corner radius of 10. A 60-high button gives u=1.5 and an inset of 4.5.
            float u = Height / 40f;
            var r = new RectangleF(3 * u, 3 * u, Width - 6 * u - 1, Height - 6 * u - 1);
            if (Escolhida || sobre) {
                using (var p = Cores.Arredondado(r, 10 * u))
                using (var fill = new SolidBrush(Escolhida ? Color.FromArgb(220, 40, 58, 104) : Color.FromArgb(200, 34, 50, 92)))
                using (var pen = new Pen(Escolhida ? Color.FromArgb(220, Cores.Amarelo) : Color.FromArgb(170, 150, 185, 250), Math.Max(1f, u))) {
                    g.FillPath(fill, p);
                    g.DrawPath(pen, p);
                }
            }
            if (Focused && ShowFocusCues)
                using (var p = Cores.Arredondado(new RectangleF(1, 1, Width - 3, Height - 3), 12 * u))
                using (var pen = new Pen(Cores.Amarelo, 2 * u))
                    g.DrawPath(pen, p);
            // The flag box is 24x18 units, centered. At 40x40 with u=1 it is (8,11,24,18).
            var b = new RectangleF((Width - 24 * u) / 2, (Height - 18 * u) / 2, 24 * u, 18 * u);
            float alpha = Escolhida || sobre ? 1f : 0.55f;
            using (var ia = new System.Drawing.Imaging.ImageAttributes()) {
                // Matrix33 scales the alpha channel, so a flag that is neither chosen nor hovered
                // is drawn at 55% opacity.
                ia.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = alpha });
                g.DrawImage(bandeira, Rectangle.Round(b), 0, 0, bandeira.Width, bandeira.Height, GraphicsUnit.Pixel, ia);
            }
        }
    }
}
