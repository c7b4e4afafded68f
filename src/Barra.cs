using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WellaBex.Launcher {
    // Barra de progresso arredondada. Fracao de 0 a 1 preenche essa parte; negativa é
    // indeterminada: um segmento corre pelo trilho enquanto a barra está visível.
    internal sealed class Barra : Control {
        private readonly Timer anima = new Timer { Interval = 30 };
        private double fracao;
        private float posicao;

        public Barra() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Color.Transparent;
            TabStop = false;
            anima.Tick += delegate { posicao = (posicao + 0.015f) % 1.3f; Invalidate(); };
        }

        public double Fracao {
            get { return fracao; }
            set { fracao = value; Animar(); Invalidate(); }
        }

        private void Animar() {
            if (fracao < 0 && Visible) anima.Start(); else anima.Stop();
        }

        protected override void OnVisibleChanged(EventArgs e) { Animar(); base.OnVisibleChanged(e); }

        protected override void OnPaintBackground(PaintEventArgs e) {
            var f = Parent as IFundo;
            if (f == null) { base.OnPaintBackground(e); return; }
            var st = e.Graphics.Save();
            e.Graphics.TranslateTransform(-Left, -Top);
            f.PintarFundo(e.Graphics, Bounds);
            e.Graphics.Restore(st);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var trilho = new RectangleF(0, 0, Width - 1, Height - 1);
            float raio = trilho.Height / 2;
            RectangleF cheio;
            if (fracao < 0) {
                float w = trilho.Width * 0.3f;
                cheio = new RectangleF(trilho.X + (trilho.Width + w) * posicao - w, trilho.Y, w, trilho.Height);
            } else cheio = new RectangleF(trilho.X, trilho.Y, trilho.Width * (float)Math.Min(1, fracao), trilho.Height);
            using (var p = Cores.Arredondado(trilho, raio)) {
                using (var b = new SolidBrush(Color.FromArgb(160, 10, 14, 28)))
                using (var pen = new Pen(Cores.Moldura)) { g.FillPath(b, p); g.DrawPath(pen, p); }
                if (cheio.Width <= 0) return;
                var clip = g.Clip;
                g.SetClip(p, CombineMode.Intersect);
                using (var pc = Cores.Arredondado(cheio, raio))
                using (var b = new LinearGradientBrush(new RectangleF(0, 0, Math.Max(1, Width), Math.Max(1, Height)), Cores.Azul, Cores.AzulClaro, LinearGradientMode.Horizontal))
                    g.FillPath(b, pc);
                g.Clip = clip; clip.Dispose();
            }
        }

        protected override void Dispose(bool d) { if (d) anima.Dispose(); base.Dispose(d); }
    }
}
