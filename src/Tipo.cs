/*
 * Loads the game's embedded TTF resources into a private font collection once, on the first F
 * call, and maps each weight key (regular, semibold, extrabold) to its family. F picks the key
 * from the suffix of a Segoe UI name. It returns a font from the embedded family, or the named
 * Segoe font when that family is missing, fails or SP_LAUNCHER_SEGOE=1. The Bold overload turns
 * bold into a heavier Segoe name instead of a bold style. Trocar puts a font on controls and
 * disposes whichever font is left unused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace WellaBex.Launcher {
    // Fontes embutidas do jogo; sem elas (ou com SP_LAUNCHER_SEGOE=1) usa o Segoe UI.
    internal static class Tipo {
        private static bool carregado;

        [DllImport("gdi32.dll")] private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont,
            uint cbFont, IntPtr pdv, ref uint pcFonts);

        private static void Carregar() {
            if (carregado) return;
            // The flag is set before loading, so a resource that fails is not tried again on later
            // calls.
            carregado = true;
            // chave do recurso -> sufixo do nome da familia
            var estilos = new Dictionary<string, string> {
                {"regular", "Texto"}, {"semibold", "Destaque"}, {"extrabold", "Titulo"}
            };
            foreach (string chave in estilos.Keys) {
                try {
                    byte[] bytes;
                    using (var stream = Assembly.GetExecutingAssembly()
                               .GetManifestResourceStream("letra-" + chave + ".ttf")) {
                        if (stream == null) continue;
                        using (var ms = new MemoryStream()) {
                            stream.CopyTo(ms);
                            bytes = ms.ToArray();
                        }
                    }
                    // The font bytes are copied to unmanaged memory because both AddMemoryFont and
                    // AddFontMemResourceEx take a pointer.
                    IntPtr buffer = Marshal.AllocCoTaskMem(bytes.Length);
                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                    int antes = colecao.Families.Length;
                    colecao.AddMemoryFont(buffer, bytes.Length);
                    uint nf = 0;
                    AddFontMemResourceEx(buffer, (uint)bytes.Length, IntPtr.Zero, ref nf);
                    foreach (FontFamily fam in colecao.Families) {
                        if (fam.Name == "Shadows Letra " + estilos[chave]) familias[chave] = fam;
                    }
                    // If no family has the expected name but the collection grew (say from 1 to 2
                    // families), the last family is taken for this key.
                    if (!familias.ContainsKey(chave) && colecao.Families.Length > antes) {
                        familias[chave] = colecao.Families[colecao.Families.Length - 1];
                    }
                } catch (Exception) {
                    // sem a família do arquivo, cai no Segoe UI normal
                }
            }
        }

        public static Font F(string segoe, float tamanho, FontStyle estilo) {
            if ((estilo & FontStyle.Bold) != 0) {
                // F("Segoe UI", 9, Bold) becomes "Segoe UI Semibold" (semibold key), and F("Segoe
                // UI Semibold", 9, Bold) becomes "Segoe UI Black" (extrabold key). The Bold flag
                // itself is then cleared.
                segoe = segoe.EndsWith("Semibold") || segoe.EndsWith("Black")
                    ? "Segoe UI Black" : "Segoe UI Semibold";
            }
            return F(segoe, tamanho, GraphicsUnit.Point, estilo & ~FontStyle.Bold);
        }

        // Black -> extrabold, Semibold -> semibold, o resto -> regular
        public static Font F(string segoe, float tamanho, GraphicsUnit unidade = GraphicsUnit.Point,
                FontStyle estilo = FontStyle.Regular) {
            Carregar();
            var chave = segoe.EndsWith("Black") ? "extrabold"
                      : segoe.EndsWith("Semibold") ? "semibold" : "regular";
            FontFamily fam;
            if (Environment.GetEnvironmentVariable("SP_LAUNCHER_SEGOE") != "1"
                && familias.TryGetValue(chave, out fam)) {
                // If building from the embedded family throws, it falls through to the system font
                // with the Segoe name.
                try { return new Font(fam, tamanho, estilo, unidade); } catch (Exception) {}
            }
            return new Font(segoe, tamanho, estilo, unidade);
        }

        /// <summary>
        /// Gives the controls the new font. A font equal to the first control's is disposed
        /// instead; a replaced one is disposed unless it is the inherited one.
        /// </summary>
        public static void Trocar(Font nova, Font herdada, params Control[] controles) {
            // At least one control is required, and the first one's font is the one compared and
            // replaced.
            Font velha = controles[0].Font;
            if (nova.Equals(velha)) { nova.Dispose(); return; }
            foreach (Control c in controles) c.Font = nova;
            // Font does not overload !=, so this is a reference check: the inherited font object
            // is never disposed here.
            if (velha != herdada) velha.Dispose();
        }

        private static readonly PrivateFontCollection colecao = new PrivateFontCollection();
        private static readonly Dictionary<string, FontFamily> familias = new Dictionary<string, FontFamily>();
    }
}
