/*
 * Waits in a background thread for the started game to exit. If it exits within three minutes, it
 * builds one JSON object by hand and POSTs it to the server, trying up to three times. The object
 * holds the exit code, the newest matching Application error event, the video settings lines,
 * registry data on Windows, CPU, display drivers and Vulkan, and the tails of two log files. Each
 * probe swallows its own errors, so a failing probe only drops its own fields. A shared generation
 * counter lets each call cancel the report of the watch started before it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Selvavia
{
    /// <summary>Vigia de fechamento do jogo.
    /// Se o jogo fecha nos primeiros minutos, junta o codigo de saida, o relatorio de erro do Windows
    /// (Aplicacao, evento 1000), os logs (DXVK, ReShade) e dados da maquina e manda tudo pro servidor.</summary>
    internal static class VigiaFechamento
    {
        /// <summary>
        /// Each Iniciar call increments this. A watcher thread reports only if its own number still
        /// equals this value when the game exits, so starting the game again cancels the report for
        /// the earlier run.
        /// </summary>
        static int geracao = 0;

        /// <summary>
        /// Escapes text for the inside of a JSON string literal. Backslash and double quote get a
        /// leading backslash, line feed becomes \n and tab becomes a space. Carriage return and
        /// other control characters below 32 are dropped, and null gives an empty result. For
        /// example the text C:\x comes out as C:\\x.
        /// </summary>
        static string Esc(string s)
        {
            StringBuilder sb = new StringBuilder();
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '\\' || c == '"') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') continue;
                else if (c == '\t') sb.Append(' ');
                else if (c < 32) continue;
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Os ultimos 'linhas' do arquivo, mas só se ele foi mexido depois de
        /// 'desde'; log antigo de outra sessão não serve de nada (e quase sempre confunde).</summary>
        static string FimDoArquivo(string caminho, DateTime desde, int linhas)
        {
            try
            {
                if (!File.Exists(caminho)) return "";
                // A file last written more than five seconds before the session start belongs to
                // another run, so only a short marker with its date is returned instead of its
                // text.
                if (File.GetLastWriteTime(caminho) < desde.AddSeconds(-5)) return "(antigo, de " + File.GetLastWriteTime(caminho).ToString("dd/MM HH:mm") + ")";
                string txt;
                // The file is opened with shared read, write and delete access, so a log still
                // held open by the game or a graphics layer can be read.
                using (var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs)) txt = sr.ReadToEnd();
                string[] ln = txt.Replace("\r", "").Split('\n');
                int ini = Math.Max(0, ln.Length - linhas);
                string res = string.Join("\n", ln, ini, ln.Length - ini).Trim();
                // The joined text is also capped to its final 1500 characters to keep the report
                // small.
                return res.Length > 1500 ? res.Substring(res.Length - 1500) : res;
            }
            catch { return ""; }
        }

        /// <summary>O relatorio de erro mais recente do nosso executavel (evento 1000 de Aplicacao),
        /// como [modulo, excecao, deslocamento, caminho, versao]. Sem permissao de leitura o Event Viewer falha (SecurityException)
        /// e devolvemos nulo: e diagnostico, nao pode travar o fechamento do launcher.</summary>
        static string[] ErroDoWindows(DateTime desde)
        {
            try
            {
                using (var log = new EventLog("Application"))
                {
                    var entradas = log.Entries;
                    // Walks the entries from the newest backwards and looks at 300 at most, so a
                    // busy log cannot make this scan long.
                    for (int i = entradas.Count - 1, visto = 0; i >= 0 && visto < 300; i--, visto++)
                    {
                        var e = entradas[i];
                        if (e.TimeGenerated < desde.AddSeconds(-5)) break;   // do mais novo pro mais velho: depois disso nao tem mais
                        // Accepts an event whose full instance id, or whose low 16 bits, equal
                        // 1000; for example 0x400003E8 passes because its low 16 bits are 0x03E8.
                        if (e.InstanceId != 1000 && (e.InstanceId & 0xFFFF) != 1000) continue;
                        var s = e.ReplacementStrings ?? new string[0];
                        // Events with fewer than eight replacement strings are skipped, which
                        // keeps indexes 3, 6 and 7 in range. The first string must contain the
                        // game name.
                        if (s.Length < 8 || s[0].IndexOf("Selvavia", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // Caminho dentro de \launcher\ e o proprio launcher, nao o jogo.
                        if (s.Length > 10 && s[10].IndexOf("\\launcher\\", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // Packs the fields in the order the payload reads them: element 0 module,
                        // 1 exception, 2 offset, 3 path, 4 version.
                        return new string[] { s[3], s[6], s[7], s.Length > 10 ? s[10] : "", s.Length > 4 ? s[4] : "" };
                    }
                }
            }
            catch { }
            // Null means no event matched or the log could not be read; the caller then leaves the
            // crash fields out.
            return null;
        }

        /// <summary>'visual' e o preset que estava ativo quando o jogo abriu.</summary>
        public static void Iniciar(Process proc, string servidor, string token, string pastaJogo, string visual)
        {
            servidor = (servidor ?? "").TrimEnd('/');
            // With no process, server address or token there is nothing to report to, so no thread
            // is started.
            if (proc == null || servidor.Length == 0 || string.IsNullOrEmpty(token)) return;
            int minha = Interlocked.Increment(ref geracao);
            // Taken on the caller's thread, so the elapsed time and the log age checks count from
            // the launch, not from when the thread started.
            DateTime inicio = DateTime.Now;
            new Thread(delegate()
            {
                try
                {
                    // Only games that exit within 180 seconds are reported. A later exit, or a
                    // newer Iniciar call in between, ends the thread silently.
                    if (!proc.WaitForExit(180000) || minha != geracao) return;
                    double segundos = (DateTime.Now - inicio).TotalSeconds;
                    string saida = "?";
                    // Formats the exit code as eight hex digits, so -1 becomes 0xFFFFFFFF. If the
                    // code cannot be read, the field stays ?.
                    try { saida = "0x" + proc.ExitCode.ToString("X8"); } catch { }
                    Thread.Sleep(8000);  // da um respiro pro jogo fechar de vez e gravar os logs
                    string[] erroW = ErroDoWindows(inicio);
                    string[] video = AjustesLocais.LinhasDeVideo();
                    // Every field below ends with a comma except the last. Fields added in between
                    // must keep that pattern, and log_reshade must stay the closing field.
                    StringBuilder js = new StringBuilder("{");
                    js.Append("\"saida\":\"").Append(saida).Append("\",");
                    // Elapsed seconds are truncated, so 95.7 becomes 95.
                    js.Append("\"segundos\":").Append(((int)segundos).ToString()).Append(",");
                    js.Append("\"visual\":\"").Append(Esc(visual)).Append("\",");
                    js.Append("\"video_cfg\":\"").Append(Esc(video == null ? "" : string.Join(" | ", video))).Append("\",");
                    js.Append("\"windows\":\"").Append(Esc(Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64 bits" : " 32 bits"))).Append("\",");
                    js.Append("\"pasta_jogo\":\"").Append(Esc(pastaJogo)).Append("\",");
                    // O que de fato esta do lado do jogo agora.
                    foreach (string d in new[] { "d3d9.dll", "dxgi.dll", "d3d11.dll" })
                    {
                        // Each DLL is reported by its byte size, or as ausente when it is not in
                        // the game folder. The key has its dot replaced, giving for example
                        // d3d9_dll.
                        string cam = Path.Combine(pastaJogo, d);
                        string t = "ausente";
                        try { if (File.Exists(cam)) t = new FileInfo(cam).Length.ToString(); } catch { }
                        js.Append("\"").Append(d.Replace(".", "_")).Append("\":\"").Append(t).Append("\",");
                    }
                    // One try covers the Windows, CPU, GPU and DXVK log probes, so an exception in
                    // any of them skips every field after it in this block.
                    try
                    {
                        // Versão do Windows pelo Registro: Environment.OSVersion engana em Windows novo sem manifesto.
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                        {
                            // Uses DisplayVersion when present and ReleaseId otherwise. Any
                            // missing value becomes an empty piece of the text.
                            if (k != null) js.Append("\"windows_real\":\"").Append(Esc(Convert.ToString(k.GetValue("ProductName")) + " " + Convert.ToString(k.GetValue("DisplayVersion") ?? k.GetValue("ReleaseId")) + " build " + Convert.ToString(k.GetValue("CurrentBuild")) + "." + Convert.ToString(k.GetValue("UBR")))).Append("\",");
                        }
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                        {
                            if (k != null) js.Append("\"cpu\":\"").Append(Esc(Convert.ToString(k.GetValue("ProcessorNameString")))).Append("\",");
                        }
                        var gpus = new System.Collections.Generic.List<string>();
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                        {
                            // Each subkey that has a DriverDesc adds its description and driver
                            // version; the list is joined with ' | '.
                            if (k != null) foreach (string sub in k.GetSubKeyNames())
                                using (var d = k.OpenSubKey(sub)) { if (d != null && d.GetValue("DriverDesc") != null) gpus.Add(Convert.ToString(d.GetValue("DriverDesc")) + " " + Convert.ToString(d.GetValue("DriverVersion"))); }
                        }
                        js.Append("\"gpu\":\"").Append(Esc(string.Join(" | ", gpus.ToArray()))).Append("\",");
                        string logDxvk = Path.Combine(pastaJogo, "Selvavia_d3d9.log");
                        // Reports when the DXVK log was last written and its size, without reading
                        // it; its tail is read further down.
                        js.Append("\"log_dxvk_existe\":\"").Append(File.Exists(logDxvk) ? File.GetLastWriteTime(logDxvk).ToString("HH:mm:ss") + " / " + new FileInfo(logDxvk).Length + " bytes" : "nao existe").Append("\",");
                    }
                    catch { }
                    // Carregador Vulkan de 32 bits (SysWOW64) e os drivers Vulkan registrados.
                    try
                    {
                        // Looks for the 32-bit Vulkan loader under SysWOW64 and reports it with
                        // its file version.
                        string v32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SysWOW64\\vulkan-1.dll");
                        js.Append("\"vulkan32_loader\":\"").Append(File.Exists(v32) ? "presente " + FileVersionInfo.GetVersionInfo(v32).FileVersion : "ausente").Append("\",");
                        var drivers = new System.Collections.Generic.List<string>();
                        foreach (var vista in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
                        using (var raiz = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, vista))
                        using (var k = raiz.OpenSubKey(@"SOFTWARE\Khronos\Vulkan\Drivers"))
                        {
                            // The registered driver value names are file paths. Each is tagged
                            // with the registry view it came from and flagged when that path does
                            // not exist.
                            if (k != null) foreach (string nome in k.GetValueNames()) drivers.Add((vista == Microsoft.Win32.RegistryView.Registry32 ? "32:" : "64:") + nome + (File.Exists(nome) ? "" : " (arquivo ausente)"));
                        }
                        js.Append("\"vulkan_drivers\":\"").Append(Esc(string.Join(" | ", drivers.ToArray()))).Append("\",");
                    }
                    catch (Exception erroVulkan) { js.Append("\"vulkan32_erro\":\"").Append(Esc(erroVulkan.Message)).Append("\","); }
                    try
                    {
                        // Builds the display driver list again, with a try around each subkey, so
                        // one unreadable subkey drops only its own entry instead of the whole
                        // list.
                        var g2 = new System.Collections.Generic.List<string>();
                        using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                        {
                            if (k != null) foreach (string sub in k.GetSubKeyNames())
                                try { using (var d = k.OpenSubKey(sub)) { if (d != null && d.GetValue("DriverDesc") != null) g2.Add(Convert.ToString(d.GetValue("DriverDesc")) + " " + Convert.ToString(d.GetValue("DriverVersion"))); } }
                                catch { }
                        }
                        js.Append("\"gpu2\":\"").Append(Esc(string.Join(" | ", g2.ToArray()))).Append("\",");
                    }
                    catch { }
                    string vk1 = "ausente";
                    try { if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "vulkan-1.dll"))) vk1 = "presente"; } catch { }
                    js.Append("\"vulkan_1_dll\":\"").Append(vk1).Append("\",");
                    // Crash fields are sent only when ErroDoWindows found a matching event.
                    if (erroW != null)
                    {
                        js.Append("\"modulo\":\"").Append(Esc(erroW[0])).Append("\",");
                        js.Append("\"modulo_versao\":\"").Append(Esc(erroW[4])).Append("\",");
                        js.Append("\"excecao\":\"").Append(Esc(erroW[1])).Append("\",");
                        js.Append("\"deslocamento\":\"").Append(Esc(erroW[2])).Append("\",");
                        js.Append("\"caminho\":\"").Append(Esc(erroW[3])).Append("\",");
                    }
                    // Both log tails use the session start, so a log not touched in this run comes
                    // back as the old-file marker.
                    js.Append("\"log_dxvk\":\"").Append(Esc(FimDoArquivo(Path.Combine(pastaJogo, "Selvavia_d3d9.log"), inicio, 15))).Append("\",");
                    js.Append("\"log_reshade\":\"").Append(Esc(FimDoArquivo(Path.Combine(Path.Combine(pastaJogo, "reshade_vk"), "ReShade.log"), inicio, 15))).Append("\"");
                    js.Append("}");
                    byte[] dados = Encoding.UTF8.GetBytes(js.ToString());
                    // Makes up to three attempts, each with a 10 second timeout and a 3 second
                    // pause after a failure. GetResponse also throws on HTTP error statuses, so
                    // those are retried too; the loop stops at the first success.
                    for (int t = 0; t < 3; t++)
                    {
                        try
                        {
                            // The token is passed in the query string, escaped with
                            // Uri.EscapeDataString.
                            var q = (HttpWebRequest)WebRequest.Create(servidor + "/v1/Selvavia/falha_jogo?oauth_access_token=" + Uri.EscapeDataString(token));
                            // Setting Proxy to null sends the request directly, without the system
                            // proxy.
                            q.Method = "POST"; q.ContentType = "application/json"; q.Timeout = 10000; q.Proxy = null; q.ContentLength = dados.Length;
                            using (Stream corpo = q.GetRequestStream()) { corpo.Write(dados, 0, dados.Length); }
                            using (q.GetResponse()) { }
                            break;
                        }
                        catch { Thread.Sleep(3000); }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
