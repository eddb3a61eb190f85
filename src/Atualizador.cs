using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Selvavia
{
    /// <summary>
    /// Baixa do servidor do jogo todos os arquivos do jogo que estejam faltando
    /// ou diferentes, mostrando quantos faltam.
    /// </summary>
    internal static class Atualizador
    {
        /// <summary>
        /// One manifest entry. Caminho is the server's relative path with '/' separators, Tamanho
        /// is the size in bytes, and Sha is lowercase hex or empty when the server sends no hash.
        /// </summary>
        private class Item
        {
            public string Caminho;
            public long Tamanho;
            public string Sha;
        }

        /// <summary>
        /// Stored with any trailing '/' removed, so appending "/download/..." never produces a
        /// double slash.
        /// </summary>
        private static string servidor = "";
        /// <summary>
        /// Called on every use rather than read once, so a folder change in the launcher takes
        /// effect on the next request.
        /// </summary>
        private static Func<string> pastaJogo;
        private static Func<bool> jogoRodando;

        // estado visível do andamento
        private static readonly object trava = new object();
        /// <summary>
        /// True from the moment Rota starts a worker until Aplicar's finally block runs. Rota
        /// checks and sets it under trava, so at most one Aplicar runs at a time.
        /// </summary>
        private static volatile bool executando = false;
        private static string estado = "parado"; // parado | iniciando | conferindo o launcher | conferindo | baixando | concluido | erro
        /// <summary>
        /// Polled between files, before each attempt and after every 1 MB buffer, so a cancel takes
        /// effect within one read.
        /// </summary>
        private static volatile bool cancelar = false;
        /// <summary>
        /// feitosArq counts every file attempted, including failures, so it reaches totalArq;
        /// atualizadosArq counts only successful downloads.
        /// </summary>
        private static int totalArq = 0, feitosArq = 0, atualizadosArq = 0;
        private static long totalBytes = 0, feitosBytes = 0; // bytes dos arquivos que baixam
        private static long baseArquivo = 0, tamanhoAtual = 0; // progresso do arquivo em andamento
        private static long limiteTamanho = 0; // >0 = atualização leve, só arquivos até esse tamanho
        /// <summary>
        /// 64 MiB, which is 67108864 bytes. It is the quick-update limit and also the size above
        /// which Status trusts only cached hashes.
        /// </summary>
        private const long LIMITE_PEQUENOS = 64L * 1048576;
        private static string arquivoAtual = "";
        private static string erroAtual = "";
        /// <summary>
        /// Guarded by its own lock, because Aplicar adds to it while Progresso serializes it.
        /// </summary>
        private static readonly List<string> falhas = new List<string>();
        private static bool cacheCarregado = false;
        /// <summary>
        /// Key is "full path|length|write ticks" and value is the hex hash. Any change to size or
        /// write time gives a new key, so stale hashes are never reused.
        /// </summary>
        private static readonly Dictionary<string, string> cacheHash = new Dictionary<string, string>();
        /// <summary>
        /// Paths waiting for a background hash. Duplicates are refused when enqueuing, and
        /// calculando, set under the same lock, keeps it to a single worker thread.
        /// </summary>
        private static readonly Queue<string> filaHash = new Queue<string>();
        private static bool calculando = false;
        private static volatile bool launcherNovo = false;   // o próprio launcher foi atualizado

        /// <summary>
        /// Precondition for every other method here: pastaJogo must be non-null, since Local and
        /// Status call it without a check.
        /// </summary>
        public static void Init(string urlServidor, Func<string> pasta, Func<bool> rodando)
        {
            servidor = (urlServidor ?? "").TrimEnd('/');
            pastaJogo = pasta;
            jogoRodando = rodando;
        }

        /// <summary>
        /// Escapes a string for insertion inside JSON quotes. Backslash is doubled first so the
        /// quote escapes are not themselves re-escaped, and newlines become spaces. For example,
        /// C:\a"b becomes C:\\a\"b.
        /// </summary>
        private static string J(string t)
        {
            return (t ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>Rotas /atualizacoes/*. Retorna null se não for uma delas.</summary>
        public static string Rota(string path, string metodo, out int codigo)
        {
            // Only the error paths change this. A route that catches its own errors, such as
            // Teste, still answers 200.
            codigo = 200;
            try
            {
                if (path == "/atualizacoes/status") return Status();
                if (path == "/atualizacoes/teste") return Teste();
                if (path == "/atualizacoes/progresso") return Progresso();
                // Only raises the flag; the worker notices it at its next poll and finishes in the
                // "erro" state with a resume message.
                if (path == "/atualizacoes/cancelar") { cancelar = true; return "{\"ok\":true}"; }
                if (path == "/atualizacoes/aplicar" || path == "/atualizacoes/aplicar_pequenos")
                {
                    if (metodo != "POST") { codigo = 405; return "{\"erro\":\"use POST\"}"; }
                    if (jogoRodando != null && jogoRodando()) { codigo = 409; return "{\"erro\":\"Feche o jogo antes de atualizar os arquivos.\"}"; }
                    // The check and the set of executando happen under the lock so two
                    // simultaneous POSTs cannot both start a worker. A request that arrives while
                    // a run is active gets the same reply and simply joins it.
                    lock (trava)
                    {
                        if (!executando)
                        {
                            executando = true;
                            // Zero means full update. aplicar_pequenos skips every file larger
                            // than 64 MiB.
                            limiteTamanho = path == "/atualizacoes/aplicar_pequenos" ? LIMITE_PEQUENOS : 0;
                            estado = "iniciando";
                            erroAtual = "";
                            arquivoAtual = "";
                            cancelar = false;
                            // Counters are reset before the thread starts, so the first Progresso
                            // poll after this reply cannot show the previous run's numbers.
                            lock (falhas) falhas.Clear();
                            feitosArq = 0; totalArq = 0; atualizadosArq = 0;
                            feitosBytes = 0; totalBytes = 0;
                            var t = new Thread(Aplicar);
                            t.IsBackground = true;
                            t.Start();
                        }
                    }
                    return "{\"ok\":true,\"iniciado\":true}";
                }
            }
            catch (Exception e)
            {
                codigo = 500;
                return "{\"erro\":\"" + J(e.Message) + "\"}";
            }
            // Null tells the caller the path is not one of these routes, which is distinct from an
            // error reply.
            return null;
        }

        /// <summary>Lê o manifesto do servidor (cada arquivo do jogo com tamanho e hash).</summary>
        private static List<Item> LerManifesto()
        {
            // A failed request throws here. Status therefore ends up in Rota's catch as a 500,
            // while Teste and Aplicar catch it themselves.
            var req = (HttpWebRequest)WebRequest.Create(servidor + "/download/manifesto");
            req.UserAgent = "SelvaviaLauncher/1.0";
            req.Timeout = 30000;
            string json;
            using (var resp = req.GetResponse())
            using (var s = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                json = s.ReadToEnd();

            var lista = new List<Item>();
            // {"caminho":"...","tamanho":123,"mtime":456,"sha256":"..."}
            var re = new Regex(@"""caminho""\s*:\s*""((?:[^""\\]|\\.)*)""\s*,\s*""tamanho""\s*:\s*(\d+)\s*,\s*""mtime""\s*:\s*\d+\s*,\s*""sha256""\s*:\s*""([0-9a-fA-F]*)""");
            foreach (Match m in re.Matches(json))
            {
                // Only the \\ and \/ escapes are undone in the path. The hash is lowercased to
                // match the lowercase hex produced locally.
                lista.Add(new Item
                {
                    Caminho = m.Groups[1].Value.Replace("\\\\", "\\").Replace("\\/", "/"),
                    Tamanho = long.Parse(m.Groups[2].Value),
                    Sha = m.Groups[3].Value.ToLowerInvariant()
                });
            }
            return lista;
        }

        /// <summary>
        /// Resolves a manifest path inside the game folder and throws if the full path leaves it.
        /// With folder C:\Jogo, "../x.dll" resolves to C:\x.dll, which does not start with
        /// "C:\Jogo\", so the call throws. The trailing separator on raiz stops C:\Jogo2 from
        /// passing as inside C:\Jogo.
        /// </summary>
        private static string Local(string caminho)
        {
            string pasta = pastaJogo();
            string arq = Path.Combine(pasta, caminho.Replace('/', Path.DirectorySeparatorChar));
            string raiz = Path.GetFullPath(string.IsNullOrEmpty(pasta) ? "." : pasta)
                              .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(arq).StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("caminho fora da pasta do jogo: " + caminho);
            return arq;
        }

        private static string ArquivoCache()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Selvavia");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "cache_hash.txt"); // linha: caminho|tamanho|mtimeticks|sha256
        }

        /// <summary>
        /// Runs once per process. The flag is set before reading, so an unreadable file leaves an
        /// empty cache and is not retried.
        /// </summary>
        private static void CarregarCache()
        {
            // under the lock, so a second caller waits until the cache is filled
            lock (cacheHash)
            {
                if (cacheCarregado) return;
                cacheCarregado = true;
                try
                {
                    string f = ArquivoCache();
                    if (!File.Exists(f)) return;
                    foreach (string linha in File.ReadAllLines(f))
                    {
                        // Splits at the last '|' because the key itself contains '|' separators;
                        // everything before it is the key and the rest is the hash.
                        int i = linha.LastIndexOf('|');
                        if (i > 0) cacheHash[linha.Substring(0, i)] = linha.Substring(i + 1);
                    }
                }
                catch { }
            }
        }

        /// <summary>SHA-256 de um arquivo local, com cache por tamanho+data.</summary>
        private static string HashLocal(string arq)
        {
            CarregarCache();
            var fi = new FileInfo(arq);
            string chave = arq + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            string cache;
            // Cache hit: the file was hashed before with the same size and write time, so it is
            // not read again.
            lock (cacheHash)
                if (cacheHash.TryGetValue(chave, out cache)) return cache;

            string sha;
            using (var fs = new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var h = SHA256.Create())
                sha = BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();

            // The whole cache file is rewritten on every new hash, under the lock so two hashing
            // threads cannot interleave writes. A write failure only loses persistence; the
            // in-memory entry stays.
            lock (cacheHash)
            {
                cacheHash[chave] = sha;
                try
                {
                    var linhas = new List<string>();
                    foreach (var kv in cacheHash) linhas.Add(kv.Key + "|" + kv.Value);
                    File.WriteAllLines(ArquivoCache(), linhas.ToArray());
                }
                catch { }
            }
            return sha;
        }

        /// <summary>Motivo pelo qual um arquivo está pendente, ou "" se já está em dia.</summary>
        /// <param name="conferirGrandes">true = calcula o hash mesmo dos arquivos grandes (demora);
        /// false = para os grandes usa só o hash já guardado e calcula o resto depois.</param>
        private static string Motivo(Item it, bool conferirGrandes)
        {
            // Checks run from cheapest to most expensive: existence, then size, then hash. Most
            // pending files are found without reading their contents.
            string arq = Local(it.Caminho);
            if (!File.Exists(arq)) return "ausente";
            if (new FileInfo(arq).Length != it.Tamanho) return "tamanho_diferente";
            // With no server hash, a matching size counts as up to date.
            if (it.Sha.Length == 0) return ""; // servidor sem hash
            // Grande: usa o hash guardado de uma conferência anterior; se ainda não
            // tem, agenda o cálculo em segundo plano e considera em dia por enquanto.
            if (!conferirGrandes && it.Tamanho > LIMITE_PEQUENOS)
            {
                string cache = HashEmCache(arq);
                // A large file with no cached hash counts as current for this listing only.
                // Aplicar calls with conferirGrandes true and always hashes it.
                if (cache == null) { CalcularEmSegundoPlano(arq); return ""; }
                return cache == it.Sha ? "" : "modificado";
            }
            return HashLocal(arq) == it.Sha ? "" : "modificado";
        }

        private static string HashEmCache(string arq)
        {
            CarregarCache();
            var fi = new FileInfo(arq);
            lock (cacheHash)
            {
                string cache;
                // Same key format as HashLocal, so a hash computed there is found here as long as
                // the file is untouched.
                return cacheHash.TryGetValue(arq + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks, out cache) ? cache : null;
            }
        }

        /// <summary>Calcula o SHA dos arquivos grandes em segundo plano (prioridade baixa,
        /// e só com o jogo fechado). A chamada seguinte do Status já aproveita.</summary>
        private static void CalcularEmSegundoPlano(string arq)
        {
            // Enqueue and the worker check happen atomically. If a worker is already running it
            // will pick up this path, so no second thread starts.
            lock (filaHash)
            {
                if (filaHash.Contains(arq)) return;
                filaHash.Enqueue(arq);
                if (calculando) return;
                calculando = true;
            }
            var t = new Thread(delegate ()
            {
                while (true)
                {
                    string f;
                    lock (filaHash)
                    {
                        // The worker clears calculando under the same lock that enqueuers use, so
                        // an enqueue right after this still starts a new worker.
                        if (filaHash.Count == 0) { calculando = false; return; }
                        f = filaHash.Dequeue();
                    }
                    // While the game runs the path is dropped without hashing; the next Status
                    // finds no cached hash and queues it again. Exceptions are swallowed so one
                    // unreadable file does not stop the queue.
                    try { if (jogoRodando == null || !jogoRodando()) HashLocal(f); }
                    catch { }
                }
            });
            t.IsBackground = true;
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }

        /// <summary>Quantos arquivos do jogo faltam / estão diferentes do servidor.</summary>
        private static string Status()
        {
            var itens = LerManifesto();
            var sb = new StringBuilder();
            int pendentes = 0;
            long bytesPendentes = 0;
            sb.Append("{\"ok\":true,\"pendentes\":[");
            foreach (var it in itens)
            {
                // Listagem rápida: arquivos maiores que 64 MB só são conferidos pelo
                // hash já guardado; os demais são calculados em segundo plano.
                string motivo = Motivo(it, false);
                if (motivo.Length == 0) continue;
                // Sums the sizes of pending files; 1610612736 bytes is reported as 1.50.
                bytesPendentes += it.Tamanho;
                if (pendentes++ > 0) sb.Append(",");
                sb.Append("{\"caminho\":\"" + J(it.Caminho) + "\",\"motivo\":\"" + motivo + "\",\"tamanho\":" + it.Tamanho + "}");
            }
            sb.Append("],\"total_pendentes\":" + pendentes +
                      ",\"atualizado\":" + (pendentes == 0 ? "true" : "false") +
                      ",\"gb_pendentes\":" + (bytesPendentes / 1073741824.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
                      ",\"jogo_instalado\":" + (File.Exists(Path.Combine(pastaJogo(), "Selvavia.exe")) ? "true" : "false") +
                      ",\"pasta_jogo\":\"" + J(pastaJogo()) + "\"" +
                      ",\"servidor\":\"" + J(servidor) + "\"}");
            return sb.ToString();
        }

        /// <summary>Diagnóstico do download: lê o manifesto do servidor, mede o tempo
        /// e conta quantos arquivos estão ausentes na pasta do jogo.</summary>
        private static string Teste()
        {
            var pasta = pastaJogo();
            string baseResp = "\"servidor\":\"" + J(servidor) + "\",\"pasta_jogo\":\"" + J(pasta) +
                              "\",\"jogo_instalado\":" + (File.Exists(Path.Combine(pasta, "Selvavia.exe")) ? "true" : "false");
            var inicio = DateTime.Now;
            try
            {
                var itens = LerManifesto();
                long bytesNoServidor = 0, bytesAusentes = 0;
                int ausentes = 0;
                foreach (var it in itens)
                {
                    bytesNoServidor += it.Tamanho;
                    if (!File.Exists(Local(it.Caminho))) { ausentes++; bytesAusentes += it.Tamanho; }
                }
                return "{" + baseResp + ",\"ok\":true,\"status_http\":200,\"segundos\":" +
                       (DateTime.Now - inicio).TotalSeconds.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) +
                       ",\"arquivos_no_servidor\":" + itens.Count +
                       ",\"gb_no_servidor\":" + (bytesNoServidor / 1073741824.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                       ",\"ausentes\":" + ausentes +
                       ",\"ausentes_gb\":" + (bytesAusentes / 1073741824.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "}";
            }
            catch (Exception e)
            {
                // Errors are reported inside the body as ok:false, so the route still answers with
                // HTTP 200.
                return "{" + baseResp + ",\"ok\":false,\"erro\":\"" + J(e.GetType().Name + ": " + e.Message) + "\"}";
            }
        }

        /// <summary>Andamento: fases baixando/concluido/erro + porcentagem + falhas.</summary>
        private static string Progresso()
        {
            // Reads all progress under trava to get one snapshot. The worker writes the fields
            // without that lock, so individual values can be one step apart.
            lock (trava)
            {
                double pc;
                // Percentage is by bytes of pending files only. For example, 50 MB done of 200 MB
                // gives 25.0, and Min caps it at 100.
                if (totalBytes > 0) pc = Math.Min(100.0, 100.0 * feitosBytes / totalBytes);
                else pc = estado == "concluido" ? 100.0 : 0.0;   // nada faltava nesta atualização
                string listaFalhas;
                lock (falhas) listaFalhas = "[" + string.Join(",", falhas.Select(delegate (string f) { return "\"" + J(f) + "\""; }).ToArray()) + "]";
                // The message comes from the phase: a running count while downloading, erroAtual
                // on error, and the raw state name otherwise.
                string mensagem = estado == "baixando" ? "Baixando " + feitosArq + " de " + totalArq + ": " + arquivoAtual
                    : estado == "concluido" ? "Tudo atualizado."
                    : estado == "erro" ? erroAtual
                    : estado;
                return "{\"ok\":true,\"rodando\":" + (executando ? "true" : "false") +
                       ",\"estado\":\"" + J(estado) +
                       "\",\"fase\":\"" + J(estado) +
                       "\",\"arquivo\":\"" + J(arquivoAtual) +
                       "\",\"arquivo_atual\":\"" + J(arquivoAtual) +
                       "\",\"feitos\":" + feitosArq +
                       ",\"total\":" + totalArq +
                       ",\"indice\":" + Math.Min(feitosArq + 1, Math.Max(totalArq, 1)) +
                       ",\"total_arquivos\":" + totalArq +
                       ",\"porcentagem\":" + pc.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                       ",\"mensagem\":\"" + J(mensagem) + "\"" +
                       ",\"falhas\":" + listaFalhas +
                       ",\"ativo\":" + (executando ? "true" : "false") +
                       ",\"bytes_arquivo\":" + Math.Max(0L, feitosBytes - baseArquivo) +
                       ",\"bytes_arquivo_total\":" + tamanhoAtual +
                       ",\"bytes\":" + feitosBytes + ",\"bytes_total\":" + totalBytes +
                       ",\"atualizados\":" + atualizadosArq +
                       ",\"launcher_atualizado\":" + (launcherNovo ? "true" : "false") +
                       ",\"erro\":\"" + J(erroAtual) + "\"" +
                       ",\"fim\":" + (!executando && (estado == "concluido" || estado == "erro") ? "true" : "false") + "}";
            }
        }

        // ---------------------------------------------------------------- aplicar

        private static void Aplicar()
        {
            try
            {
                // 0) Se o próprio launcher saiu versão nova, baixa e troca antes
                estado = "conferindo o launcher";
                // When this call returns true, launcherNovo is set for Progresso to report, and
                // the AoAtualizar callback runs if one is assigned.
                if (AutoAtualizar.Verificar())
                {
                    launcherNovo = true;
                    if (AutoAtualizar.AoAtualizar != null) AutoAtualizar.AoAtualizar();
                }

                var itens = LerManifesto();

                // 1) conferência completa (inclusive hash dos grandes); na atualização
                // leve, arquivos acima do limite ficam fora.
                estado = "conferindo";
                var pendentes = new List<Item>();
                foreach (var it in itens)
                {
                    if (cancelar) break;
                    if (limiteTamanho > 0 && it.Tamanho > limiteTamanho) continue;
                    arquivoAtual = it.Caminho;
                    // A full comparison, hashing even large files, so nothing is downloaded just
                    // because its hash was never cached.
                    if (Motivo(it, true).Length > 0)
                    {
                        pendentes.Add(it);
                        totalBytes += it.Tamanho; // barra mede o que se baixa de verdade
                    }
                }

                totalArq = pendentes.Count;
                estado = "baixando";
                // Files are handled one at a time. A failed file is recorded and the loop moves
                // on, so one bad file does not stop the rest.
                foreach (var it in pendentes)
                {
                    if (cancelar) break;
                    arquivoAtual = it.Caminho;
                    // atualizadosArq counts only success, while feitosArq below counts every
                    // attempt, so the index still reaches the total when some files fail.
                    try { Baixar(it); atualizadosArq++; }
                    catch (Exception e) { lock (falhas) falhas.Add(it.Caminho + ": " + e.Message); }
                    feitosArq++;
                }
                arquivoAtual = "";
                // Cancel takes precedence over failures when choosing the final message. Partial
                // .part files stay on disk either way, so the next run resumes them.
                if (cancelar)
                {
                    erroAtual = "Atualização cancelada. O que já foi baixado fica guardado; clique em ATUALIZAR para continuar.";
                    estado = "erro";
                }
                else if (falhas.Count > 0)
                {
                    erroAtual = falhas.Count + " arquivo(s) não baixaram (a conexão caiu?). Clique em ATUALIZAR de novo: continua de onde parou. Primeiro: " + falhas[0];
                    estado = "erro";
                }
                else estado = "concluido";
            }
            catch (Exception e)
            {
                erroAtual = e.GetType().Name + ": " + e.Message;
                estado = "erro";
            }
            finally
            {
                executando = false;
            }
        }

        /// <summary>Baixa um arquivo para um .part, confere o SHA-256 e só então
        /// coloca no lugar. Tenta até 3 vezes; retoma pelo .part.</summary>
        private static void Baixar(Item it)
        {
            // Local runs before the retry loop, so a path outside the game folder fails at once
            // without any retries.
            string arq = Local(it.Caminho);
            Directory.CreateDirectory(Path.GetDirectoryName(arq));
            string parcial = arq + ".part";
            // Marks the running byte total at the start of this file. Per-file progress and the
            // reset at each retry are both measured from here.
            baseArquivo = feitosBytes;
            tamanhoAtual = it.Tamanho;
            Exception ultimo = null;
            for (int tentativa = 1; tentativa <= 3; tentativa++)
            {
                if (cancelar) throw new IOException("cancelado");
                try
                {
                    BaixarUmaVez(it, arq, parcial);
                    return;
                }
                catch (Exception e)
                {
                    // Only InvalidDataException, which is the hash mismatch, discards the .part.
                    // Timeouts, connection drops and size mismatches keep it so the next attempt
                    // can send a Range request.
                    ultimo = e;
                    // conteúdo errado: descarta e tenta de novo;
                    // queda de conexão / arquivo incompleto: fica o .part para retomar
                    if (e is InvalidDataException)
                    {
                        try { File.Delete(parcial); } catch { }
                    }
                    // Waits 2 s after the first failure and 8 s after the second, with no wait
                    // after the third. A cancel thrown mid-download is also caught here and waits
                    // out this delay before the loop's check ends the run.
                    if (tentativa < 3) Thread.Sleep(2000 * tentativa * tentativa);
                }
            }
            throw ultimo;
        }

        private static string ShaArquivo(string arq)
        {
            using (var fs = new FileStream(arq, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            using (var s = SHA256.Create())
                return BitConverter.ToString(s.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        private static void BaixarUmaVez(Item it, string destino, string parcial)
        {
            // A .part larger than expected cannot be a prefix of the file, so it is deleted and
            // the download starts over. An unknown size (zero) always downloads in full.
            long have = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
            if (it.Tamanho > 0 && have > it.Tamanho) { File.Delete(parcial); have = 0; }
            // Se o .part já tem o tamanho esperado, não baixa de novo: só reconfere e fecha.
            if (it.Tamanho <= 0 || have < it.Tamanho)
            {
                var req = (HttpWebRequest)WebRequest.Create(servidor + "/download/arquivo?caminho=" + Uri.EscapeDataString(it.Caminho));
                req.UserAgent = "SelvaviaLauncher/1.0";
                req.Timeout = 60000; // só o início da resposta; a leitura tem prazo maior
                req.ReadWriteTimeout = 300000;
                if (have > 0) req.AddRange(have);
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    // 206 = deu continuação de onde parou; 200 = veio o arquivo inteiro
                    if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                    // Resets the running total for this attempt, so bytes received on a failed
                    // attempt are not counted twice. For example, resuming at 30 MB of a 100 MB
                    // file shows 30 MB done.
                    feitosBytes = baseArquivo + have;
                    using (var fonte = resp.GetResponseStream())
                    using (var fs = new FileStream(parcial, have > 0 ? FileMode.Append : FileMode.Create,
                                                   FileAccess.Write, FileShare.None, 1 << 20)) // 1 MB de buffer: menos chamadas
                    {
                        var buf = new byte[1 << 20];
                        int n;
                        while ((n = fonte.Read(buf, 0, buf.Length)) > 0)
                        {
                            if (cancelar) throw new IOException("cancelado");
                            fs.Write(buf, 0, n);
                            feitosBytes += n;
                        }
                    }
                }
            }
            // Confere tamanho e SHA-256 antes de tocar no arquivo do cliente
            long tam = new FileInfo(parcial).Length;
            // A short .part throws IOException and is kept for resuming. A hash mismatch throws
            // InvalidDataException, which makes Baixar delete it.
            if (it.Tamanho > 0 && tam != it.Tamanho)
                throw new IOException("download incompleto (" + tam + " de " + it.Tamanho + " bytes): " + it.Caminho);
            if (it.Sha.Length > 0 && ShaArquivo(parcial) != it.Sha)
                throw new InvalidDataException("arquivo corrompido no download: " + it.Caminho);
            // The existing file is deleted first because File.Move on .NET Framework does not
            // overwrite. The verified .part becomes the final name only after both checks pass.
            if (File.Exists(destino)) File.Delete(destino);
            File.Move(parcial, destino);
        }
    }
}
