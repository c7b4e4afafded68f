/*
 * Checks that Vitrine.Gerar draws a PNG grid whose size follows the buttons and states, and that
 * disabled cells differ from normal ones.
 */
using System;
using System.Drawing;
using System.IO;
using WellaBex.Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WellaBex.Launcher.Tests {
    public class VitrineTests {
        [Fact]
        public void GerarDesenhaCadaBotaoEmCadaEstado() {
            string png = Path.Combine(Path.GetTempPath(), "vitrine-" + Guid.NewGuid().ToString("N") + ".png");
            try {
                Vitrine.Gerar(png, 1f);
                using (var img = new Bitmap(png)) {
                    // A 150 px label column plus 6 columns of 272 px gives 1782 px; a 40 px header
                    // plus 7 rows of 96 px gives 712 px.
                    Assert.Equal(150 + 6 * 272, img.Width);
                    Assert.Equal(40 + 96 * 7, img.Height);
                    // "Abrir Jogo" is the first row; "normal" is column 0 and "desligado" column 4.
                    int diferentes = 0;
                    // Every second pixel of the first row's cells is compared, 48×136=6528
                    // samples, and more than 1000 must differ.
                    for (int y = 40; y < 40 + 96; y += 2)
                        for (int x = 0; x < 272; x += 2)
                            if (img.GetPixel(150 + x, y) != img.GetPixel(150 + 4 * 272 + x, y)) diferentes++;
                    Assert.True(diferentes > 1000, "normal and disabled cells look the same: " + diferentes);
                }
            } finally { File.Delete(png); }
        }
    }
}
