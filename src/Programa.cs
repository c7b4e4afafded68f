using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WellaBex.Launcher {
    /// <summary>
    /// Entry point of the launcher. Picks one screen per run: showcase, final uninstall, uninstall,
    /// install, or the main window under a single-instance mutex.
    /// </summary>
    internal static class Programa {
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);

        /// <summary>
        /// Kills any other process with this name that runs from the .velho file, or that runs from
        /// this same path while the .velho file still exists. Processes whose MainModule can't be
        /// read are skipped.
        /// </summary>
        private static void FecharLauncherVelho() {
            string velho = Application.ExecutablePath + ".velho";
            Process atual = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName(atual.ProcessName)) {
                try {
                    if (p.Id == atual.Id) continue;
                    string caminho = p.MainModule.FileName;
                    if (string.Equals(Path.GetFullPath(caminho), Path.GetFullPath(velho),
                            StringComparison.OrdinalIgnoreCase) ||
                        (string.Equals(Path.GetFullPath(caminho),
                            Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase)
                         && File.Exists(velho))) { p.Kill(); p.WaitForExit(5000); }
                } catch (Exception) {   // sem acesso ao caminho (processo de outro usuario): ignora
                }
            }
        }

        [STAThread]
        private static void Main(string[] args) {
            // VITRINE INTERNA: SP_LAUNCHER_VITRINE=<arquivo.png>, na escala de SP_LAUNCHER_ESCALA (1-3).
            string vitrine = Environment.GetEnvironmentVariable("SP_LAUNCHER_VITRINE");
            if (!string.IsNullOrEmpty(vitrine)) {
                float vEscala;
                // A missing, unparsable or out-of-range scale falls back to 2. Invariant culture
                // makes "1.5" parse the same way on any system locale.
                if (!float.TryParse(Environment.GetEnvironmentVariable("SP_LAUNCHER_ESCALA") ?? "",
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out vEscala)
                    || vEscala < 1f || vEscala > 3f) vEscala = 2f;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Vitrine.Gerar(vitrine, vEscala);
                return;
            }
            // Modos sem mutex/janela do launcher:
            //   --desinstalar-final pasta [pid] -> tela de desinstalacao que espera o pid e remove a pasta
            int fd = Array.IndexOf(args, "--desinstalar-final");
            // The folder argument is required. The pid is optional and stays 0 when it is absent
            // or not an integer.
            if (fd >= 0 && args.Length > fd + 1) {
                int pid = 0;
                if (args.Length > fd + 2) int.TryParse(args[fd + 2], out pid);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TelaInstalacao(ModoTela.Desinstalar, args[fd + 1], pid));
                return;
            }
            //   --desinstalar | SP_LAUNCHER_TELA=desinstalar -> tela de desinstalacao
            if (Array.IndexOf(args, "--desinstalar") >= 0
                || Environment.GetEnvironmentVariable("SP_LAUNCHER_TELA") == "desinstalar") {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TelaInstalacao(ModoTela.Desinstalar, null, 0));
                return;
            }
            // Fora da pasta de instalacao (ou SP_LAUNCHER_TELA=instalar): tela de instalacao.
            // Na pasta instalada pula direto.
            if (!Instalacao.EsteEhOInstalado()
                || Environment.GetEnvironmentVariable("SP_LAUNCHER_TELA") == "instalar") {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new TelaInstalacao(ModoTela.Instalar, null, 0));
                return;
            }
            // Only the main window reaches this point, so the install and uninstall screens never
            // take the mutex and can run beside an open launcher.
            bool criado;
            // local\ (nao "global\")
            using (Mutex m = new Mutex(true, "Local\\WellaBexLauncher"
                                             + (Environment.GetEnvironmentVariable("SP_LAUNCHER_TESTE") == "1"
                                                 ? "Teste" : ""), out criado)) {
                    // --reiniciado: espera o launcher anterior soltar o mutex; se nao soltar,
                    // fecha o processo em .velho e espera de novo.
                    if (!criado && Array.IndexOf(args, "--reiniciado") >= 0) {
                        // An abandoned mutex means the previous owner died while holding it.
                        // Ownership passes to this thread, so it counts as acquired.
                        try { criado = m.WaitOne(5000); } catch (AbandonedMutexException) { criado = true; }
                        // The old copy didn't let go within 5 seconds. After killing it, the wait
                        // gets 15 seconds more.
                        if (!criado) {
                            FecharLauncherVelho();
                            try { criado = m.WaitOne(15000); } catch (AbandonedMutexException) { criado = true; }
                        }
                    }
                    // Another instance holds the mutex. Restore and focus its window, then exit
                    // without opening a second one.
                    if (!criado) {
                        Process atual = Process.GetCurrentProcess();
                        // mesmo nome de processo, ID diferente = a instancia ja aberta
                        foreach (Process p in Process.GetProcessesByName(atual.ProcessName)) {
                            if (p.Id == atual.Id) continue;
                            // Processes without a main window, such as one still starting up, are
                            // skipped.
                            if (p.MainWindowHandle != IntPtr.Zero) {
                                ShowWindow(p.MainWindowHandle, 9);      // SW_RESTORE
                                SetForegroundWindow(p.MainWindowHandle);
                            }
                        }
                        return;
                    }
                    // Apaga o .velho em segundo plano, tentando de novo enquanto estiver preso.
                    var limpar = new Thread(() => {
                        string velho = Application.ExecutablePath + ".velho";
                        // At most 20 attempts. Only failed deletes sleep 500 ms, so the loop gives
                        // up after about 10 seconds.
                        for (int t = 0; t < 20 && File.Exists(velho); t++) {
                            try { File.Delete(velho); } catch (Exception) { Thread.Sleep(500); }
                        }
                    }) { IsBackground = true };
                    limpar.Start();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // The mutex stays owned until Run returns and the using block disposes it.
                    Application.Run(new Janela());
                }
        }
    }
}
