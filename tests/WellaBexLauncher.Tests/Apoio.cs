using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace WellaBex.Launcher.Tests {
    // The update server stand-in (stubs/servidor), started on a free loopback port over a folder
    // of the test's own. Log holds the request lines it printed.
    internal sealed class ServidorTeste : IDisposable {
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "srv-" + Guid.NewGuid().ToString("N"));
        public readonly int Porta;
        public readonly List<string> Log = new List<string>();
        private readonly Process processo;

        public ServidorTeste(string versao = "1.0") {
            if (versao != null) Directory.CreateDirectory(Path.Combine(Pasta, "arquivos", versao));
            else Directory.CreateDirectory(Pasta);
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Porta = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            string exe = Path.Combine(Path.GetDirectoryName(typeof(ServidorTeste).Assembly.Location), "Servidor.exe");
            processo = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Porta + " \"" + Pasta + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var pronto = new ManualResetEvent(false);
            processo.OutputDataReceived += (s, e) => { if (e.Data == null) return; lock (Log) Log.Add(e.Data); pronto.Set(); };
            processo.BeginOutputReadLine();
            if (!pronto.WaitOne(20000)) throw new InvalidOperationException("the server stand-in did not start");
            Environment.SetEnvironmentVariable("SP_LAUNCHER_DESCOBERTA", Url + "/servidor.json");
        }

        public string Url { get { return "http://127.0.0.1:" + Porta; } }

        public string Publicar(string nome, int tamanho, string versao = "1.0") {
            var dados = new byte[tamanho];
            new Random(nome.GetHashCode()).NextBytes(dados);
            string arq = Path.Combine(Pasta, "arquivos", versao, nome);
            File.WriteAllBytes(arq, dados);
            return arq;
        }

        public string[] Pedidos() { lock (Log) return Log.ToArray(); }

        public void Parar() { try { if (!processo.HasExited) { processo.Kill(); processo.WaitForExit(5000); } } catch (InvalidOperationException) { } }

        public void Dispose() {
            Parar();
            Environment.SetEnvironmentVariable("SP_LAUNCHER_DESCOBERTA", null);
            try { Directory.Delete(Pasta, true); } catch (IOException) { }
        }
    }

    internal static class Apoio {
        public static string PastaTemp() {
            string p = Path.Combine(Path.GetTempPath(), "wb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(p);
            return p;
        }

        // Pumps the window messages of this thread until the condition holds.
        public static bool Esperar(Func<bool> condicao, int ms = 30000) {
            var relogio = Stopwatch.StartNew();
            while (!condicao()) {
                if (relogio.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static T Campo<T>(object o, string nome) {
            return (T)o.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // A closed window stays subscribed to Idioma.Mudou; later language changes must not reach it.
        public static void SoltarIdioma() {
            typeof(Idioma).GetField("Mudou", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }
    }
}
