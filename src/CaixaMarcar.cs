/*
 * A button drawn entirely by hand that behaves as a check box. Each click flips Marcado, and every
 * change to Marcado, hover state or focus calls Invalidate so that OnPaint redraws. OnPaint first
 * paints the background, asking the parent for it when the parent implements IFundo. It then draws
 * a rounded box scaled to the control height, a check mark when marked, a focus ring and the label
 * to the right of the box.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WellaBex.Launcher
{
    // Caixa de marcar desenhada por inteiro (sem a do sistema). Atua como um
    // CheckBox, mas expoe Marcado como bool puro.
    internal sealed class CaixaMarcar : Button
    {
        public bool Marcado
        {
            get { return marcado; }
            set
            {
                marcado = value;
                // Button has no checked state of its own, so the state is exposed to accessibility
                // tools through this description.
                AccessibleDescription = value ? "✓" : "";
                Invalidate();
            }
        }
        /// <summary>
        /// sobre stays true while the mouse is over the control, and it brightens both the border
        /// and the label.
        /// </summary>
        bool marcado, sobre;

        public CaixaMarcar()
        {
            // SupportsTransparentBackColor must be set before BackColor is made Transparent below,
            // or that assignment is rejected.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            ForeColor = Cores.Texto;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.CheckButton;
            Font = Tipo.F("Segoe UI", 10.5f);
            // Going through the property here lets a click from the mouse or the keyboard toggle
            // the state and trigger a repaint.
            Click += (s, e) => Marcado = !Marcado;
        }

        protected override void OnMouseEnter(EventArgs e) { sobre = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { sobre = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            IFundo f = Parent as IFundo;
            if (f == null) { base.OnPaintBackground(e); return; }
            GraphicsState st = e.Graphics.Save();
            // Shifting the origin lets the parent paint in its own coordinates, so its background
            // lines up with what surrounds the control. Restore then removes the shift before
            // anything else is drawn.
            e.Graphics.TranslateTransform(-Left, -Top);
            f.PintarFundo(e.Graphics, Bounds);
            e.Graphics.Restore(st);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            OnPaintBackground(e);

            // Sizes are designed for a height of 40. At height 40, k is 1 and the box is 22 pixels
            // wide at x=4, starting at y=(40-22)/2=9. At height 20, k is 0.5.
            float k = Height / 40f;
            RectangleF caixa = new RectangleF(4 * k, (Height - 22 * k) / 2f, 22 * k, 22 * k);
            using (GraphicsPath p = Cores.Arredondado(caixa, 6 * k))
            {
                using (SolidBrush preench = new SolidBrush(marcado ? Cores.Azul : Color.FromArgb(14, 22, 44)))
                    g.FillPath(preench, p);
                using (Pen borda = new Pen(marcado || sobre ? Cores.AzulClaro : Cores.Moldura, Math.Max(1f, 1.5f * k)))
                    g.DrawPath(borda, p);
            }

            if (marcado)
            {
                using (Pen qv = new Pen(Color.White, 2.5f * k) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(qv, new PointF[] {
                        new PointF(caixa.X + 5 * k, caixa.Y + 11.5f * k),
                        new PointF(caixa.X + 9.5f * k, caixa.Y + 16 * k),
                        new PointF(caixa.X + 17 * k, caixa.Y + 6.5f * k) });
            }
            if (Focused && ShowFocusCues)
                using (GraphicsPath fo = Cores.Arredondado(RectangleF.Inflate(caixa, 3 * k, 3 * k), 8 * k))
                using (Pen f = new Pen(Cores.Amarelo, 2 * k)) g.DrawPath(f, fo);

            // The label starts 10k past the box. With k=1 that is 4+22+10=36, leaving Width-36 for
            // the text, which is cut with an ellipsis if it is longer.
            Rectangle textoR = new Rectangle((int)(caixa.Right + 10 * k), 0, Width - (int)(caixa.Right + 10 * k), Height);
            TextRenderer.DrawText(g, Text, Font, textoR, sobre ? Color.White : ForeColor,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
