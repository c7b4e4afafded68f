// Stand-in for the game (jogo/WellaBex.exe), which can't be had here: a window that shows the
// arguments the launcher gave it (--idioma=xx) and stays until it is closed.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WellaBex.Jogo {
    internal static class Programa {
        [STAThread]
        private static void Main(string[] args) {
            Application.EnableVisualStyles();
            var janela = new Form { Text = "WellaBex", ClientSize = new Size(480, 200), StartPosition = FormStartPosition.CenterScreen };
            janela.Controls.Add(new Label {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 14),
                Text = "WellaBex\n" + (args.Length > 0 ? string.Join(" ", args) : "(sem argumentos)")
            });
            Application.Run(janela);
        }
    }
}
