/*
 * A modal dialog painted inside the host window, over a snapshot of it. Abrir captures the window
 * into a bitmap, disables the window's other enabled, visible children and covers the whole client
 * area. It then focuses the primary button and starts a timer. The timer fades in the dark overlay
 * and slides the card up. Fechar undoes this: it re-enables exactly the controls it disabled,
 * frees the snapshot and then calls the callback once. All layout scales with U, and Organizar
 * recomputes it on every tick and every layout pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WellaBex.Launcher {
    // Diálogo próprio, desenhado por cima da janela, no lugar do MessageBox do
    // Windows.
    internal sealed class Dialogo : Control, IFundo {
        // O botão principal sempre existe; o secundário some, e aí o que sobra
        // é centrado.
        private readonly BotaoAzul primario = new BotaoAzul { Principal = true, Raio = 12 };
        private readonly BotaoAzul secundario = new BotaoAzul { Discreto = true, Raio = 12 };
        /// <summary>
        /// Each 15 ms tick adds 0.09375 to t, so starting from 0 it takes 11 ticks, about 165 ms,
        /// before t is clamped to 1 and the timer stops.
        /// </summary>
        private readonly Timer anima = new Timer { Interval = 15 };
        /// <summary>
        /// These are the controls Abrir disabled. Fechar re-enables only these, so a control that
        /// was already disabled before opening stays disabled.
        /// </summary>
        private readonly List<Control> bloqueados = new List<Control>();

        /// <summary>
        /// The dialog owns the snapshot and disposes of it on reopen, on close and in Dispose.
        /// </summary>
        private Bitmap foto;
        private TipoDialogo tipo;
        private string titulo = "", texto = "";
        private Action<bool> aoFechar;
        /// <summary>
        /// Animation progress from 0 to 1. It drives the overlay's alpha and the card's upward
        /// offset.
        /// </summary>
        private float t;
        /// <summary>
        /// Set by Organizar. OnPaint draws from it, and the buttons are placed inside it.
        /// </summary>
        private RectangleF cartao;

        public Dialogo() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Visible = false;
            TabStop = false;
            AccessibleRole = AccessibleRole.Dialog;
            primario.Click += (s, e) => Fechar(true);
            secundario.Click += (s, e) => Fechar(false);
            anima.Tick += (s, e) => {
                t = Math.Min(1f, t + 0.09375f);
                if (t >= 1f) anima.Stop();
                // Layout runs before Invalidate so the buttons move together with the card on
                // every frame.
                Organizar();
                Invalidate();
            };
            Controls.AddRange(new Control[] { primario, secundario });
        }

        public bool Aberto { get { return Visible; } }

        // aoFechar é chamado depois que o diálogo já fechou, com true se o
        // botão principal foi o escolhido.
        public void Abrir(Control janela, TipoDialogo tipo, string titulo, string texto, string primario, string secundario, Action<bool> aoFechar = null) {
            // Reopening while already open first closes the old dialog, so its callback gets false
            // before its state is replaced.
            if (Visible) Fechar(false);
            this.tipo = tipo;
            this.titulo = titulo;
            this.texto = texto;
            this.aoFechar = aoFechar;
            this.primario.Text = primario; this.primario.AccessibleName = primario;
            this.secundario.Text = secundario ?? ""; this.secundario.AccessibleName = secundario ?? "";
            // A null secondary label hides that button, and Organizar then centers the primary
            // button alone.
            this.secundario.Visible = secundario != null;
            AccessibleName = titulo;
            AccessibleDescription = texto;
            if (foto != null) foto.Dispose();
            // Retrato da janela, desenhado por baixo do escurecimento.
            foto = new Bitmap(janela.ClientSize.Width, janela.ClientSize.Height);
            janela.DrawToBitmap(foto, new Rectangle(Point.Empty, janela.ClientSize));
            bloqueados.Clear();
            // Only the window's direct children are disabled here.
            foreach (Control c in janela.Controls)
                if (c != this && c.Enabled && c.Visible) { bloqueados.Add(c); c.Enabled = false; }
            SetBounds(0, 0, janela.ClientSize.Width, janela.ClientSize.Height);
            // Starting at t=0 makes the first frame show a transparent overlay and the card 14u
            // below center.
            t = 0; Organizar();
            Visible = true;
            BringToFront();
            this.primario.Focus();
            anima.Start();
        }

        public void Fechar(bool primarioEscolhido) {
            if (!Visible) return;
            // Becoming invisible first means that a callback which calls Fechar again hits the
            // guard above and does nothing.
            Visible = false; anima.Stop();
            foreach (Control c in bloqueados) c.Enabled = true;
            bloqueados.Clear();
            if (foto != null) { foto.Dispose(); foto = null; }
            // The handler is cleared before it runs, so it fires once, even if it opens a new
            // dialog with its own callback.
            var h = aoFechar; aoFechar = null;
            if (h != null) h(primarioEscolhido);
        }

        // Enter escolhe o que está focado, Esc cancela, Tab e as setas andam
        // entre os dois.
        public void Tecla(Keys k) {
            // Enter counts as the primary choice unless the visible secondary button has focus.
            // With a single button it is always true.
            if (k == Keys.Enter) { Fechar(!secundario.Focused || !secundario.Visible); return; }
            if (k == Keys.Escape) { Fechar(false); return; }
            if (k == Keys.Tab || k == Keys.Left || k == Keys.Right)
                if (secundario.Visible) (primario.Focused ? secundario : primario).Focus();
        }

        /// <summary>
        /// One unit is a thousandth of the width. A 1000-pixel-wide window gives u=1 and a
        /// 480-pixel card.
        /// </summary>
        private float U { get { return Width / 1000f; } }
        private Font FonteTexto(float u) { return Tipo.F("Segoe UI", 14 * u); }

        private void Organizar() {
            // The width is 0 before the control has been sized, and layout is skipped until it has
            // a size.
            float u = U; if (u <= 0) return;
            float w = 480 * u, m = 32 * u;
            Size s;
            using (Font f = FonteTexto(u))
                s = TextRenderer.MeasureText(texto, f, new Size((int)(w - 2 * m), int.MaxValue), TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
            // The height is margin, 40 icon, 12 gap, 28 title, 10 gap, the measured text, 24 gap,
            // 48 buttons and margin. With u=1 and 60 px of text that is 286.
            float h = m + 40 * u + 12 * u + 28 * u + 10 * u + s.Height + 24 * u + 48 * u + m;
            float subida = (1f - t) * 14 * u; // a casca entra subindo
            cartao = new RectangleF((Width - w) / 2, (Height - h) / 2 + subida, w, h);
            Font bt = Tipo.F("Segoe UI Semibold", 14 * u);
            Tipo.Trocar(bt, Font, primario, secundario);
            int bh = (int)(48 * u), by = (int)(cartao.Bottom - m - 48 * u);
            if (secundario.Visible) {
                // Two buttons share the inner width minus a 12u gap. With u=1 each is
                // (480-64-12)/2 = 202 wide.
                int bw = (int)((w - 2 * m - 12 * u) / 2);
                secundario.SetBounds((int)(cartao.X + m), by, bw, bh);
                primario.SetBounds((int)(cartao.Right - m - bw), by, bw, bh);
            } else
                primario.SetBounds((int)(cartao.X + (w - 220 * u) / 2), by, (int)(220 * u), bh);
        }

        protected override void OnLayout(LayoutEventArgs e) { base.OnLayout(e); Organizar(); }
        /// <summary>
        /// Clicking the backdrop moves focus to the dialog itself. Enter then picks the primary
        /// button, since the secondary is no longer focused.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { Focus(); base.OnMouseDown(e); }

        // Todo o fundo é pintado no OnPaint.
        protected override void OnPaintBackground(PaintEventArgs e) { }

        // Fundo dos botões filhos: a cor do cartão.
        public void PintarFundo(Graphics g, Rectangle r) {
            using (var b = new SolidBrush(Cores.Painel)) g.FillRectangle(b, r);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            float u = U;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (foto != null) g.DrawImage(foto, 0, 0);
            // The overlay alpha is 200·min(1, 1.5t), so it reaches full darkness at t≈0.67, before
            // the card finishes rising.
            using (var b = new SolidBrush(Color.FromArgb((int)(200 * Math.Min(1f, t * 1.5f)), 3, 5, 12)))
                g.FillRectangle(b, ClientRectangle);
            using (var p = Cores.Arredondado(cartao, 16 * u)) {
                using (var b = new SolidBrush(Cores.Painel)) g.FillPath(b, p);
                using (var pen = new Pen(Cores.Moldura, Math.Max(1f, u))) g.DrawPath(pen, p);
            }
            float m = 32 * u;
            var cx = new RectangleF(cartao.X + cartao.Width / 2 - 20 * u, cartao.Y + m, 40 * u, 40 * u);
            // Any type other than Erro or Pergunta falls back to the Aviso color.
            Color cor = tipo == TipoDialogo.Erro ? Cores.Erro : (tipo == TipoDialogo.Pergunta ? Cores.AzulClaro : Cores.Aviso);
            using (var b = new SolidBrush(Color.FromArgb(40, cor))) g.FillEllipse(b, cx);
            using (var pen = new Pen(cor, 2.5f * u) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                g.DrawEllipse(pen, RectangleF.Inflate(cx, -1.5f * u, -1.5f * u));
                float x = cx.X + cx.Width / 2, y = cx.Y + cx.Height / 2;
                // Erro draws a cross, Aviso an exclamation mark, and other types a question mark.
                // Each dot is a 0.2u line that the round caps make visible.
                if (tipo == TipoDialogo.Erro) { g.DrawLine(pen, x - 7 * u, y - 7 * u, x + 7 * u, y + 7 * u); g.DrawLine(pen, x + 7 * u, y - 7 * u, x - 7 * u, y + 7 * u); }
                else if (tipo == TipoDialogo.Aviso) { g.DrawLine(pen, x, y - 9 * u, x, y + 3 * u); g.DrawLine(pen, x, y + 9 * u, x, y + 9.2f * u); }
                else { g.DrawArc(pen, x - 6 * u, y - 11 * u, 12 * u, 11 * u, 180, 250); g.DrawLine(pen, x + 1 * u, y + 0.5f * u, x, y + 3 * u); g.DrawLine(pen, x, y + 9 * u, x, y + 9.2f * u); }
            }
            float ty = cx.Bottom + 12 * u;
            using (Font f = Tipo.F("Segoe UI Black", 18 * u))
                TextRenderer.DrawText(g, titulo, f, new Rectangle((int)(cartao.X + m), (int)ty, (int)(cartao.Width - 2 * m), (int)(28 * u)), Cores.Amarelo, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            ty += 28 * u + 10 * u;
            using (Font f = FonteTexto(u))
                TextRenderer.DrawText(g, texto, f, new Rectangle((int)(cartao.X + m), (int)ty, (int)(cartao.Width - 2 * m), (int)(primario.Top - 24 * u - ty)), Cores.Texto, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool d) {
            if (d) { anima.Dispose(); if (foto != null) foto.Dispose(); }
            base.Dispose(d);
        }
    }
}
