/*
 * Tests that drive the real Janela through its buttons, key handler and private fields. Each test
 * runs inside ComJanelaPronta. That helper publishes files on a ServidorTeste, shows the window
 * and waits for the Pronto stage before running the test body. Afterwards it disposes the window,
 * releases the language and deletes the game folder the updater created. Game-launch detection
 * reads `/proc`, so that test needs Linux.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WellaBex.Launcher;
using Xunit;

namespace WellaBex.Launcher.Tests {
    // The launcher window as Programa starts it, checking against the server stand-in until ready.
    public class JanelaTests {
        /// <summary>
        /// With `comJogo`, the real WellaBex.exe is copied into the server's "arquivos/1.0" folder,
        /// so Jogar can start a working game. Otherwise only a published entry is used.
        /// </summary>
        private static void ComJanelaPronta(Action<Janela, ServidorTeste> teste, bool comJogo = false) {
            using (var srv = new ServidorTeste()) {
                string dir = Path.GetDirectoryName(typeof(JanelaTests).Assembly.Location);
                if (comJogo) File.Copy(Path.Combine(dir, "WellaBex.exe"), Path.Combine(srv.Pasta, "arquivos", "1.0", "WellaBex.exe"));
                else srv.Publicar("WellaBex.exe", 3000);
                srv.Publicar("dados.spk", 5000);
                var janela = new Janela();
                // PastaJogo is read before Show, so the `finally` block can delete the game folder
                // even if the window never gets ready.
                string jogo = Apoio.Campo<Atualizador>(janela, "at").PastaJogo;
                try {
                    janela.Show();
                    Assert.True(Apoio.Esperar(() => Ultimo(janela) != null && Ultimo(janela).Etapa == Etapa.Pronto), "the window never got ready");
                    teste(janela, srv);
                } finally {
                    janela.Dispose();
                    Apoio.SoltarIdioma();
                    if (Directory.Exists(jogo)) Directory.Delete(jogo, true);
                }
            }
        }

        private static Progresso Ultimo(Janela j) { return Apoio.Campo<Progresso>(j, "ultimo"); }

        /// <summary>
        /// Calls the protected OnKeyDown directly. The event args are returned so callers can check
        /// Handled.
        /// </summary>
        private static KeyEventArgs Tecla(Control c, Keys k) {
            var e = new KeyEventArgs(k);
            c.GetType().GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });
            return e;
        }

        private static string LinhaDeComando(int pid) {
            // /proc/<pid>/cmdline separates arguments with NUL. Replacing them with spaces lets a
            // caller match "exe --idioma=xx" as one string. A process that has already exited
            // gives "".
            try { return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' '); } catch (IOException) { return ""; }
        }

        [Fact]
        public void JogarAbreOJogoComOIdiomaAtual() {
            ComJanelaPronta((janela, srv) => {
                string exe = Path.Combine(Apoio.Campo<Atualizador>(janela, "at").PastaJogo, "WellaBex.exe");
                Apoio.Campo<BotaoAzul>(janela, "jogar").PerformClick();
                Process jogo = null;
                // The game is found by its command line, which must pass the current language as
                // `--idioma=`.
                Assert.True(Apoio.Esperar(() => (jogo = Process.GetProcesses().FirstOrDefault(p => LinhaDeComando(p.Id).Contains(exe + " --idioma=" + Idioma.Atual))) != null, 15000));
                Assert.False(janela.Visible);
                // A game that closes before its window shows brings the launcher back.
                jogo.Kill();
                // Once the game is killed, the launcher must show itself again within 10 s and
                // report "launcher.fechou".
                Assert.True(Apoio.Esperar(() => janela.Visible, 10000));
                Assert.Equal("launcher.fechou", Ultimo(janela).ChaveTexto);
            }, comJogo: true);
        }

        [Fact]
        public void CarrosselDaVoltaNasPontasESegueAsSetas() {
            ComJanelaPronta((janela, srv) => {
                var carrossel = Apoio.Campo<Carrossel>(janela, "carrossel");
                Func<int> atual = () => Apoio.Campo<int>(carrossel, "atual");
                // Starting from 0, one step back wraps to 3. One step forward from 3 wraps to 0,
                // which shows 3 is the last index.
                carrossel.Ir(-1);
                Assert.Equal(3, atual());
                carrossel.Ir(1);
                Assert.Equal(0, atual());
                // Arrow keys sent to the window, not the carousel, must move it.
                Tecla(janela, Keys.Right);
                Assert.Equal(1, atual());
                Tecla(janela, Keys.Left);
                Assert.Equal(0, atual());
            });
        }

        [Fact]
        public void BotaoDeSomAlternaEGuardaOMudo() {
            ComJanelaPronta((janela, srv) => {
                var som = Apoio.Campo<BotaoAzul>(janela, "som");
                var musica = Apoio.Campo<Musica>(janela, "musica");
                bool antes = musica.Mudo;
                try {
                    som.PerformClick();
                    Assert.Equal(!antes, musica.Mudo);
                    Assert.Equal(musica.Mudo ? Icone.Mudo : Icone.Som, som.Icone);
                    // A fresh Musica reads the same mute state, which shows the click saved it
                    // rather than only changing this instance.
                    using (var nova = new Musica()) Assert.Equal(!antes, nova.Mudo);
                } finally { if (musica.Mudo != antes) som.PerformClick(); }
            });
        }

        [Fact]
        public void FecharBaixandoPerguntaAntesEEscMinimiza() {
            ComJanelaPronta((janela, srv) => {
                // Esc minimises (Mono under Xvfb has no window manager to show it): it is taken, and
                // the window stays.
                Assert.True(Tecla(janela, Keys.Escape).Handled);
                Assert.False(janela.IsDisposed);

                // The private Mostrar is called with a Baixando progress, so the window acts as if
                // a download is running.
                typeof(Janela).GetMethod("Mostrar", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(janela, new object[] { new Progresso { Etapa = Etapa.Baixando, Fracao = 0.4 } });
                var dialogo = Apoio.Campo<Dialogo>(janela, "dialogo");
                // While downloading, Close opens the confirmation dialog instead of closing. Esc
                // on the dialog cancels and keeps the window.
                janela.Close();
                Assert.False(janela.IsDisposed);
                Assert.True(dialogo.Aberto);
                dialogo.Tecla(Keys.Escape);
                Assert.False(janela.IsDisposed);
                janela.Close();
                // Enter confirms the close. The window must be disposed or hidden within 5 s.
                dialogo.Tecla(Keys.Enter);
                Assert.True(Apoio.Esperar(() => janela.IsDisposed || !janela.Visible, 5000));
            });
        }
    }
}
