/*
 * Tests for language switching through the static Idioma and for the lyrics panel's tabs per
 * language. Each test sets "pt" first and restores it afterwards, because the current language is
 * shared static state and is stored in the registry.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using WellaBex.Launcher;
using Xunit;

namespace WellaBex.Launcher.Tests {
    public class TextosTests {
        [Fact]
        public void DefinirTrocaOIdiomaAvisaEGuardaAEscolha() {
            // Setting "pt" first means the switch to "es" is a real change and raises Mudou
            // exactly once.
            Idioma.Definir("pt");
            int avisos = 0;
            EventHandler h = (s, e) => avisos++;
            Idioma.Mudou += h;
            try {
                Idioma.Definir("es");
                Assert.Equal(1, avisos);
                Assert.Equal("es", Idioma.Atual);
                Assert.Equal("Reintentar", Idioma.T("launcher.tentar"));
                Assert.Equal("Español", Idioma.Nome("es"));
                using (var k = Registry.CurrentUser.OpenSubKey(Instalacao.ChaveLauncher))
                    Assert.Equal("es", k.GetValue("Idioma"));
                // The "versao" placeholder in the template is replaced with "0.070".
                Assert.Equal("Descargando la versión 0.070", Idioma.T("launcher.at.baixando_versao", "versao", "0.070"));
                // Setting the language that is already active must not raise Mudou again.
                Idioma.Definir("es");
                Assert.Equal(1, avisos);
            } finally { Idioma.Mudou -= h; Idioma.Definir("pt"); }
        }

        /// <summary>
        /// Reads the panel's private `atual` collection and takes each element's public `Texto`
        /// field, giving the lyric lines shown.
        /// </summary>
        private static string[] Linhas(PainelLetra painel) {
            var atual = (IEnumerable)typeof(PainelLetra).GetField("atual", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(painel);
            return atual.Cast<object>().Select(l => (string)l.GetType().GetField("Texto").GetValue(l)).ToArray();
        }

        [Fact]
        public void PainelLetraTemAsDuasAbasEmPortuguesESoOInglesEmIngles() {
            Idioma.Definir("pt");
            using (var janela = new Form { ClientSize = new System.Drawing.Size(1000, 624) }) {
                var painel = new PainelLetra();
                janela.Controls.Add(painel);
                janela.Show();
                painel.Abrir(janela, true);
                // Only visible tab buttons count, because the panel hides tabs that do not apply
                // to the current language.
                var abas = painel.Controls.OfType<BotaoAzul>().Where(b => b.Visible).Select(b => b.Text).ToArray();
                Assert.Contains("English", abas);
                Assert.Contains("Português", abas);
                Assert.Contains("Open the forbidden file", Linhas(painel));
                // The arrow keys must reach the window's key handler, which scrolls the lyrics.
                var entrada = typeof(PainelLetra).GetMethod("IsInputKey", BindingFlags.NonPublic | BindingFlags.Instance);
                // IsInputKey must accept Down. Otherwise the arrow key would be treated as
                // navigation instead of reaching the key handler.
                Assert.True((bool)entrada.Invoke(painel, new object[] { Keys.Down }));
                painel.Controls.OfType<BotaoAzul>().First(b => b.Text == "Português").PerformClick();
                Assert.Contains("Abra o arquivo proibido", Linhas(painel));

                try {
                    Idioma.Definir("en");
                    // AplicarTextos must be called after the switch for the panel to rebuild its
                    // tabs.
                    painel.AplicarTextos();
                    abas = painel.Controls.OfType<BotaoAzul>().Where(b => b.Visible).Select(b => b.Text).ToArray();
                    // In English the Português tab is hidden, leaving English and Close in that
                    // order.
                    Assert.Equal(new[] { "English", "Close" }, abas);
                    Assert.Contains("Open the forbidden file", Linhas(painel));
                } finally { Idioma.Definir("pt"); }
                painel.Fechar();
                Assert.False(painel.Visible);
            }
        }
    }
}
