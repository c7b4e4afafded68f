using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WellaBex.Launcher;
using Xunit;

namespace WellaBex.Launcher.Tests {
    public class AtualizadorTests : IDisposable {
        private readonly List<string> pastas = new List<string>();

        private string Pasta() { string p = Apoio.PastaTemp(); pastas.Add(p); return p; }

        public void Dispose() { foreach (string p in pastas) Directory.Delete(p, true); }

        private static Atualizador Novo(string pasta, List<Progresso> avisos) {
            var at = new Atualizador(pasta, p => { lock (avisos) avisos.Add(p); });
            at.Descobrir();
            return at;
        }

        private static FalhaAtualizacao Falha(Atualizador at) { return Assert.Throws<FalhaAtualizacao>(() => at.Atualizar()); }

        [Fact]
        public void PastaNovaBaixaTudoEASegundaVezNada() {
            using (var srv = new ServidorTeste()) {
                string[] publicados = { srv.Publicar("WellaBex.exe", 5000), srv.Publicar("dados.spk", 3 << 20), srv.Publicar("mapas.spk", 700000) };
                string pasta = Pasta();
                var avisos = new List<Progresso>();
                var at = Novo(pasta, avisos);
                Assert.Equal(srv.Url, at.Site);
                Assert.False(at.Atualizar());
                foreach (string p in publicados)
                    Assert.Equal(Crc32.DoArquivo(p), Crc32.DoArquivo(Path.Combine(at.PastaJogo, Path.GetFileName(p))));
                Assert.Equal("1.0", at.VersaoInstalada);
                Assert.True(at.JogoInstalado);
                Assert.Contains(avisos, a => a.Etapa == Etapa.Baixando && a.Fracao > 0 && a.Detalhe.Contains("MB"));

                int antes = srv.Pedidos().Count(l => l.StartsWith("GET /arquivos/"));
                Assert.Equal(3, antes);
                Assert.False(Novo(pasta, avisos).Atualizar());
                Assert.Equal(antes, srv.Pedidos().Count(l => l.StartsWith("GET /arquivos/")));
            }
        }

        [Fact]
        public void PedacoDeixadoEmNovoContinuaComRange() {
            using (var srv = new ServidorTeste()) {
                srv.Publicar("WellaBex.exe", 4000);
                string spk = srv.Publicar("dados.spk", 1 << 20);
                string pasta = Pasta();
                Directory.CreateDirectory(Path.Combine(pasta, "jogo"));
                File.WriteAllBytes(Path.Combine(pasta, "jogo", "dados.spk.novo"), File.ReadAllBytes(spk).Take(300000).ToArray());
                Novo(pasta, new List<Progresso>()).Atualizar();
                Assert.Contains("GET /arquivos/1.0/dados.spk bytes=300000-", srv.Pedidos());
                Assert.Equal(File.ReadAllBytes(spk), File.ReadAllBytes(Path.Combine(pasta, "jogo", "dados.spk")));
            }
        }

        [Fact]
        public void ArquivoQueNuncaBateOCrcFalhaDepoisDeDuasTentativas() {
            using (var srv = new ServidorTeste()) {
                srv.Publicar("WellaBex.exe", 4000);
                string spk = srv.Publicar("dados.spk", 200000);
                var avisos = new List<Progresso>();
                // The file changes after the manifest has published its CRC, so no download matches.
                var at = new Atualizador(Pasta(), p => {
                    avisos.Add(p);
                    if (p.ChaveTexto == "launcher.at.verificando_arquivos" && avisos.Count(a => a.ChaveTexto == p.ChaveTexto) == 1)
                        File.AppendAllText(spk, "x");
                });
                at.Descobrir();
                var e = Falha(at);
                Assert.Equal("launcher.at.danificado", e.Chave);
                Assert.Equal(Etapa.Erro, e.Etapa);
                Assert.Equal(2, avisos.Count(a => a.ChaveTexto == "launcher.at.conferindo" && (string)a.VarsTexto[1] == "dados.spk"));
                Assert.False(File.Exists(Path.Combine(at.PastaJogo, "dados.spk.novo")));
            }
        }

        [Theory]
        [InlineData("manutencao", Etapa.Manutencao)]
        [InlineData("desatualizado", Etapa.VersaoNova)]
        public void EstadoDoServidorDepoisDeBaixar(string estado, Etapa etapa) {
            using (var srv = new ServidorTeste()) {
                srv.Publicar("WellaBex.exe", 4000);
                srv.Publicar("dados.spk", 1000);
                File.WriteAllText(Path.Combine(srv.Pasta, "estado"), estado + "\n");
                var at = Novo(Pasta(), new List<Progresso>());
                Assert.Equal(etapa, Falha(at).Etapa);
                Assert.True(at.JogoInstalado);
            }
        }

        [Fact]
        public void ServidorForaDoArSemRedeENadaPublicado() {
            using (var srv = new ServidorTeste(null)) {
                var at = Novo(Pasta(), new List<Progresso>());
                var vazio = Falha(at);
                Assert.Equal("launcher.at.nao_publicado", vazio.Chave);
                Assert.Equal(Etapa.Manutencao, vazio.Etapa);

                File.WriteAllText(Path.Combine(srv.Pasta, "fora-do-ar"), "");
                Assert.Equal("launcher.at.fora_do_ar", Falha(at).Chave);

                srv.Parar();
                var semRede = Falha(at);
                Assert.Equal(Etapa.SemRede, semRede.Etapa);
                Assert.Equal("launcher.at.sem_rede", semRede.Chave);
            }
        }

        [Fact]
        public void NovidadesNoIdiomaPedido() {
            using (var srv = new ServidorTeste()) {
                File.WriteAllText(Path.Combine(srv.Pasta, "novidades-pt.json"), "{\"noticias\":[{\"titulo\":\"Olá\"}]}");
                File.WriteAllText(Path.Combine(srv.Pasta, "novidades-en.json"), "{\"noticias\":[{\"titulo\":\"Hello\"}]}");
                var at = Novo(Pasta(), new List<Progresso>());
                Assert.Contains("Hello", at.Novidades("en"));
                Assert.Contains("Olá", at.Novidades("es"));
            }
        }
    }
}
