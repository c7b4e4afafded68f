/*
 * Tests for installing and removing the launcher, run under Mono on Linux. The install test drives
 * Instalacao.Instalar against a temporary folder. The uninstall test starts the built launcher as
 * a separate process with registry keys prepared under HKCU, then checks that the folder and keys
 * are gone. Two tests need Linux tools: the uninstall test runs `mono`, and the Remover test uses
 * `chattr`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using WellaBex.Launcher;
using Xunit;

namespace WellaBex.Launcher.Tests {
    public class InstalacaoTests {
        [Fact]
        public void InstalarCopiaOExePoeOAntigoDeLadoECriaJogo() {
            // The old executable written here lets the test check that Instalar keeps it as
            // ".velho" instead of overwriting it.
            string pasta = Apoio.PastaTemp(), alvo = Path.Combine(pasta, Instalacao.NomeExe);
            File.WriteAllText(alvo, "exe antigo");
            var passos = new List<string>();
            try {
                // Mono has no COM, so installing stops at the shortcut step, as it is left written.
                Assert.ThrowsAny<Exception>(() => Instalacao.Instalar(pasta, true, passos.Add));
                // The installed file must match the running test host's executable byte for byte.
                Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(alvo));
                Assert.Equal("exe antigo", File.ReadAllText(alvo + ".velho"));
                Assert.True(Directory.Exists(Path.Combine(pasta, "jogo")));
                Assert.Equal(new[] { Idioma.T("instalador.passo.copiando"), Idioma.T("instalador.passo.atalhos") }, passos);
            } finally { Directory.Delete(pasta, true); }
        }

        /// <summary>
        /// Returns whether the HKCU subkey exists. The `using` only disposes the key when
        /// OpenSubKey found one.
        /// </summary>
        private static bool Existe(string chave) {
            using (var k = Registry.CurrentUser.OpenSubKey(chave)) return k != null;
        }

        [Fact]
        public void DesinstalarFinalRemovePastaERegistroEFechaSozinho() {
            string pasta = Apoio.PastaTemp(), capturas = Apoio.PastaTemp();
            Directory.CreateDirectory(Path.Combine(pasta, "jogo"));
            File.WriteAllText(Path.Combine(pasta, "jogo", "dados.spk"), "dados");
            // Both keys are created first, so the asserts at the end show that the uninstaller
            // deleted them.
            using (var k = Registry.CurrentUser.CreateSubKey(Instalacao.ChaveDesinstalar)) k.SetValue("InstallLocation", pasta);
            using (var k = Registry.CurrentUser.CreateSubKey(Instalacao.ChaveLauncher)) k.SetValue("Mudo", "0");
            string exe = Path.Combine(Path.GetDirectoryName(typeof(InstalacaoTests).Assembly.Location), Instalacao.NomeExe);
            // The launcher exe sits next to the test assembly. It is started through `mono` with
            // the `--desinstalar-final` mode and the folder to remove.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --desinstalar-final \"" + pasta + "\" 0") { UseShellExecute = false };
            psi.EnvironmentVariables["SP_LAUNCHER_TESTE"] = "1";
            // SP_LAUNCHER_AUTO points at `capturas`. The assert below expects a screenshot of step
            // 2 there, named after the current language.
            psi.EnvironmentVariables["SP_LAUNCHER_AUTO"] = capturas;
            using (var p = Process.Start(psi)) {
                // A 60-second cap keeps a hung uninstaller from blocking the test run.
                Assert.True(p.WaitForExit(60000), "the uninstaller did not close by itself");
            }
            Assert.False(Directory.Exists(pasta));
            Assert.True(File.Exists(Path.Combine(capturas, "desinstalar-final-passo2-" + Idioma.Atual + ".png")));
            Assert.False(Existe(Instalacao.ChaveDesinstalar));
            Assert.False(Existe(Instalacao.ChaveLauncher));
            Directory.Delete(capturas, true);
        }

        // Windows scales the form by 1.5 at 144 dpi; the final card keeps the button at that scale.
        [Fact]
        public void CartaoFinalDoDesinstalarGuardaAEscalaDaTela() {
            // The folder is passed to the uninstall screen and is expected not to exist
            // afterwards, so the screen itself removes it.
            string pasta = Apoio.PastaTemp();
            using (var tela = new TelaInstalacao(ModoTela.Desinstalar, pasta)) {
                // The expected bounds are the unscaled ones times 1.5: 568×1.5=852, 408×1.5=612,
                // 168×1.5=252, 48×1.5=72.
                tela.Scale(new System.Drawing.SizeF(1.5f, 1.5f));
                tela.Show();
                // The test waits until the screen reaches step 2, the final card, before reading
                // the button bounds.
                Assert.True(Apoio.Esperar(() => Apoio.Campo<int>(tela, "passo") == 2));
                Assert.Equal(new System.Drawing.Rectangle(852, 612, 252, 72), Apoio.Campo<BotaoAzul>(tela, "primario").Bounds);
            }
            Apoio.SoltarIdioma();
            Assert.False(Directory.Exists(pasta));
        }

        [Fact]
        public void RemoverDevolveOQueNaoConseguiuApagar() {
            string pasta = Apoio.PastaTemp(), preso = Path.Combine(pasta, "preso");
            File.WriteAllText(preso, "");
            // `chattr +i` makes the file immutable, so it cannot be deleted. Remover therefore
            // cannot remove the folder and returns it.
            Process.Start("chattr", "+i \"" + preso + "\"").WaitForExit();
            try {
                Assert.Equal(pasta, Instalacao.Remover(pasta, s => { }));
                Assert.True(File.Exists(preso));
            } finally {
                // The immutable flag must be cleared first, or Directory.Delete fails and the
                // temporary folder is left behind.
                Process.Start("chattr", "-i \"" + preso + "\"").WaitForExit();
                Directory.Delete(pasta, true);
            }
        }
    }
}
