/*
 * Keeps a game folder in step with a file list published by a server, and plays the game's theme
 * music. Atualizador finds the server address (Descobrir) and asks it for a base URL, a version
 * and a map of file names to hex CRC-32 values. It compares each value with a registry-cached
 * checksum of the local copy and downloads only the mismatches into ".novo" files, which are
 * checked and then renamed over the originals. It can also replace the running launcher
 * executable; Atualizar then returns true and the caller must restart it. Crc32 supplies the
 * checksums, and Musica plays an embedded mp3 through Windows MCI with timer-driven fades.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace WellaBex.Launcher
{
    /// <summary>
    /// Instances are meant to be driven in order: construct, optionally Descobrir to replace Site,
    /// then Atualizar; Cancelar may be called from another thread while a download runs.
    /// </summary>
    public sealed class Atualizador
    {
        public const string NomeExeJogo = "WellaBex.exe";
        /// <summary>
        /// Shared with Musica, so CRC cache entries, the installed version and the mute flag all
        /// live under one HKCU subkey.
        /// </summary>
        private static readonly string ChaveRegistro = Instalacao.ChaveLauncher;
        /// <summary>
        /// Accepts a leading "/" followed by one alphanumeric and up to 80 more letters, digits,
        /// dots, underscores or hyphens; a second slash fails the match, so accepted names always
        /// map to files directly inside PastaJogo.
        /// </summary>
        private static readonly Regex NomeSeguro = new Regex(@"^/[A-Za-z0-9][A-Za-z0-9._-]{0,80}$");
        /// <summary>
        /// Accepts only a scheme, a host of letters, digits, dots and hyphens, and an optional
        /// port, with no path; Descobrir trims trailing slashes before testing.
        /// </summary>
        private static readonly Regex SiteSeguro = new Regex(@"^https?://[A-Za-z0-9.\-]{1,253}(:\d{1,5})?$");
        /// <summary>
        /// Raised to 8 MiB because the file map in the update response can exceed the serializer's
        /// default limit; Baixar separately stops reading at about 4M characters.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
        private readonly Action<Progresso> avisar;
        /// <summary>
        /// Set by Pedido on every new request and read by Cancelar; volatile so the cancelling
        /// thread sees the latest request.
        /// </summary>
        private volatile HttpWebRequest pedidoAtual;

        public string Site { get; private set; }
        public string VersaoInstalada { get; private set; }
        public readonly string PastaLauncher;
        public readonly string PastaJogo;

        public Atualizador(string pastaLauncher, Action<Progresso> avisar)
        {
            PastaLauncher = pastaLauncher;
            PastaJogo = Path.Combine(pastaLauncher, "jogo");
            this.avisar = avisar;
            Site = "https://portal-jogo.example";
            // The registry value may be missing or unreadable, and in both cases an empty string
            // stands for "no version recorded".
            VersaoInstalada = LerRegistro("VersaoJogo") ?? "";
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        }

        public bool JogoInstalado
        {
            // The game counts as installed only when the folder, the executable and at least one
            // .spk package all exist; Avisar and the download progress read this on every report.
            get { return Directory.Exists(PastaJogo) && File.Exists(Path.Combine(PastaJogo, NomeExeJogo)) && Directory.GetFiles(PastaJogo, "*.spk").Length > 0; }
        }

        /// <summary>
        /// On any failure (network, bad JSON, wrong type, address that fails SiteSeguro) the
        /// exception is swallowed and Site keeps its current value.
        /// </summary>
        public void Descobrir()
        {
            string url = "https://descoberta.example/servidor.json";
            // A non-empty environment variable replaces the discovery URL entirely.
            string outra = Environment.GetEnvironmentVariable("SP_LAUNCHER_DESCOBERTA");
            if (!string.IsNullOrEmpty(outra)) url = outra;
            try
            {
                Dictionary<string, object> arquivo = json.Deserialize<Dictionary<string, object>>(Baixar(url, null, 8000));
                object site;
                if (arquivo.TryGetValue("site", out site) && site is string && SiteSeguro.IsMatch(((string)site).TrimEnd('/')))
                    Site = ((string)site).TrimEnd('/');
            }
            catch (Exception) { }
        }

        // Devolve true se é preciso reabrir. Lança FalhaAtualizacao com o motivo.
        public bool Atualizar()
        {
            // A fraction of -1 is the value every progress report in this class uses for
            // "indeterminate".
            Avisar(Etapa.Verificando, "launcher.at.verificando", "", -1);
            Directory.CreateDirectory(PastaJogo);

            Dictionary<string, object> resposta;
            try
            {
                // The POST names the "launcher" package; malformed JSON surfaces as
                // ArgumentException from the serializer and becomes a failure with an "unexpected
                // response" key.
                resposta = json.Deserialize<Dictionary<string, object>>(Baixar(Site + "/atualizador", "{\"args\":{\"pacote\":\"launcher\"}}", 15000));
            }
            catch (WebException e) { throw SemRede(e); }
            catch (ArgumentException) { throw new FalhaAtualizacao(Etapa.Erro, "launcher.at.resposta_inesperada"); }
            string baseUrl = resposta.ContainsKey("url") ? resposta["url"] as string : null;
            // Every download URL is built from baseUrl, so requiring it to start with Site +
            // "/arquivos/" keeps all downloads on the discovered site.
            if (baseUrl == null || !baseUrl.StartsWith(Site + "/arquivos/", StringComparison.OrdinalIgnoreCase))
                throw new FalhaAtualizacao(Etapa.Erro, "launcher.at.endereco_inesperado");
            string versao = resposta.ContainsKey("versao") ? resposta["versao"] as string ?? "" : "";
            Dictionary<string, object> files = resposta.ContainsKey("files") ? resposta["files"] as Dictionary<string, object> : null;
            // An empty or missing map is read as "nothing published" and reported as maintenance
            // rather than as an error.
            if (files == null || files.Count == 0) throw new FalhaAtualizacao(Etapa.Manutencao, "launcher.at.nao_publicado");
            Dictionary<string, object> suas = resposta.ContainsKey("launcher") ? resposta["launcher"] as Dictionary<string, object> : null;

            // Only the exact key "/launcher/DalviTra.exe" is acted on; a replaced launcher ends
            // the run at once with true, before any game files are checked.
            if (suas != null)
                foreach (KeyValuePair<string, object> sua in suas)
                    if (sua.Key == "/launcher/DalviTra.exe" && sua.Value is string && AtualizarLauncher(baseUrl + sua.Key, (string)sua.Value)) return true;

            List<KeyValuePair<string, uint>> faltam = new List<KeyValuePair<string, uint>>();
            int verificados = 0;
            foreach (KeyValuePair<string, object> par in files)
            {
                // Entries with a rejected name or a non-string CRC are skipped silently, as are,
                // on the next lines, names that are neither .spk packages nor the game executable.
                if (!NomeSeguro.IsMatch(par.Key) || !(par.Value is string)) continue;
                string nome = par.Key.Substring(1);
                if (!nome.EndsWith(".spk", StringComparison.OrdinalIgnoreCase) && nome != NomeExeJogo) continue;
                uint crc = uint.Parse((string)par.Value, NumberStyles.HexNumber);
                // The fraction divides by the full map size, including skipped entries; e.g. the
                // 3rd checked file in a 10-entry map reports 0.2.
                Avisar(Etapa.Verificando, "launcher.at.verificando_arquivos", nome, (double)verificados++ / files.Count);
                // A missing file yields null, which never equals the expected CRC, so it is queued
                // for download.
                uint? noDisco = CrcLocal(Path.Combine(PastaJogo, nome));
                if (noDisco != crc) faltam.Add(new KeyValuePair<string, uint>(nome, crc));
            }
            // Taken after checking but before any download, so it records whether this run started
            // from a complete installation; the title key in BaixarArquivo depends on it.
            bool primeira = !JogoInstalado;

            if (faltam.Count > 0)
            {
                // Checked only when something must be replaced, since a running game can hold the
                // files open.
                if (JogoAberto()) throw new FalhaAtualizacao(Etapa.JogoAberto, "launcher.at.feche_jogo");
                long total = 0;
                Dictionary<string, long> tamanhos = new Dictionary<string, long>();
                bool todosConhecidos = true;
                foreach (KeyValuePair<string, uint> f in faltam)
                {
                    // Tamanho issues a HEAD request and returns the server's Content-Length, which
                    // is -1 when the header is absent.
                    long b = Tamanho(baseUrl + "/" + f.Key);
                    tamanhos[f.Key] = b; total += Math.Max(b, 0);
                    if (b <= 0) todosConhecidos = false;
                }
                // A single unknown size makes the overall total unknown; total 0 makes progress
                // show "?" and fraction -1 instead of a wrong percentage.
                if (!todosConhecidos) total = 0;
                long feitoAntes = 0;
                Stopwatch relogio = Stopwatch.StartNew();
                foreach (KeyValuePair<string, uint> f in faltam)
                {
                    BaixarArquivo(baseUrl + "/" + f.Key, f.Key, f.Value, primeira, versao, feitoAntes, total, relogio);
                    // Advances the running offset by the size learned from HEAD, so the next
                    // file's progress continues from where this one ended; e.g. after files of 100
                    // MB and 50 MB the third starts at 150 MB.
                    feitoAntes += Math.Max(tamanhos[f.Key], 0);
                }
            }

            // An empty version leaves the stored version unchanged; the gate check below runs only
            // after every download succeeded.
            if (!string.IsNullOrEmpty(versao)) { VersaoInstalada = versao; GravarRegistro("VersaoJogo", versao); }
            ConferirPortao();
            return false;
        }

        // Última conferência, depois de tudo baixado: o painel pode ter ido para manutenção
        // ou publicado uma versão nova
        private void ConferirPortao()
        {
            // Defaults to "ok", so an unreachable endpoint or a missing/non-string "estado" lets
            // the update finish; only the two exact strings below stop it.
            string e = "ok";
            try
            {
                Dictionary<string, object> r = json.Deserialize<Dictionary<string, object>>(
                    Baixar(Site + "/estado-launcher?v=" + Uri.EscapeDataString(VersaoInstalada), null, 8000));
                if (r.ContainsKey("estado") && r["estado"] is string) e = (string)r["estado"];
            }
            catch (Exception) { }
            if (e == "manutencao") throw new FalhaAtualizacao(Etapa.Manutencao, "launcher.at.manutencao");
            if (e == "desatualizado") throw new FalhaAtualizacao(Etapa.VersaoNova, "launcher.at.versao_nova");
        }

        /// <summary>
        /// Returns false when the running executable already has the expected CRC; true means the
        /// file on disk has been replaced and the process must restart.
        /// </summary>
        private bool AtualizarLauncher(string url, string crcTexto)
        {
            string atual = Process.GetCurrentProcess().MainModule.FileName;
            uint crc = uint.Parse(crcTexto, NumberStyles.HexNumber);
            if (Crc32.DoArquivo(atual) == crc) return false;
            Avisar(Etapa.Baixando, "launcher.at.atualizando_launcher", "", -1);
            // The download goes to a sibling ".novo" file, so an interrupted download can resume
            // and the running file is untouched until the CRC matches.
            string novo = atual + ".novo", velho = atual + ".velho";
            BaixarPara(url, novo, rec => Avisar(Etapa.Baixando, "launcher.at.atualizando_launcher", Mb(rec), -1));
            if (Crc32.DoArquivo(novo) != crc) { File.Delete(novo); throw new FalhaAtualizacao(Etapa.Erro, "launcher.at.launcher_danificado"); }
            // The previous ".velho" is deleted first because File.Move fails when the target
            // exists; the current file is moved aside before the new one takes its name, so a
            // failure between the two moves leaves ".velho" for DesfazerTrocaLauncher.
            try { if (File.Exists(velho)) File.Delete(velho); File.Move(atual, velho); File.Move(novo, atual); }
            catch (IOException e) { throw FalhaNaTroca(e); }
            catch (UnauthorizedAccessException e) { throw FalhaNaTroca(e); }
            return true;
        }

        /// <summary>
        /// Tries the rollback first and swallows any error from it, so the caller always receives
        /// the disk failure with the original exception message.
        /// </summary>
        private static FalhaAtualizacao FalhaNaTroca(Exception e)
        {
            try { DesfazerTrocaLauncher(); } catch (Exception) { }
            return new FalhaAtualizacao(Etapa.Erro, "launcher.at.disco", "erro", e.Message);
        }

        // Desfaz uma troca que falhou pela metade (travou ou foi fechado entre os dois renames)
        public static void DesfazerTrocaLauncher()
        {
            string atual = Process.GetCurrentProcess().MainModule.FileName;
            // When the process itself runs from the ".velho" file, the six-character suffix is
            // removed to recover the intended path; e.g. "x.exe.velho" becomes "x.exe".
            if (atual.EndsWith(".velho", StringComparison.OrdinalIgnoreCase)) atual = atual.Substring(0, atual.Length - 6);
            string velho = atual + ".velho";
            // Without a ".velho" file there is nothing to undo, so a normal start passes through
            // harmlessly.
            if (!File.Exists(velho)) return;
            if (File.Exists(atual)) File.Delete(atual);
            File.Move(velho, atual);
        }

        /// <summary>
        /// Aborts only the most recent request; the blocked read then throws a WebException, which
        /// BaixarPara turns into the no-network failure.
        /// </summary>
        public void Cancelar()
        {
            HttpWebRequest r = pedidoAtual;
            if (r != null) { try { r.Abort(); } catch (Exception) { } }
        }

        private void BaixarArquivo(string url, string nome, uint crc, bool primeira, string versao, long feitoAntes, long total, Stopwatch relogio)
        {
            string destino = Path.Combine(PastaJogo, nome), novo = destino + ".novo";
            // Three title keys: first installation, download of a named version, or a generic
            // update when the server sent no version.
            string chaveTitulo = primeira ? "launcher.at.instalando" : versao != "" ? "launcher.at.baixando_versao" : "launcher.at.baixando_atualizacao";
            Action<long> aoProgresso = recebidos =>
            {
                long feito = feitoAntes + recebidos;
                // Elapsed time is floored at 0.5 s so the first reports don't show a huge speed;
                // e.g. 150 MB done after 30 s gives 5 MB/s, and with a 400 MB total the remaining
                // 250 MB shows as 50 s.
                double decorrido = Math.Max(relogio.Elapsed.TotalSeconds, 0.5), vel = feito / decorrido;
                string detalhe = Idioma.T("launcher.at.progresso", "feito", Mb(feito), "total", total > 0 ? Mb(total) : "?", "vel", Mb((long)vel));
                if (total > 0 && vel > 0) detalhe += "  ·  " + Idioma.T("launcher.at.falta", "tempo", Duracao((total - feito) / vel));
                avisar(new Progresso { Etapa = Etapa.Baixando, Texto = Idioma.T(chaveTitulo, "versao", versao) + "...", Detalhe = detalhe, Fracao = total > 0 ? Math.Min(1, (double)feito / total) : -1, PrimeiraInstalacao = !JogoInstalado });
            };
            // At most two attempts: after a CRC mismatch the ".novo" file is deleted so the retry
            // starts from byte 0 instead of resuming corrupt data; a second mismatch throws.
            for (int tentativa = 1; ; tentativa++)
            {
                // May resume a ".novo" left by an earlier interrupted run, since BaixarPara
                // appends when the server accepts the range.
                BaixarPara(url, novo, aoProgresso);
                avisar(new Progresso { Etapa = Etapa.Baixando, ChaveTexto = "launcher.at.conferindo", VarsTexto = new object[] { "arquivo", nome }, PrimeiraInstalacao = !JogoInstalado });
                if (Crc32.DoArquivo(novo) == crc) break;
                File.Delete(novo);
                if (tentativa >= 2) throw new FalhaAtualizacao(Etapa.Erro, "launcher.at.danificado", "arquivo", nome);
            }
            // Failure to replace the file is reported with the game-open stage, the same as when
            // the game is running.
            try { if (File.Exists(destino)) File.Delete(destino); File.Move(novo, destino); }
            catch (IOException) { throw new FalhaAtualizacao(Etapa.JogoAberto, "launcher.at.nao_trocou", "arquivo", nome); }
            catch (UnauthorizedAccessException) { throw new FalhaAtualizacao(Etapa.JogoAberto, "launcher.at.nao_trocou", "arquivo", nome); }
            // Caches the CRC with the new file's size and timestamp, so the next check skips
            // rehashing it.
            GuardarCrc(destino, crc);
        }

        /// <summary>
        /// Timeout bounds getting the response, while ReadWriteTimeout (30 s) bounds each read of
        /// the body stream during long downloads.
        /// </summary>
        private HttpWebRequest Pedido(string url, int tempo)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            pedidoAtual = r;
            r.UserAgent = "DalviTra/" + Config.Versao;
            r.Timeout = tempo;
            r.ReadWriteTimeout = 30000;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return r;
        }

        /// <summary>
        /// A non-null body turns the request into a JSON POST; otherwise it is a GET. The whole
        /// response is returned as a UTF-8 string.
        /// </summary>
        private string Baixar(string url, string corpoJson, int tempo)
        {
            HttpWebRequest r = Pedido(url, tempo);
            if (corpoJson != null)
            {
                r.Method = "POST";
                r.ContentType = "application/json";
                byte[] corpo = Encoding.UTF8.GetBytes(corpoJson);
                r.ContentLength = corpo.Length;
                using (Stream fluxo = r.GetRequestStream()) fluxo.Write(corpo, 0, corpo.Length);
            }
            using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
            using (StreamReader leitor = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                char[] pedaco = new char[8192];
                StringBuilder tudo = new StringBuilder();
                int n;
                while ((n = leitor.Read(pedaco, 0, pedaco.Length)) > 0)
                {
                    tudo.Append(pedaco, 0, n);
                    // The limit is checked after each 8192-character chunk, so the text can exceed
                    // 4M characters by less than one chunk before stopping; throwing WebException
                    // makes callers treat it like a network failure.
                    if (tudo.Length > 4 * 1024 * 1024) throw new WebException("resposta grande demais");
                }
                return tudo.ToString();
            }
        }

        /// <summary>
        /// Unlike the other requests, network and HTTP errors here propagate unchanged to the
        /// caller.
        /// </summary>
        public string Novidades(string idioma)
        {
            return Baixar(Site + "/api/launcher/novidades?lang=" + Uri.EscapeDataString(idioma), null, 10000);
        }

        private long Tamanho(string url)
        {
            try
            {
                HttpWebRequest r = Pedido(url, 15000);
                r.Method = "HEAD";
                // Shares pedidoAtual with downloads, so Cancelar can also abort a size query.
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) return resp.ContentLength;
            }
            catch (WebException e) { throw SemRede(e); }
        }

        private void BaixarPara(string url, string arquivo, Action<long> progresso)
        {
            try
            {
                // An existing partial file's length becomes the Range start; e.g. 40 MB already on
                // disk asks for bytes from 41,943,040 on.
                long ja = File.Exists(arquivo) ? new FileInfo(arquivo).Length : 0;
                HttpWebRequest r = Pedido(url, 30000);
                if (ja > 0) r.AddRange(ja);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                {
                    // Appends only on 206 Partial Content; a server that ignores the range sends
                    // the whole file with 200, so the file is recreated and counting restarts at
                    // 0.
                    bool retomou = ja > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                    if (!retomou) ja = 0;
                    using (Stream fluxo = resp.GetResponseStream())
                    using (FileStream arq = new FileStream(arquivo, retomou ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 65536))
                    {
                        byte[] pedaco = new byte[65536];
                        int n;
                        // Starts at the resumed length, so progress reports bytes in the whole
                        // file, not just in this response.
                        long baixando = ja;
                        Stopwatch ultimo = Stopwatch.StartNew();
                        while ((n = fluxo.Read(pedaco, 0, pedaco.Length)) > 0)
                        {
                            arq.Write(pedaco, 0, n);
                            baixando += n;
                            // Reports at most about every 150 ms to limit UI updates, plus one
                            // final report after the stream ends.
                            if (progresso != null && ultimo.ElapsedMilliseconds > 150) { progresso(baixando); ultimo.Restart(); }
                        }
                        if (progresso != null) progresso(baixando);
                    }
                }
            }
            catch (WebException e)
            {
                HttpWebResponse resp = e.Response as HttpWebResponse;
                // 416 means the saved partial file is not a valid prefix of the remote one; it is
                // deleted and the download restarts, and the retry sends no Range header.
                if (resp != null && resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && File.Exists(arquivo))
                {
                    File.Delete(arquivo);
                    BaixarPara(url, arquivo, progresso);
                    return;
                }
                throw SemRede(e);
            }
            catch (IOException e) { throw new FalhaAtualizacao(Etapa.Erro, "launcher.at.disco", "erro", e.Message); }
        }

        /// <summary>
        /// 502, 503 and 530 responses count as the server being down (maintenance stage); every
        /// other WebException, including an abort, counts as no network.
        /// </summary>
        private static FalhaAtualizacao SemRede(WebException e)
        {
            HttpWebResponse resp = e.Response as HttpWebResponse;
            if (resp != null && (resp.StatusCode == HttpStatusCode.BadGateway || resp.StatusCode == HttpStatusCode.ServiceUnavailable || resp.StatusCode == (HttpStatusCode)530))
                return new FalhaAtualizacao(Etapa.Manutencao, "launcher.at.fora_do_ar");
            return new FalhaAtualizacao(Etapa.SemRede, "launcher.at.sem_rede");
        }

        public static bool JogoAberto()
        {
            // Matches by process name without the extension, so any process with that name counts.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(NomeExeJogo)).Length > 0;
        }

        private void Avisar(Etapa e, string chave, string detalhe, double fracao)
        {
            avisar(new Progresso { Etapa = e, ChaveTexto = chave, Detalhe = detalhe, Fracao = fracao, PrimeiraInstalacao = !JogoInstalado });
        }

        /// <summary>
        /// The cache key uses only the file name, and the stored value is "length|ticks|hex"; a
        /// file changed in size or write time misses the cache and is rehashed.
        /// </summary>
        private uint? CrcLocal(string arquivo)
        {
            if (!File.Exists(arquivo)) return null;
            FileInfo info = new FileInfo(arquivo);
            string chave = "crc:" + info.Name;
            string assinatura = info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|";
            string guardado = LerRegistro(chave);
            // The prefix check compares both length and UTC write ticks; the rest of the value is
            // parsed as hex.
            if (guardado != null && guardado.StartsWith(assinatura)) return uint.Parse(guardado.Substring(assinatura.Length), NumberStyles.HexNumber);
            uint crc = Crc32.DoArquivo(arquivo);
            GravarRegistro(chave, assinatura + crc.ToString("x"));
            return crc;
        }

        private void GuardarCrc(string arquivo, uint crc)
        {
            FileInfo info = new FileInfo(arquivo);
            GravarRegistro("crc:" + info.Name, info.Length + "|" + info.LastWriteTimeUtc.Ticks + "|" + crc.ToString("x"));
        }

        /// <summary>
        /// Returns null when the key or value is missing, the value is not a string, or access
        /// fails.
        /// </summary>
        private static string LerRegistro(string nome)
        {
            try { using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ChaveRegistro)) return k == null ? null : k.GetValue(nome) as string; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Write errors are swallowed, so a failed cache write only costs a rehash next time.
        /// </summary>
        private static void GravarRegistro(string nome, string valor)
        {
            try { using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ChaveRegistro)) k.SetValue(nome, valor); }
            catch (Exception) { }
        }

        /// <summary>
        /// Under 10 MiB one decimal is shown, above it none: 5,242,880 bytes gives "5.0 MB",
        /// 20,971,520 gives "20 MB", with the decimal separator of Idioma.Cultura.
        /// </summary>
        public static string Mb(long b) { double mb = b / 1048576.0; return mb.ToString(b < 10485760 ? "0.0" : "0", Idioma.Cultura) + " MB"; }

        /// <summary>
        /// Under a minute shows seconds with a floor of 1; e.g. 3725 s gives "1 h 2 min".
        /// </summary>
        private static string Duracao(double seg)
        {
            if (seg < 60) return Math.Max(1, (int)seg) + " s";
            if (seg < 3600) return (int)(seg / 60) + " min";
            return (int)(seg / 3600) + " h " + (int)(seg % 3600 / 60) + " min";
        }
    }

    // CRC-32 padrão (o mesmo do zlib/PHP), arquivo a arquivo.
    public static class Crc32
    {
        /// <summary>
        /// Built once on first use: each entry is its byte index run through eight shift-and-xor
        /// steps of the reflected polynomial.
        /// </summary>
        private static readonly uint[] Tabela = Criar();
        private static uint[] Criar()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }
        /// <summary>
        /// Reads in 1 MiB chunks with FileShare.Read, so the file can be hashed while others read
        /// it; the value starts at all ones and is inverted at the end.
        /// </summary>
        public static uint DoArquivo(string arquivo)
        {
            uint crc = 0xFFFFFFFF;
            byte[] pedaco = new byte[1024 * 1024];
            int n;
            using (FileStream f = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                while ((n = f.Read(pedaco, 0, pedaco.Length)) > 0)
                    for (int i = 0; i < n; i++) crc = Tabela[(crc ^ pedaco[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }

    // Tema do jogo, embutido no launcher. Toca pelo MCI do Windows, em loop, com fade de entrada e saída.
    internal sealed class Musica : IDisposable
    {
        public const string Nome = "Forbidden File";
        private const int VolumeAlvo = 300; // o MCI vai de 0 a 1000, não de 0 a 100
        private static readonly string ChaveRegistro = Instalacao.ChaveLauncher;

        [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int mciSendString(string cmd, System.Text.StringBuilder ret, int tam, IntPtr janela);

        /// <summary>
        /// Persisted under the same registry key as the updater's data as "1" or "0"; read once in
        /// the constructor.
        /// </summary>
        public bool Mudo { get; private set; }
        private bool aberta;
        /// <summary>
        /// A WinForms timer, so Passo runs on the thread that owns the message loop and needs that
        /// loop running to advance fades.
        /// </summary>
        private readonly System.Windows.Forms.Timer passo = new System.Windows.Forms.Timer { Interval = 50 };
        /// <summary>
        /// volume is the level last sent to MCI, alvo the fade target and delta the step per 50 ms
        /// tick.
        /// </summary>
        private int volume, alvo, delta;
        private Action aoTerminar;

        public Musica()
        {
            try { using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ChaveRegistro)) Mudo = k != null && k.GetValue("Mudo") as string == "1"; }
            catch (Exception) { }
            passo.Tick += delegate { Passo(); };
        }

        // O MCI lê de um arquivo no disco: grava o mp3 uma vez na pasta temporária. Reaproveita
        // o que já está lá, se o tamanho bate com o do recurso
        private bool Abrir()
        {
            // Once opened the MCI alias "tema" stays open until Dispose, so later calls reuse it.
            if (aberta) return true;
            try
            {
                string pasta = Path.Combine(Path.GetTempPath(), "WellaBex");
                Directory.CreateDirectory(pasta);
                string arq = Path.Combine(pasta, "tema.mp3");
                using (Stream fluxo = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("tema.mp3"))
                {
                    if (fluxo == null) return false;
                    // The temp copy is rewritten only when absent or its length differs from the
                    // embedded resource.
                    if (!File.Exists(arq) || new FileInfo(arq).Length != fluxo.Length)
                        using (FileStream f = File.Create(arq)) fluxo.CopyTo(f);
                }
                // MCI returns 0 on success; any other code leaves the player closed, and Iniciar
                // then does nothing.
                aberta = mciSendString("open \"" + arq + "\" type mpegvideo alias tema", null, 0, IntPtr.Zero) == 0;
            }
            catch (Exception) { aberta = false; }
            return aberta;
        }

        public void Iniciar()
        {
            if (Mudo || !Abrir()) return;
            // Volume is forced to 0 before playback so the fade-in starts from silence.
            volume = 0; Volume(0);
            mciSendString("play tema from 0 repeat", null, 0, IntPtr.Zero);
            Fade(VolumeAlvo, 2000, null);
        }

        public void AlternarMudo()
        {
            Mudo = !Mudo;
            try { using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ChaveRegistro)) k.SetValue("Mudo", Mudo ? "1" : "0"); }
            catch (Exception) { }
            // Muting fades out over 400 ms and then pauses; unmuting resumes an open player, or
            // opens and starts it if it was never opened.
            if (Mudo)
                Fade(0, 400, Pausar);
            else if (aberta)
            {
                mciSendString("resume tema", null, 0, IntPtr.Zero);
                Fade(VolumeAlvo, 1200, null);
            }
            else Iniciar();
        }

        /// <summary>
        /// Does nothing if the music never opened; otherwise fades to 0 over ms milliseconds and
        /// pauses, without closing.
        /// </summary>
        public void Encerrar(int ms)
        {
            if (!aberta) return;
            Fade(0, ms, Pausar);
        }

        private void Pausar() { mciSendString("pause tema", null, 0, IntPtr.Zero); }

        /// <summary>
        /// A new fade replaces the target and drops any pending callback of the previous one. Step
        /// size example: 0 to 300 over 2000 ms gives 300 * 50 / 2000 = 7 per tick (integer
        /// division), about 43 ticks.
        /// </summary>
        private void Fade(int para, int ms, Action fim)
        {
            alvo = para; aoTerminar = fim;
            // The step is at least 1, so a fade always reaches its target even for tiny
            // differences or long durations.
            delta = Math.Max(1, Math.Abs(para - volume) * passo.Interval / Math.Max(ms, 1));
            passo.Start();
        }

        private void Passo()
        {
            if (!aberta) { passo.Stop(); return; }
            // Clamps at the target from either direction, so the equality test below is always
            // reached.
            volume = volume < alvo ? Math.Min(alvo, volume + delta) : Math.Max(alvo, volume - delta);
            Volume(volume);
            if (volume == alvo)
            {
                passo.Stop();
                // The callback is cleared before it runs, so it fires once and a callback that
                // starts another fade keeps its new callback.
                Action a = aoTerminar; aoTerminar = null;
                if (a != null) a();
            }
        }

        private void Volume(int v) { mciSendString("setaudio tema volume to " + v, null, 0, IntPtr.Zero); }

        /// <summary>
        /// Stops the timer before closing the alias, so no later tick sends commands to a closed
        /// device.
        /// </summary>
        public void Dispose()
        {
            passo.Dispose();
            if (aberta) { mciSendString("close tema", null, 0, IntPtr.Zero); aberta = false; }
        }
    }
}
