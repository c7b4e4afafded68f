using System;
using System.Drawing;
using System.Windows.Forms;

namespace WellaBex.Launcher {
    // Janelinha sem borda, centrada, mostrada enquanto o jogo abre: o fundo escurecido e o logo.
    internal sealed class Splash : Form {
        private readonly Image fundo, logo;

        public Splash(Image fundo, Image logo) {
            this.fundo = fundo; this.logo = logo;
            Text = "Shadows Pokémon";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size((int)(480 * BotaoAzul.Escala), (int)(270 * BotaoAzul.Escala));
            BackColor = Cores.Fundo;
            DoubleBuffered = true;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            float z = Math.Max((float)Width / fundo.Width, (float)Height / fundo.Height);
            g.DrawImage(fundo, (Width - fundo.Width * z) / 2, (Height - fundo.Height * z) / 2, fundo.Width * z, fundo.Height * z);
            using (var b = new SolidBrush(Color.FromArgb(190, Cores.Fundo))) g.FillRectangle(b, ClientRectangle);
            float h = Height * 0.45f, w = h * logo.Width / logo.Height;
            g.DrawImage(logo, (Width - w) / 2, (Height - h) / 2, w, h);
            using (var p = new Pen(Cores.Moldura)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}
