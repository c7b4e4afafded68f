using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WellaBex.Launcher {
    // Botão desenhado por inteiro: principal (cheio, em destaque), discreto (contorno), redondo
    // (só o ícone) ou azul simples. Os ícones são formas vetoriais; Ocupado gira um indicador.
    internal sealed class BotaoAzul : Button {
        // Fator da janela (e da vitrine): o raio e as linhas acompanham os controles escalados.
        public static float Escala = 1f;

        private Icone icone;
        private bool principal, discreto, ocupado;
        public bool Redondo;
        public float Raio = 8f;
        public Image Imagem;

        private bool sobre, pressionado;
        private bool forcado, fSobre, fPressionado, fFoco;
        private float giro, brilho;
        private readonly Timer anima = new Timer { Interval = 40 };

        public BotaoAzul() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            ForeColor = Color.White;
            Cursor = Cursors.Hand;
            anima.Tick += delegate {
                if (ocupado) giro = (giro + 24) % 360;
                if (brilho > 0) brilho = Math.Max(0, brilho - 0.04f);
                if (!ocupado && brilho <= 0) anima.Stop();
                Invalidate();
            };
        }

        public Icone Icone { get { return icone; } set { icone = value; Invalidate(); } }
        public bool Principal { get { return principal; } set { principal = value; Invalidate(); } }
        public bool Discreto { get { return discreto; } set { discreto = value; Invalidate(); } }
        public bool Ocupado {
            get { return ocupado; }
            set { ocupado = value; if (value) anima.Start(); Invalidate(); }
        }

        // Fixa sobre/pressionado/foco, para a vitrine desenhar cada estado sem mouse nem teclado.
        public void Forcar(bool sobre, bool pressionado, bool foco) {
            forcado = true; fSobre = sobre; fPressionado = pressionado; fFoco = foco;
            Invalidate();
        }

        // Um brilho curto em volta do botão (o JOGAR, quando fica pronto).
        public void Pulsar() { brilho = 1f; anima.Start(); Invalidate(); }

        private bool Sobre { get { return forcado ? fSobre : sobre; } }
        private bool Pressionado { get { return forcado ? fPressionado : pressionado; } }
        private bool ComFoco { get { return forcado ? fFoco : Focused && ShowFocusCues; } }

        protected override void OnMouseEnter(EventArgs e) { sobre = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { sobre = pressionado = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { if (e.Button == MouseButtons.Left) pressionado = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressionado = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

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
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            OnPaintBackground(e);
            float s = Escala;
            var r = new RectangleF(2 * s, 2 * s, Width - 4 * s - 1, Height - 4 * s - 1);
            float raio = Redondo ? r.Height / 2 : Raio * s;
            bool ligado = Enabled;

            if (brilho > 0)
                using (var p = Cores.Arredondado(RectangleF.Inflate(r, 1.5f * s, 1.5f * s), raio + 1.5f * s))
                using (var pen = new Pen(Color.FromArgb((int)(220 * brilho), Cores.Amarelo), 3 * s)) g.DrawPath(pen, p);

            Color cima, baixo, borda;
            if (!ligado) { cima = baixo = Color.FromArgb(44, 52, 74); borda = Color.FromArgb(60, 70, 96); }
            else if (principal) {
                cima = Pressionado ? Cores.AzulEscuro : Sobre ? Cores.AzulClaro : Color.FromArgb(59, 130, 246);
                baixo = Pressionado ? Color.FromArgb(23, 37, 84) : Sobre ? Cores.Azul : Cores.AzulEscuro;
                borda = Sobre ? Color.FromArgb(191, 219, 254) : Cores.AzulClaro;
            } else if (discreto) {
                cima = baixo = Color.FromArgb(Pressionado ? 160 : Sobre ? 120 : 70, Cores.AzulEscuro);
                borda = Sobre || Pressionado ? Cores.AzulClaro : Cores.Moldura;
            } else if (Redondo) {
                cima = baixo = Color.FromArgb(Pressionado ? 220 : Sobre ? 190 : 120, Pressionado ? Cores.AzulEscuro : Cores.Painel);
                borda = Sobre || Pressionado ? Cores.AzulClaro : Cores.Moldura;
            } else {
                cima = baixo = Pressionado ? Cores.AzulEscuro : Sobre ? Cores.AzulClaro : Cores.Azul;
                borda = Cores.AzulClaro;
            }
            using (var p = Cores.Arredondado(r, raio)) {
                using (var b = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), cima, baixo, LinearGradientMode.Vertical))
                    g.FillPath(b, p);
                using (var pen = new Pen(borda, Math.Max(1f, s))) g.DrawPath(pen, p);
            }
            if (ComFoco)
                using (var p = Cores.Arredondado(RectangleF.Inflate(r, -3 * s, -3 * s), Math.Max(0, raio - 3 * s)))
                using (var pen = new Pen(Cores.Amarelo, 2 * s)) g.DrawPath(pen, p);

            Color cor = ligado ? ForeColor : Cores.Suave;
            float lado = (float)Math.Round(Height * (Redondo ? 0.42f : 0.36f));
            bool temMarca = ocupado || icone != Icone.Nenhum;
            float largImg = Imagem != null ? lado * Imagem.Width / Math.Max(1, Imagem.Height) : 0;
            Size medida = Text.Length > 0 ? TextRenderer.MeasureText(g, Text, Font, Size.Empty, TextFormatFlags.NoPadding) : Size.Empty;
            float vao = 8 * s;
            float total = (temMarca ? lado : 0) + (Imagem != null ? largImg : 0) + medida.Width;
            int pecas = (temMarca ? 1 : 0) + (Imagem != null ? 1 : 0) + (medida.Width > 0 ? 1 : 0);
            total += Math.Max(0, pecas - 1) * vao;
            float x = (Width - total) / 2, y = (Height - lado) / 2;
            if (Pressionado) y += s;
            if (temMarca) {
                var q = new RectangleF(x, y, lado, lado);
                if (ocupado) Girando(g, q, cor); else Desenhar(g, icone, q, cor);
                x += lado + vao;
            }
            if (Imagem != null) {
                using (var ia = new System.Drawing.Imaging.ImageAttributes()) {
                    ia.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = ligado ? 1f : 0.45f });
                    g.DrawImage(Imagem, Rectangle.Round(new RectangleF(x, y, largImg, lado)), 0, 0, Imagem.Width, Imagem.Height, GraphicsUnit.Pixel, ia);
                }
                x += largImg + vao;
            }
            if (medida.Width > 0)
                TextRenderer.DrawText(g, Text, Font, new Rectangle((int)x, (int)(Pressionado ? s : 0), medida.Width + 2, Height), cor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        }

        private void Girando(Graphics g, RectangleF q, Color cor) {
            float w = Math.Max(1.5f, q.Width / 8);
            var c = RectangleF.Inflate(q, -w, -w);
            using (var fundo = new Pen(Color.FromArgb(70, cor), w)) g.DrawEllipse(fundo, c);
            using (var pen = new Pen(cor, w) { StartCap = LineCap.Round, EndCap = LineCap.Round }) g.DrawArc(pen, c, giro, 100);
        }

        // Ícones em coordenadas de 0 a 1 dentro do quadrado q.
        private static void Desenhar(Graphics g, Icone i, RectangleF q, Color cor) {
            Func<float, float, PointF> P = (a, b) => new PointF(q.X + a * q.Width, q.Y + b * q.Height);
            using (var pen = new Pen(cor, Math.Max(1.5f, q.Width / 9)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var b = new SolidBrush(cor)) {
                switch (i) {
                    case Icone.SetaEsquerda: g.DrawLines(pen, new[] { P(0.62f, 0.2f), P(0.32f, 0.5f), P(0.62f, 0.8f) }); break;
                    case Icone.SetaDireita: g.DrawLines(pen, new[] { P(0.38f, 0.2f), P(0.68f, 0.5f), P(0.38f, 0.8f) }); break;
                    case Icone.Minimizar: g.DrawLine(pen, P(0.22f, 0.62f), P(0.78f, 0.62f)); break;
                    case Icone.Fechar:
                        g.DrawLine(pen, P(0.25f, 0.25f), P(0.75f, 0.75f));
                        g.DrawLine(pen, P(0.75f, 0.25f), P(0.25f, 0.75f)); break;
                    case Icone.Som:
                    case Icone.Mudo:
                        g.FillPolygon(b, new[] { P(0.08f, 0.37f), P(0.28f, 0.37f), P(0.52f, 0.16f), P(0.52f, 0.84f), P(0.28f, 0.63f), P(0.08f, 0.63f) });
                        if (i == Icone.Som) {
                            g.DrawArc(pen, P(0.42f, 0.32f).X, P(0.42f, 0.32f).Y, 0.36f * q.Width, 0.36f * q.Height, -50, 100);
                            g.DrawArc(pen, P(0.32f, 0.16f).X, P(0.32f, 0.16f).Y, 0.68f * q.Width, 0.68f * q.Height, -50, 100);
                        } else {
                            g.DrawLine(pen, P(0.66f, 0.36f), P(0.92f, 0.64f));
                            g.DrawLine(pen, P(0.92f, 0.36f), P(0.66f, 0.64f));
                        }
                        break;
                    case Icone.Recarregar:
                        g.DrawArc(pen, P(0.18f, 0.18f).X, P(0.18f, 0.18f).Y, 0.64f * q.Width, 0.64f * q.Height, -60, 300);
                        g.FillPolygon(b, new[] { P(0.62f, 0.08f), P(0.9f, 0.24f), P(0.62f, 0.4f) });
                        break;
                    case Icone.Jogar: g.FillPolygon(b, new[] { P(0.26f, 0.14f), P(0.84f, 0.5f), P(0.26f, 0.86f) }); break;
                    case Icone.Hora:
                        g.DrawEllipse(pen, new RectangleF(P(0.1f, 0.1f), new SizeF(0.8f * q.Width, 0.8f * q.Height)));
                        g.DrawLines(pen, new[] { P(0.5f, 0.26f), P(0.5f, 0.5f), P(0.68f, 0.62f) }); break;
                }
            }
        }

        protected override void Dispose(bool d) { if (d) anima.Dispose(); base.Dispose(d); }
    }
}
