// Stand-in for the game's update server, which can't be had here: a small HttpListener on
// 127.0.0.1 that serves what the launcher asks for, from a folder on this machine.
//   mono Servidor.exe PORT FOLDER
// FOLDER/arquivos/<version>/  the published files (the one version folder there)
// FOLDER/estado               "ok", "manutencao" or "desatualizado" (absent: ok)
// FOLDER/novidades-xx.json    news for language xx (falls back to novidades-pt.json)
// FOLDER/fora-do-ar           while it exists, every request answers 503
// It never publishes a "launcher" entry. Each request is logged on one line to stdout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace WellaBex.Servidor {
    internal static class Programa {
        private static string pasta, site;

        private static void Main(string[] args) {
            int porta = int.Parse(args[0]);
            pasta = Path.GetFullPath(args[1]);
            site = "http://127.0.0.1:" + porta;
            var ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(site + "/");
            ouvinte.Start();
            Console.WriteLine("servindo " + pasta + " em " + site);
            while (true) {
                HttpListenerContext c = ouvinte.GetContext();
                try { Atender(c); }
                catch (Exception e) { Console.WriteLine("erro: " + e.Message); }
                finally { try { c.Response.Close(); } catch (Exception) { } }
            }
        }

        private static void Atender(HttpListenerContext c) {
            HttpListenerRequest q = c.Request;
            HttpListenerResponse r = c.Response;
            string caminho = q.Url.AbsolutePath;
            Console.WriteLine(q.HttpMethod + " " + q.Url.PathAndQuery + (q.Headers["Range"] != null ? " " + q.Headers["Range"] : ""));
            if (File.Exists(Path.Combine(pasta, "fora-do-ar"))) { r.StatusCode = 503; return; }
            if (caminho == "/servidor.json") Json(r, new Dictionary<string, object> { { "site", site } });
            else if (caminho == "/atualizador" && q.HttpMethod == "POST") Manifesto(r);
            else if (caminho == "/estado-launcher") {
                string arq = Path.Combine(pasta, "estado");
                Json(r, new Dictionary<string, object> { { "estado", File.Exists(arq) ? File.ReadAllText(arq).Trim() : "ok" } });
            } else if (caminho == "/api/launcher/novidades") {
                string arq = Path.Combine(pasta, "novidades-" + Path.GetFileName(q.QueryString["lang"] ?? "") + ".json");
                if (!File.Exists(arq)) arq = Path.Combine(pasta, "novidades-pt.json");
                if (!File.Exists(arq)) { r.StatusCode = 404; return; }
                Enviar(r, File.ReadAllBytes(arq), "application/json");
            } else if (caminho.StartsWith("/arquivos/")) Arquivo(q, r, caminho);
            else r.StatusCode = 404;
        }

        private static string Versao() {
            string raiz = Path.Combine(pasta, "arquivos");
            string[] versoes = Directory.Exists(raiz) ? Directory.GetDirectories(raiz) : new string[0];
            return versoes.Length > 0 ? Path.GetFileName(versoes[0]) : "";
        }

        private static void Manifesto(HttpListenerResponse r) {
            string versao = Versao();
            var files = new Dictionary<string, object>();
            if (versao != "")
                foreach (string arq in Directory.GetFiles(Path.Combine(pasta, "arquivos", versao)).OrderBy(a => a)) {
                    var crc = new System.IO.Hashing.Crc32();
                    using (var f = File.OpenRead(arq)) crc.Append(f);
                    files["/" + Path.GetFileName(arq)] = crc.GetCurrentHashAsUInt32().ToString("x8");
                }
            Json(r, new Dictionary<string, object> { { "url", site + "/arquivos/" + versao }, { "versao", versao }, { "files", files } });
        }

        private static void Arquivo(HttpListenerRequest q, HttpListenerResponse r, string caminho) {
            string[] partes = caminho.Substring("/arquivos/".Length).Split('/');
            string arq = partes.Length == 2 ? Path.Combine(pasta, "arquivos", Path.GetFileName(partes[0]), Path.GetFileName(partes[1])) : "";
            if (!File.Exists(arq)) { r.StatusCode = 404; return; }
            long tamanho = new FileInfo(arq).Length, de = 0;
            string faixa = q.Headers["Range"];
            if (faixa != null && faixa.StartsWith("bytes=") && faixa.EndsWith("-") && long.TryParse(faixa.Substring(6, faixa.Length - 7), out de)) {
                if (de >= tamanho) { r.StatusCode = 416; r.AddHeader("Content-Range", "bytes */" + tamanho); return; }
                r.StatusCode = 206;
                r.AddHeader("Content-Range", "bytes " + de + "-" + (tamanho - 1) + "/" + tamanho);
            } else de = 0;
            r.ContentType = "application/octet-stream";
            r.ContentLength64 = tamanho - de;
            if (q.HttpMethod == "HEAD") return;
            using (var f = File.OpenRead(arq)) { f.Position = de; f.CopyTo(r.OutputStream); }
        }

        private static void Json(HttpListenerResponse r, object valor) {
            Enviar(r, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(valor)), "application/json");
        }

        private static void Enviar(HttpListenerResponse r, byte[] corpo, string tipo) {
            r.ContentType = tipo + "; charset=utf-8";
            r.ContentLength64 = corpo.Length;
            r.OutputStream.Write(corpo, 0, corpo.Length);
        }
    }
}
