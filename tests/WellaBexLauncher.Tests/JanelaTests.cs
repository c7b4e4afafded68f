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
        private static void ComJanelaPronta(Action<Janela, ServidorTeste> teste, bool comJogo = false) {
            using (var srv = new ServidorTeste()) {
                string dir = Path.GetDirectoryName(typeof(JanelaTests).Assembly.Location);
                if (comJogo) File.Copy(Path.Combine(dir, "WellaBex.exe"), Path.Combine(srv.Pasta, "arquivos", "1.0", "WellaBex.exe"));
                else srv.Publicar("WellaBex.exe", 3000);
                srv.Publicar("dados.spk", 5000);
                var janela = new Janela();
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

        private static void Tecla(Control c, Keys k) {
            c.GetType().GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { new KeyEventArgs(k) });
        }

        private static string LinhaDeComando(int pid) {
            try { return File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' '); } catch (IOException) { return ""; }
        }

        [Fact]
        public void JogarAbreOJogoComOIdiomaAtual() {
            ComJanelaPronta((janela, srv) => {
                string exe = Path.Combine(Apoio.Campo<Atualizador>(janela, "at").PastaJogo, "WellaBex.exe");
                Apoio.Campo<BotaoAzul>(janela, "jogar").PerformClick();
                Process jogo = null;
                Assert.True(Apoio.Esperar(() => (jogo = Process.GetProcesses().FirstOrDefault(p => LinhaDeComando(p.Id).Contains(exe + " --idioma=" + Idioma.Atual))) != null, 15000));
                Assert.False(janela.Visible);
                jogo.Kill();
                jogo.WaitForExit(5000);
            }, comJogo: true);
        }
    }
}
