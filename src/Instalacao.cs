using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WellaBex.Launcher {
    // A mesma exe instala, desinstala e abre o launcher.
    //
    // Com SP_LAUNCHER_TESTE=1 o registro, o atalho e a pasta padrão ganham o
    // sufixo de teste, para as duas instalações poderem existir juntas.
    internal static class Instalacao {
        /// <summary>
        /// Read once per run; changing the variable needs a restart.
        /// </summary>
        private static readonly string Sufixo = Environment.GetEnvironmentVariable("SP_LAUNCHER_TESTE") == "1" ? "Teste" : "";

        public static readonly string RaizRegistro = @"Software\WellaBex" + Sufixo;
        public static readonly string ChaveLauncher = RaizRegistro + @"\Launcher";
        public static readonly string ChaveDesinstalar = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\WellaBex" + Sufixo;
        public const string NomeExe = "WellaBexLauncher.exe";
        public static readonly string NomeAtalho = "Shadows Pokémon" + (Sufixo != "" ? " (teste)" : "") + ".lnk";
        // Chave de desinstalação do instalador antigo (Inno Setup).
        private const string ChaveInnoAntiga = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{6D3B1C52-5A1E-4C0B-9F7E-53484144574B}_is1";

        // A pasta registrada, ou a padrão em LocalApplicationData\Programs.
        public static string PastaPadrao {
            get {
                string r = PastaRegistrada();
                return string.IsNullOrEmpty(r) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WellaBex" + (Sufixo != "" ? " Teste" : "")) : r;
            }
        }
        private static string Ler(string chave, string valor) {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(chave))
                    return k == null ? null : k.GetValue(valor) as string;
            } catch (Exception) { return null; }
        }

        // Caminhos são comparados com e sem barra no fim e sem caixa.
        public static string PastaRegistrada() { return Ler(ChaveDesinstalar, "InstallLocation"); }
        private static bool Mesma(string a, string b) {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // "C:\Jogos\SP\" and "c:\jogos\sp" compare as the same folder.
            string x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                   y = Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        // SP_LAUNCHER_SEM_INSTALADOR=1 trata qualquer pasta como a instalada.
        public static bool EsteEhOInstalado() {
            if (Environment.GetEnvironmentVariable("SP_LAUNCHER_SEM_INSTALADOR") == "1") return true;
            // Pela chave atual, pela chave do instalador antigo ou pela pasta
            // do jogo ao lado da exe.
            string d = Path.GetDirectoryName(Application.ExecutablePath);
            // Any folder holding a "jogo" subfolder counts as installed, even with no registry
            // entry.
            return Mesma(d, PastaRegistrada())
                || Mesma(d, Ler(ChaveInnoAntiga, "InstallLocation"))
                || Directory.Exists(Path.Combine(d, "jogo"));
        }
        private static string AtalhoMenu { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), NomeAtalho); } }
        private static string AtalhoMesa { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), NomeAtalho); } }

        // Atalho .lnk via shell late-bound (WScript.Shell).
        private static void CriarAtalho(string lnk, string alvo, string descricao) {
            // No error handling here: failures from the shell object reach the caller of Instalar.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(t);
            object a = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { lnk });
            Type ta = a.GetType();
            ta.InvokeMember("TargetPath", BindingFlags.SetProperty, null, a, new object[] { alvo });
            ta.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, a, new object[] { Path.GetDirectoryName(alvo) });
            ta.InvokeMember("Description", BindingFlags.SetProperty, null, a, new object[] { descricao });
            ta.InvokeMember("IconLocation", BindingFlags.SetProperty, null, a, new object[] { alvo + ",0" });
            ta.InvokeMember("Save", BindingFlags.InvokeMethod, null, a, null);
        }

        // Copia, atalhos, registro.
        public static void Instalar(string pasta, bool atalhoMesa, Action<string> passo) {
            passo(Idioma.T("instalador.passo.copiando"));
            Directory.CreateDirectory(pasta);
            string alvo = Path.Combine(pasta, NomeExe);
            // When already running from the target there is nothing to copy; the file would be the
            // running exe.
            if (!Mesma(alvo, Application.ExecutablePath)) {
                // A exe que já estava lá sai do caminho antes da cópia.
                if (File.Exists(alvo)) { string velho = alvo + ".velho"; if (File.Exists(velho)) File.Delete(velho); File.Move(alvo, velho); }
                File.Copy(Application.ExecutablePath, alvo, true);
            }
            // Created so EsteEhOInstalado recognises this folder even without the registry.
            Directory.CreateDirectory(Path.Combine(pasta, "jogo"));
            passo(Idioma.T("instalador.passo.atalhos"));
            CriarAtalho(AtalhoMenu, alvo, Idioma.T("instalador.atalho.descricao"));
            if (atalhoMesa) CriarAtalho(AtalhoMesa, alvo, Idioma.T("instalador.atalho.descricao"));
            else if (File.Exists(AtalhoMesa)) File.Delete(AtalhoMesa);
            passo(Idioma.T("instalador.passo.registro"));
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ChaveDesinstalar)) {
                k.SetValue("DisplayName", "Shadows Pokémon");
                k.SetValue("DisplayIcon", "\"" + alvo + "\",0");
                k.SetValue("DisplayVersion", Config.Versao);
                k.SetValue("Publisher", "Shadows Pokémon");
                k.SetValue("InstallLocation", pasta);
                // Windows runs this to uninstall, so the installed exe must accept --desinstalar.
                k.SetValue("UninstallString", "\"" + alvo + "\" --desinstalar");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Measured in KB: 716800 KB is 700 MB.
                k.SetValue("EstimatedSize", 716800, RegistryValueKind.DWord);
            }
            // The installed launcher opens in the language chosen during installation.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ChaveLauncher))
                k.SetValue("Idioma", Idioma.Atual);
        }

        // Apaga pasta, atalhos e registro. Devolve o que não foi apagado, para
        // o diálogo final não dizer mentira.
        public static string Remover(string pasta, Action<string> passo) {
            passo(Idioma.T("desinstalar.removendo"));
            string falha = "";
            // Algum arquivo ainda pode estar preso por um processo que não saiu;
            // tenta de novo por até dez segundos.
            for (int i = 0; i < 20 && Directory.Exists(pasta); i++) {
                try { Directory.Delete(pasta, true); }
                catch (Exception) { System.Threading.Thread.Sleep(500); }
            }
            // falha lists the paths left behind, separated by spaces; empty means everything went.
            if (Directory.Exists(pasta)) falha = pasta;
            foreach (string a in new[] { AtalhoMenu, AtalhoMesa })
                try { if (File.Exists(a)) File.Delete(a); } catch (Exception) { falha += " " + a; }
            // Pasta temporária, melhor esforço: não entra na falha.
            try { Directory.Delete(Path.Combine(Path.GetTempPath(), "WellaBex"), true); } catch (Exception) { }
            // A missing key is not an error; other registry failures are ignored and not reported.
            try { Registry.CurrentUser.DeleteSubKeyTree(ChaveDesinstalar, false); } catch (Exception) { }
            // The root holds ChaveLauncher, so the saved language goes too.
            try { Registry.CurrentUser.DeleteSubKeyTree(RaizRegistro, false); } catch (Exception) { }
            return falha.Trim();
        }
    }
}
