using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace WellaBex.Launcher {
    // Textos do launcher e do instalador. Todos os idiomas são carregados na
    // inicialização.
    //
    // Os JSON entram como recursos; se um faltar, o que restou é a chave do
    // código, que aparece na tela e diz qual id não foi cadastrado.
    internal static class Idioma {
        /// <summary>
        /// Lookups assume this holds exactly the codes Valido accepts; a code here that Valido
        /// rejects can never be chosen, and one Valido accepts but this lacks breaks textos[Atual].
        /// </summary>
        public static readonly string[] Codigos = { "en", "pt", "es" };

        /// <summary>
        /// Taken from Instalacao, so the test suffix also separates the saved language.
        /// </summary>
        private static readonly string ChaveRegistro = Instalacao.ChaveLauncher;
        private static readonly Dictionary<string, Dictionary<string, string>> textos = new Dictionary<string, Dictionary<string, string>>();

        public static string Atual { get; private set; }

        public static event EventHandler Mudou;

        static Idioma() {
            foreach (var cod in Codigos) {
                var dict = new Dictionary<string, string>();
                // A missing resource gives a null stream and StreamReader throws; the catch leaves
                // that language empty, so every lookup falls back to Portuguese, then to the key.
                try {
                    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("idioma-" + cod + ".json"))
                    using (var r = new StreamReader(s, System.Text.Encoding.UTF8)) {
                        var obj = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(r.ReadToEnd());
                        foreach (var kv in obj)
                            dict[kv.Key] = kv.Value as string ?? "";
                    }
                } catch (Exception) { }
                textos[cod] = dict;
            }

            string escolha = null;
            try {
                using (var k = Registry.CurrentUser.OpenSubKey(ChaveRegistro))
                    escolha = k == null ? null : k.GetValue("Idioma") as string;
            } catch (Exception) { }

            string env = Environment.GetEnvironmentVariable("SP_LAUNCHER_IDIOMA");
            // The environment variable beats the saved choice, which beats the system UI language;
            // Portuguese if none is valid.
            Atual = Valido(env) ? env : (Valido(escolha) ? escolha : DoSistema());
        }

        private static bool Valido(string c) {
            return c == "pt" || c == "en" || c == "es";
        }

        private static string DoSistema() {
            string iso = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
            return Valido(iso) ? iso : "pt";
        }

        // Chave que falta no idioma atual cai no português, que é a base; a que
        // falta no português aparece como a própria chave. Que apareça na tela é
        // de propósito: assim o campo que ficou para trás se vê.
        public static string T(string chave, params object[] pares) {
            string s;
            if (!textos[Atual].TryGetValue(chave, out s))
                if (!textos["pt"].TryGetValue(chave, out s)) s = chave;
            if (pares.Length == 0) return s;
            var vars = new Dictionary<string, string>();
            // Pairs are name, value; an odd last item is ignored. T("k", "n", 3) turns "{n}" into
            // "3". Markers with no pair stay as written.
            for (int i = 0; i + 1 < pares.Length; i += 2) vars[pares[i].ToString()] = Convert.ToString(pares[i + 1], Cultura);
            return Marcador.Replace(s, m => vars.ContainsKey(m.Groups[1].Value) ? vars[m.Groups[1].Value] : m.Value);
        }

        private static readonly Regex Marcador = new Regex(@"\{(\w+)\}");

        // O nome de cada idioma fica no próprio idioma.
        public static string Nome(string cod) {
            string s;
            return textos[cod].TryGetValue("idioma.nome", out s) ? s : cod;
        }

        // Número, moeda e data dos textos seguem a escolha.
        public static System.Globalization.CultureInfo Cultura {
            get { return System.Globalization.CultureInfo.GetCultureInfo(Atual == "en" ? "en-US" : (Atual == "es" ? "es-ES" : "pt-BR")); }
        }

        public static void Definir(string cod) {
            // Only a real change is saved and raises Mudou.
            if (!Valido(cod) || cod == Atual) return;
            Atual = cod;
            // If the registry write fails, the choice holds only for this run.
            try { using (var k = Registry.CurrentUser.CreateSubKey(ChaveRegistro)) k.SetValue("Idioma", cod); } catch (Exception) { }
            var h = Mudou;
            if (h != null) h(null, EventArgs.Empty);
        }

        // O stream fica aberto: a imagem continua lendo dele enquanto existir.
        public static Image Bandeira(string cod) {
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("bandeira-" + cod + ".png");
            // A missing flag gives a blank 4x3 bitmap instead of failing.
            return s != null ? Image.FromStream(s) : new Bitmap(4, 3);
        }
    }
}
