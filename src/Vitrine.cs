/*
 * Renders a reference sheet of button looks into a PNG, with button kinds as rows and states as
 * columns. Gerar sets the global button scale, builds each button through Novo, hosts it in a
 * Fundo panel, forces one state at a time and copies the button's own painting into its grid cell.
 * Each button, and a font of its own, is disposed after its row, and the image is saved once all
 * rows are drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace WellaBex.Launcher
{
    /// Inventário visual: monta numa imagem todas as feições que um botão pode tomar
    /// (estado × tamanho) e renderiza cada uma pela rotina paint real dos controles,
    /// salvando o resultado em PNG no arquivo indicado.
    internal static class Vitrine
    {
        public static void Gerar(string arquivo, float esc)
        {
            // Scale shared by all BotaoAzul instances, set before any button is built.
            BotaoAzul.Escala = esc;
            string[] estados = { "normal", "mouse em cima", "pressionado", "foco (Tab)", "desligado", "ocupado" };
            var linhas = new[] {
                new { Nome = "Abrir Jogo", B = Novo(b => { b.Text = "Abrir Jogo"; b.Icone = Icone.Jogar; b.Principal = true; b.Raio = 12f; b.Font = Tipo.F("Segoe UI Black", 16f * esc, GraphicsUnit.Point, FontStyle.Regular); }, 248, 72, esc) },
                new { Nome = "Tentar de novo", B = Novo(b => { b.Text = "Tentar de novo"; b.Icone = Icone.Recarregar; b.Discreto = true; b.Font = Tipo.F("Segoe UI Semibold", 10f * esc, GraphicsUnit.Point, FontStyle.Regular); }, 248, 48, esc) },
                new { Nome = "Seta (carrossel)", B = Novo(b => { b.Icone = Icone.SetaDireita; b.Redondo = true; }, 40, 40, esc) },
                new { Nome = "Som", B = Novo(b => { b.Icone = Icone.Som; b.Redondo = true; }, 40, 40, esc) },
                new { Nome = "Mudo", B = Novo(b => { b.Icone = Icone.Mudo; b.Redondo = true; }, 40, 40, esc) },
                new { Nome = "Minimizar", B = Novo(b => { b.Icone = Icone.Minimizar; b.Redondo = true; }, 40, 40, esc) },
                new { Nome = "Fechar", B = Novo(b => { b.Icone = Icone.Fechar; b.Redondo = true; }, 40, 40, esc) },
            };
            // At esc 1 each cell is 272×96 with a 150 px label column and a 40 px header row, so
            // six states and seven buttons give a 1782×712 sheet.
            int celW = (int)(272f * esc), celH = (int)(96f * esc);
            int margemE = (int)(150f * esc), margemT = (int)(40f * esc);
            using (var img = new Bitmap(margemE + celW * estados.Length, margemT + celH * linhas.Length))
            using (var g = Graphics.FromImage(img))
            using (var titulo = Tipo.F("Segoe UI Semibold", 13f * esc, GraphicsUnit.Pixel, FontStyle.Regular))
            using (var fundo = new Fundo())
            {
                g.Clear(Cores.Fundo);
                for (int e = 0; e < estados.Length; e++)
                    TextRenderer.DrawText(g, estados[e], titulo,
                        new Point(margemE + e * celW + 8, (int)(10f * esc)), Cores.Amarelo);
                for (int l = 0; l < linhas.Length; l++)
                {
                    var b = linhas[l].B;
                    // The panel host gives the button a parent to paint against, sized to one
                    // cell.
                    fundo.Controls.Add(b);
                    fundo.Size = new Size(celW, celH);
                    fundo.CreateControl();
                    b.CreateControl();
                    TextRenderer.DrawText(g, linhas[l].Nome, titulo,
                        new Point(8, margemT + l * celH + celH / 2 - (int)(10f * esc)), Cores.Texto);
                    for (int e = 0; e < estados.Length; e++)
                    {
                        // Column 5 is the busy state, drawn only for the main button.
                        if (e == 5 && linhas[l].Nome != "Abrir Jogo") continue; // só o principal fica ocupado
                        // Column 4 is disabled; the other columns re-enable the button and clear a
                        // busy flag left by an earlier column.
                        b.Enabled = e != 4;
                        b.Ocupado = false;
                        if (e == 5)
                        {
                            b.Text = "Verificando...";
                            b.Ocupado = true;
                        }
                        // Columns 1, 2 and 3 force the hover, pressed and focus looks; the other
                        // columns force none.
                        b.Forcar(e == 1, e == 2, e == 3);
                        using (var caixa = new Bitmap(b.Width, b.Height))
                        {
                            b.DrawToBitmap(caixa, new Rectangle(0, 0, b.Width, b.Height));
                            // The button is centred vertically in its cell, 8 px from the cell's
                            // left edge.
                            g.DrawImage(caixa, margemE + e * celW + 8, margemT + l * celH + (celH - b.Height) / 2);
                        }
                        // Restores the label changed for the busy column.
                        if (e == 5) b.Text = "Abrir Jogo";
                    }
                    // A font of the button's own is disposed with it; the inherited one stays.
                    Font propria = b.Font != fundo.Font ? b.Font : null;
                    fundo.Controls.Remove(b); b.Dispose();
                    if (propria != null) propria.Dispose();
                }
                img.Save(arquivo, ImageFormat.Png);
            }
        }

        /// Cria o botão, aplica a configuração e o dimensiona pela escala vigente.
        private static BotaoAzul Novo(Action<BotaoAzul> cfg, int w, int h, float esc)
        {
            // Configuration runs first and the scaled size is applied after it; 248×72 at esc 1.5
            // becomes 372×108.
            var b = new BotaoAzul();
            cfg(b);
            b.Size = new Size((int)(w * esc), (int)(h * esc));
            return b;
        }

        /// <summary>
        /// Host panel that paints the sheet's background colour, so buttons drawn onto it match the
        /// rest of the image.
        /// </summary>
        private sealed class Fundo : Panel, IFundo
        {
            public Fundo() { DoubleBuffered = true; BackColor = Cores.Fundo; }
            public void PintarFundo(Graphics g, Rectangle area)
            {
                using (var c = new SolidBrush(Cores.Fundo)) g.FillRectangle(c, area);
            }
        }
    }
}
