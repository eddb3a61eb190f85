/*
 * Hosts the launcher's web page in a WebView2 window and runs a loopback HTTP bridge that the page
 * calls to check, repair and start the game, and to stream audio, recordings and restreams. The
 * constructor resolves the folders and the server address, then creates the bridge secret and
 * starts the listener, all before the web view exists, so the page loaded with that secret in its
 * URL fragment can call the bridge at once. Requests arrive through HttpListener or, when it
 * cannot start, through a hand-written TcpListener parser that serves fewer routes. Both paths
 * check the X-Ponte header against the same secret and share the game folder lookup, the process
 * checks and the launch sequence. If the web view cannot be created, the form opens Edge in app
 * mode on the same URL and closes itself.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace Selvavia
{
    /// <summary>
    /// Main launcher window; it owns the bridge listener, its threads and the optional child
    /// process, and stops the HTTP listener and that child process when it closes.
    /// </summary>
    public class LauncherForm : Form
    {
        /// <summary>
        /// Main browser control filling the form; pop-up windows reuse its environment so they
        /// share its profile.
        /// </summary>
        private WebView2 webView;
        /// <summary>
        /// Executable's base folder; the first candidates in GetGameDir are built from it.
        /// </summary>
        private string appDir;
        /// <summary>
        /// Folder holding config.json, the icon and the browser profile folders; equals appDir when
        /// no "launcher" subfolder exists.
        /// </summary>
        private string launcherDir;
        /// <summary>
        /// Server base address with no trailing slash; also the only origin given microphone
        /// access, treated as a secure origin, and accepted by OrigemPermitida.
        /// </summary>
        private string serverUrl;
        /// <summary>
        /// Shared key the page must send as X-Ponte; passed to the page in the URL fragment and
        /// also served by the /chave route.
        /// </summary>
        private string bridgeSecret;
        /// <summary>
        /// Child process that FormClosing kills if it is set and still running.
        /// </summary>
        private Process bridgeProcess;
        /// <summary>
        /// Primary bridge server; FormClosing stops it, which makes the blocking GetContext in
        /// NativeBridgeLoop throw and end that loop.
        /// </summary>
        private HttpListener nativeBridgeListener;
        private Thread nativeBridgeThread;
        /// <summary>
        /// Raw TCP server used only when the HttpListener fails to start, on the same loopback
        /// port.
        /// </summary>
        private TcpListener tcpFallbackListener;
        private Thread tcpFallbackThread;

        public LauncherForm()
        {
            // BaseDirectory normally ends with a separator, which GetGameDir trims before taking
            // the parent folder.
            appDir = AppDomain.CurrentDomain.BaseDirectory;
            launcherDir = Path.Combine(appDir, "launcher");
            // A portable layout without a "launcher" subfolder keeps config, assets and profiles
            // beside the executable.
            if (!Directory.Exists(launcherDir)) launcherDir = appDir;
            TeclaQuadro.Iniciar();
            CapturaF12.Iniciar();

            Text = "Selvavia";
            Size = new Size(1280, 820);
            MinimumSize = new Size(1024, 680);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(14, 17, 13);

            // The icon is looked up in the launcher assets, then the app assets, then the app
            // folder itself; the first existing file wins.
            string icon = Path.Combine(launcherDir, "assets", "selvavia.ico");
            if (!File.Exists(icon)) icon = Path.Combine(appDir, "assets", "selvavia.ico");
            if (!File.Exists(icon)) icon = Path.Combine(appDir, "selvavia.ico");
            if (File.Exists(icon))
            {
                // An unreadable icon file is ignored so the window still opens with the default
                // icon.
                try { Icon = new Icon(icon); } catch { }
            }

            // Must run before EnsureBridge, because StartNativeBridge hands serverUrl to the
            // updater and self-updater, and the route handlers read it.
            ResolveConfig();
            // Runs before the form is shown, so the bridge is normally listening by the time the
            // page makes its first call.
            EnsureBridge();

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.BackColor = Color.FromArgb(14, 17, 13);
            Controls.Add(webView);

            this.FormClosing += LauncherForm_FormClosing;

            // Web view setup waits for Load so the form has a window handle; any exception while
            // creating the environment or the control sends the user to the Edge fallback instead.
            this.Load += async delegate
            {
                string serverChannelUrl = serverUrl + "/app/#ponte=" + bridgeSecret;
                // Persistent WebView2 user data folder, so cookies and site storage survive
                // between runs.
                string userDataDir = Path.Combine(launcherDir, "perfil_webview");
                // The insecure-origin flag lets the plain-HTTP server use features reserved for
                // secure origins such as the microphone, the autoplay flag lets media play without
                // a click, and the disabled feature stops WebRTC from masking local IP addresses
                // behind mDNS names.
                CoreWebView2EnvironmentOptions envOptions = new CoreWebView2EnvironmentOptions(
                    "--disable-features=WebRtcHideLocalIpsWithMdns --autoplay-policy=no-user-gesture-required --unsafely-treat-insecure-origin-as-secure=" + serverUrl);
                try
                {
                    // A null browser folder makes WebView2 use the installed runtime.
                    CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataDir, envOptions);
                    await webView.EnsureCoreWebView2Async(env);
                    // Only microphone requests whose page URI starts with serverUrl are set to
                    // Allow; every other request keeps its default handling.
                    webView.CoreWebView2.PermissionRequested += async delegate (object ps, CoreWebView2PermissionRequestedEventArgs pe)
                    {
                        if (pe.PermissionKind == CoreWebView2PermissionKind.Microphone && pe.Uri != null && pe.Uri.StartsWith(serverUrl))
                            pe.State = CoreWebView2PermissionState.Allow;
                    };
                    // Pages that open a new window get a separate form with its own WebView2
                    // control instead of a default pop-up.
                    webView.CoreWebView2.NewWindowRequested += async delegate (object ns, CoreWebView2NewWindowRequestedEventArgs ne)
                    {
                        // The deferral keeps WebView2 waiting while the new control initializes
                        // asynchronously; NewWindow must be assigned before Complete is called.
                        CoreWebView2Deferral deferral = ne.GetDeferral();
                        try
                        {
                            Form janela = new Form();
                            janela.Text = "Selvavia — Ao vivo";
                            janela.StartPosition = FormStartPosition.CenterScreen;
                            janela.Size = new Size(1280, 760);
                            janela.BackColor = Color.Black;
                            try
                            {
                                // Copies the main window's icon; a failure only leaves the default
                                // icon.
                                janela.Icon = this.Icon;
                            }
                            catch { }
                            WebView2 wv = new WebView2();
                            wv.Dock = DockStyle.Fill;
                            janela.Controls.Add(wv);
                            // Uses the main view's environment, which WebView2 requires for a view
                            // handed back as NewWindow, so the pop-up shares cookies and session
                            // with the launcher page.
                            await wv.EnsureCoreWebView2Async(webView.CoreWebView2.Environment);
                            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                            wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                            // Unlike the main window, the pop-up caption follows the page title.
                            wv.CoreWebView2.DocumentTitleChanged += delegate (object ts, object te)
                            {
                                try { janela.Text = wv.CoreWebView2.DocumentTitle; } catch { }
                            };
                            // When the page enters fullscreen the form drops its border and
                            // maximizes; leaving fullscreen restores a normal sizable window.
                            wv.CoreWebView2.ContainsFullScreenElementChanged += delegate (object fs, object fe)
                            {
                                if (wv.CoreWebView2.ContainsFullScreenElement)
                                {
                                    janela.FormBorderStyle = FormBorderStyle.None;
                                    janela.WindowState = FormWindowState.Maximized;
                                }
                                else
                                {
                                    janela.FormBorderStyle = FormBorderStyle.Sizable;
                                    janela.WindowState = FormWindowState.Normal;
                                }
                            };
                            // Handing this view back makes the opener's window reference point at
                            // it, and Handled stops WebView2 from creating its own window.
                            ne.NewWindow = wv.CoreWebView2;
                            ne.Handled = true;
                            janela.Show();
                            deferral.Complete();
                        }
                        catch { }
                    };
                    // Locks the main view down: no context menu, developer tools, status bar or
                    // zoom, no browser shortcut keys such as reload or find, and no built-in error
                    // page.
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                    webView.CoreWebView2.Settings.IsZoomControlEnabled = false;
                    webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                    webView.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = false;
                    // Keeps the window caption fixed whatever title the page sets.
                    webView.CoreWebView2.DocumentTitleChanged += delegate (object s, object ev)
                    {
                        this.Text = "Selvavia";
                    };
                    // Navigation starts only after all handlers and settings are in place, so the
                    // first page load already runs under them.
                    webView.Source = new Uri(serverChannelUrl);
                }
                catch
                {
                    // Any failure above, including a missing WebView2 runtime, leads here with the
                    // same URL and secret.
                    FallbackToEdge(serverChannelUrl);
                }
            };
        }

        /// <summary>
        /// Reads the "servidor" value from config.json with plain string searches rather than a
        /// JSON parser; it takes the text between the first two quotes after the key's colon, with
        /// no escape handling, and keeps the default on any problem.
        /// </summary>
        private void ResolveConfig()
        {
            // Default used when there is no config file, no key, an empty value or a read error.
            serverUrl = "http://203.0.113.10:8080";
            string configPath = Path.Combine(launcherDir, "config.json");
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    int idx = json.IndexOf("\"servidor\"");
                    if (idx >= 0)
                    {
                        int colon = json.IndexOf(':', idx);
                        int q1 = json.IndexOf('"', colon + 1);
                        int q2 = json.IndexOf('"', q1 + 1);
                        // Checks that both quotes were found and in order; otherwise the default
                        // stays.
                        if (q1 > 0 && q2 > q1)
                        {
                            string value = json.Substring(q1 + 1, q2 - q1 - 1).Trim().TrimEnd('/');
                            if (!string.IsNullOrEmpty(value))
                            {
                                // A bare loopback address without a port is given port 8080; any
                                // other value is used exactly as written.
                                if (value == "http://127.0.0.1" || value == "http://localhost")
                                    value = "http://127.0.0.1:8080";
                                serverUrl = value;
                            }
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Loads or creates the bridge secret, then clears a stale process holding the bridge port
        /// and starts the listeners; every failure is swallowed so the window still opens.
        /// </summary>
        private void EnsureBridge()
        {
            try
            {
                // The key lives in the shared data folder, not the launcher folder, so every
                // launcher copy on the machine reuses the same secret.
                string dataDir = Pastas.Dados;
                Directory.CreateDirectory(dataDir);
                string keyPath = Path.Combine(dataDir, "ponte.chave");
                if (File.Exists(keyPath))
                {
                    // Trimmed so a trailing newline added by hand editing does not break the
                    // header comparison.
                    bridgeSecret = File.ReadAllText(keyPath).Trim();
                }
                // A missing, empty or shorter-than-32-character stored key is replaced with a new
                // one.
                if (string.IsNullOrEmpty(bridgeSecret) || bridgeSecret.Length < 32)
                {
                    // 24 random bytes encode to exactly 32 base64 characters with no padding, so a
                    // freshly written key passes the 32-character check on the next run.
                    byte[] keyBytes = new byte[24];
                    using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                    {
                        rng.GetBytes(keyBytes);
                    }
                    // URL-safe base64 (minus and underscore instead of plus and slash) lets the
                    // key sit in the URL fragment and the header without escaping.
                    bridgeSecret = Convert.ToBase64String(keyBytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
                    File.WriteAllText(keyPath, bridgeSecret);
                }
            }
            catch
            {
                // sem ler ou gravar ponte.chave: uma chave aleatória só desta execução
                if (string.IsNullOrEmpty(bridgeSecret) || bridgeSecret.Length < 32)
                    bridgeSecret = Guid.NewGuid().ToString("N");
            }

            // The Guid fallback above is 32 hex digits, so it also meets the length rule; the port
            // is then cleared before binding, since a leftover listener would make the
            // HttpListener start fail.
            try
            {
                EncerrarPonteAntiga();
                StartNativeBridge();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts Edge in app mode on the same URL, secret included, with its own profile folder,
        /// then closes this form; when Edge is not found or fails to start, an error box is shown
        /// and the form closes.
        /// </summary>
        private void FallbackToEdge(string targetUrl)
        {
            try
            {
                string edgePath = FindEdge();
                if (!string.IsNullOrEmpty(edgePath))
                {
                    string edgeDataDir = Path.Combine(launcherDir, "perfil_edge");
                    // App mode gives a window without browser chrome; the flags turn off browser
                    // panels, first-run screens, extensions, sync and background updates so the
                    // window behaves like a plain app.
                    string edgeArgs = string.Format(
                        "--app=\"{0}\" --user-data-dir=\"{1}\" --window-size=1280,820 --window-position=center " +
                        "--no-first-run --no-default-browser-check " +
                        "--disable-features=Translate,msEdgeSidebarV2,EdgeHub,EdgeCollections,msEdgeHubView,msEdgeShare,msEdgeFollow,msVisualSearch,msEdgeSearchCopilot,msEdgeReadingMode,msEdgeSmartScreen,msEdgeHistoryAccelerator " +
                        "--disable-extensions --disable-infobars --disable-notifications " +
                        "--disable-background-networking --disable-component-update --disable-sync --disable-pinch " +
                        "--app-id=SelvaviaLauncher",
                        targetUrl, edgeDataDir);
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = edgePath,
                        Arguments = edgeArgs,
                        WorkingDirectory = launcherDir
                    });
                    // Closing this form runs FormClosing, which stops the bridge listener; the
                    // Edge window keeps running on its own.
                    this.Close();
                    return;
                }
            }
            catch { }
            // Reached when no Edge executable exists or starting it threw.
            MessageBox.Show("Não foi possível inicializar o Launcher do Selvavia.", "Selvavia", MessageBoxButtons.OK, MessageBoxIcon.Error);
            this.Close();
        }

        /// <summary>
        /// Stops and closes the HTTP listener and kills the child process if one is running; each
        /// call is wrapped so one failure does not stop the rest.
        /// </summary>
        private void LauncherForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (nativeBridgeListener != null)
            {
                try { nativeBridgeListener.Stop(); } catch { }
                try { nativeBridgeListener.Close(); } catch { }
            }
            // HasExited is checked first so Kill is not attempted on a process that already ended.
            if (bridgeProcess != null && !bridgeProcess.HasExited)
            {
                try { bridgeProcess.Kill(); } catch { }
            }
        }

        /// <summary>
        /// Initializes the updater, self-updater and local settings helpers, then binds the
        /// loopback HTTP listener or, failing that, the raw TCP listener, each served by its own
        /// background thread.
        /// </summary>
        private void StartNativeBridge()
        {
            // Atualizador in-app (parcheador próprio): parámetros, pasta do jogo e detecção de jogo rodando.
            Func<string> getDir = () => GetGameDir();
            Func<bool> jogoRodando = () => IsGameRunning();
            Atualizador.Init(serverUrl, getDir, jogoRodando);
            AutoAtualizar.Init(serverUrl);
            // Called right after Init, before any background check starts.
            AutoAtualizar.LimparVelho();
            // Invoked when a self-update is ready; it may run on a worker thread, so the restart
            // is marshalled to the UI thread, and the try catches BeginInvoke failing when the
            // window handle does not exist.
            AutoAtualizar.AoAtualizar = () => {
                try
                {
                    BeginInvoke((Action)(() => {
                        // A WinForms timer ticks on the UI thread; it waits 4000 ms, then starts
                        // the executable again and exits this instance.
                        System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer(); tm.Interval = 4000;
                        // The timer stops first so the tick runs only once even if the restart is
                        // slow.
                        tm.Tick += (so, ea) => { tm.Stop(); try { Process.Start(Application.ExecutablePath); } catch { } Application.Exit(); };
                        tm.Start();
                    }));
                }
                catch { }
            };
            // Runs after AoAtualizar is assigned, so an update found in the background can reach
            // the restart callback.
            AutoAtualizar.VerificarEmSegundoPlano();
            AjustesLocais.Init(getDir, jogoRodando);
            bool httpOk = false;
            try
            {
                nativeBridgeListener = new HttpListener();
                // Only loopback prefixes are registered, so the bridge is not reachable from other
                // machines; the port comes from Pastas.PortaPonte.
                nativeBridgeListener.Prefixes.Add("http://127.0.0.1:" + Pastas.PortaPonte + "/");
                try
                {
                    // The localhost prefix is optional; a failure here still leaves the numeric
                    // loopback prefix.
                    nativeBridgeListener.Prefixes.Add("http://localhost:" + Pastas.PortaPonte + "/");
                }
                catch { }
                // Start can throw, for example when the port is already taken or the URL is not
                // reserved for this user; httpOk then stays false.
                nativeBridgeListener.Start();
                nativeBridgeThread = new Thread(NativeBridgeLoop);
                // Background threads do not keep the process alive after the form closes.
                nativeBridgeThread.IsBackground = true;
                nativeBridgeThread.Start();
                httpOk = true;
            }
            catch { }
            // The raw TCP path binds the same port directly, which HttpListener's URL registration
            // does not need.
            if (!httpOk)
            {
                try
                {
                    // IPAddress.Loopback restricts this listener to local connections as well.
                    tcpFallbackListener = new TcpListener(IPAddress.Loopback, Pastas.PortaPonte);
                    tcpFallbackListener.Start();
                    tcpFallbackThread = new Thread(TcpFallbackLoop);
                    tcpFallbackThread.IsBackground = true;
                    tcpFallbackThread.Start();
                }
                catch { }
            }
        }

        /// <summary>
        /// Accepts connections until AcceptTcpClient throws, for example when the listener is
        /// stopped, and hands each one to the thread pool so a slow client does not block the next
        /// accept.
        /// </summary>
        private void TcpFallbackLoop()
        {
            while (tcpFallbackListener != null)
            {
                try
                {
                    TcpClient client = tcpFallbackListener.AcceptTcpClient();
                    // client is declared inside the loop, so each queued delegate captures its own
                    // connection.
                    ThreadPool.QueueUserWorkItem(delegate { HandleTcpClient(client); });
                }
                catch { return; }
            }
        }

        /// <summary>
        /// Minimal HTTP/1.1 server for the fallback path: reads the whole request, parses method,
        /// path and headers by string search, routes it and writes one JSON response before closing
        /// the connection.
        /// </summary>
        private void HandleTcpClient(TcpClient client)
        {
            // The using closes the connection on every return path, including the early OPTIONS
            // reply.
            using (client)
            {
                try
                {
                    // 3-second timeouts turn a stalled client into an exception that the outer
                    // catch swallows, freeing the pool thread.
                    client.ReceiveTimeout = 3000;
                    client.SendTimeout = 3000;
                    NetworkStream ns = client.GetStream();
                    byte[] buf = new byte[8192];
                    int read = ns.Read(buf, 0, buf.Length);
                    // A connection closed before sending anything gets no reply.
                    if (read <= 0) return;

                    // o corpo pode chegar em outros segmentos: lê até o fim do cabeçalho e o Content-Length
                    MemoryStream recebido = new MemoryStream();
                    recebido.Write(buf, 0, read);
                    while (true)
                    {
                        // The received bytes are rescanned from the start after each read, so a
                        // header split across reads is still found.
                        string cab = System.Text.Encoding.ASCII.GetString(recebido.GetBuffer(), 0, (int)recebido.Length);
                        int fimCab = cab.IndexOf("\r\n\r\n");
                        // Content-Length is searched only inside the header block and must follow
                        // a newline, so the request line and the body cannot match it.
                        System.Text.RegularExpressions.Match tam = System.Text.RegularExpressions.Regex.Match(
                            fimCab >= 0 ? cab.Substring(0, fimCab) : "", @"\nContent-Length:\s*(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        // Reading stops once the header end is known and either no Content-Length
                        // exists or enough bytes arrived; for example a blank line at index 100
                        // with Content-Length 20 needs 100 + 4 + 20 = 124 bytes.
                        if (fimCab >= 0 && (!tam.Success || recebido.Length >= fimCab + 4 + long.Parse(tam.Groups[1].Value))) break;
                        read = ns.Read(buf, 0, buf.Length);
                        // A closed connection ends the loop with whatever arrived so far.
                        if (read <= 0) break;
                        recebido.Write(buf, 0, read);
                    }

                    // Decoded as UTF-8 after the byte loop, so multibyte characters split between
                    // reads stay intact.
                    string req = System.Text.Encoding.UTF8.GetString(recebido.GetBuffer(), 0, (int)recebido.Length);
                    string method = "GET";
                    string path = "/";
                    // From a request line such as "POST /jogar HTTP/1.1" the method becomes POST
                    // and the path /jogar; a request with no space keeps GET and "/".
                    int firstSpace = req.IndexOf(' ');
                    if (firstSpace > 0)
                    {
                        method = req.Substring(0, firstSpace).ToUpperInvariant();
                        int secondSpace = req.IndexOf(' ', firstSpace + 1);
                        if (secondSpace > firstSpace)
                        {
                            path = req.Substring(firstSpace + 1, secondSpace - firstSpace - 1);
                        }
                    }

                    // CORS preflight reply; the private network header answers browsers that ask
                    // before a page calls a loopback address.
                    if (method == "OPTIONS")
                    {
                        byte[] okOptions = System.Text.Encoding.UTF8.GetBytes(
                            "HTTP/1.1 200 OK\r\n" +
                            "Access-Control-Allow-Origin: *\r\n" +
                            "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                            "Access-Control-Allow-Headers: *\r\n" +
                            "Access-Control-Allow-Private-Network: true\r\n" +
                            "Content-Length: 0\r\n" +
                            "Connection: close\r\n\r\n");
                        ns.Write(okOptions, 0, okOptions.Length);
                        return;
                    }

                    // Query string removed and lowercased, so "/Status?x=1" routes as "/status".
                    string rota = path.Split('?')[0].ToLowerInvariant();
                    // The header is found by plain text search across the whole request, and 8 is
                    // the length of "X-Ponte:"; a missing header leaves an empty key.
                    int headerIdx = req.IndexOf("X-Ponte:", StringComparison.OrdinalIgnoreCase);
                    string ponteKey = "";
                    if (headerIdx >= 0)
                    {
                        int end = req.IndexOf("\r\n", headerIdx);
                        if (end > headerIdx)
                        {
                            ponteKey = req.Substring(headerIdx + 8, end - (headerIdx + 8)).Trim();
                        }
                    }

                    // Default reply for any route not matched below.
                    string respJson = "{\"erro\":\"rota desconhecida\"}";
                    int status = 404;

                    string origemTcp = null;
                    // Searching for the preceding CRLF keeps a match on the start of a header
                    // line; 9 is the length of "\r\nOrigin:".
                    int origemIdx = req.IndexOf("\r\nOrigin:", StringComparison.OrdinalIgnoreCase);
                    if (origemIdx >= 0)
                    {
                        int origemFim = req.IndexOf("\r\n", origemIdx + 2);
                        if (origemFim > origemIdx)
                        {
                            origemTcp = req.Substring(origemIdx + 9, origemFim - (origemIdx + 9)).Trim();
                        }
                    }

                    // /chave is checked before the key test because the page uses it to obtain the
                    // key; it is refused only when an Origin header is present and does not match
                    // the server.
                    if (rota == "/chave" && !OrigemPermitida(origemTcp))
                    {
                        respJson = "{\"erro\":\"pedido não autorizado\"}";
                        status = 403;
                    }
                    else if (rota == "/chave")
                    {
                        // The secret is URL-safe base64 or hex, so it can be placed in the JSON
                        // string without escaping.
                        respJson = string.Format("{{\"chave\":\"{0}\"}}", bridgeSecret);
                        status = 200;
                    }
                    else if (!string.IsNullOrEmpty(bridgeSecret) && ponteKey != bridgeSecret && bridgeSecret != "selvavia_offline_key")
                    {
                        // Every route below requires X-Ponte to equal the secret, unless the
                        // secret is empty or equals the literal value named in the condition.
                        respJson = "{\"erro\":\"pedido não autorizado\"}";
                        status = 403;
                    }
                    else if (rota == "/status")
                    {
                        // Reports whether the executable exists in the resolved folder, whether a
                        // matching process runs, and the folder itself.
                        string gameDir = GetGameDir();
                        string exe = Path.Combine(gameDir, "Selvavia.exe");
                        bool running = IsGameRunning();
                        respJson = string.Format(
                            "{{\"jogo_instalado\":{0},\"jogo_rodando\":{1},\"pasta\":\"{2}\"}}",
                            File.Exists(exe) ? "true" : "false",
                            running ? "true" : "false",
                            gameDir.Replace("\\", "\\\\"));
                        status = 200;
                    }
                    else if (AjustesLocais.Eh(rota))
                    {
                        // The body is everything after the first blank line, as decoded above.
                        int hIdxBody = req.IndexOf("\r\n\r\n");
                        string tcpBody = hIdxBody >= 0 ? req.Substring(hIdxBody + 4) : "";
                        respJson = AjustesLocais.Rota(rota, method, tcpBody, out status);
                    }
                    else if (rota == "/conexao/status" || rota == "/conexao/reparar")
                    {
                        bool hostsOk, caOk, portaOk;
                        string ip = Conexao.Verificar(serverUrl, out hostsOk, out caOk, out portaOk);
                        // A repair is attempted only when the hosts or certificate check failed; a
                        // failed port check alone does not trigger it, and the state is verified
                        // again afterwards.
                        if (rota == "/conexao/reparar" && !(hostsOk && caOk))
                        {
                            Conexao.Reparar(ip, hostsOk, caOk);
                            ip = Conexao.Verificar(serverUrl, out hostsOk, out caOk, out portaOk);
                        }
                        respJson = Conexao.Json(ip, hostsOk, caOk, portaOk);
                        status = 200;
                    }
                    else if (rota.StartsWith("/atualizacoes/"))
                    {
                        int stAtu;
                        // Atualizador.Rota returns null for a path it does not handle, which
                        // becomes a 404 here.
                        string rAtu = Atualizador.Rota(rota, method, out stAtu);
                        respJson = rAtu != null ? rAtu : "{\"erro\":\"rota desconhecida\"}";
                        status = rAtu != null ? stAtu : 404;
                    }
                    else if (rota == "/jogar" && method == "POST")
                    {
                        // Old game processes found by the path filter are killed before the new
                        // one starts.
                        KillStaleGameInstances();
                        int bodyIdx = req.IndexOf("\r\n\r\n");
                        string body = bodyIdx >= 0 ? req.Substring(bodyIdx + 4) : "";
                        string gameDir = GetGameDir();
                        string exe = Path.Combine(gameDir, "Selvavia.exe");
                        string playerId = ExtractJsonValue(body, "session");
                        string lang = ExtractJsonValue(body, "idioma");
                        // pt_BR is the default language when the body has no idioma value.
                        if (string.IsNullOrEmpty(lang)) lang = "pt_BR";
                        string accessToken = ExtractJsonValue(body, "access_token");
                        string refreshToken = ExtractJsonValue(body, "refresh_token");

                        // Garantir runs only when the executable exists; a non-empty result is an
                        // error message that blocks the launch with 503.
                        string garante = File.Exists(exe) ? Conexao.Garantir(serverUrl) : "";

                        if (!File.Exists(exe))
                        {
                            respJson = string.Format("{{\"erro\":\"Selvavia.exe não encontrado em {0}\"}}", gameDir.Replace("\\", "\\\\"));
                            status = 404;
                        }
                        else if (garante.Length > 0)
                        {
                            // Quotes and backslashes in the message are escaped so the reply stays
                            // valid JSON.
                            respJson = "{\"erro\":\"" + garante.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
                            status = 503;
                        }
                        else
                        {
                            // The four values are passed through StripArgChars so a space or quote
                            // cannot split the argument; for example session "abc" and idioma
                            // "pt_BR" give ".../abc/lang/pt_BR/access_token/...".
                            string args = string.Format(
                                "/connect:hunt://gameserver." + Pastas.Dominio + "/{0}/lang/{1}/access_token/{2}/refresh_token/{3}",
                                StripArgChars(playerId), StripArgChars(lang), StripArgChars(accessToken), StripArgChars(refreshToken));
                            ProcessStartInfo psi = new ProcessStartInfo();
                            psi.FileName = exe;
                            psi.Arguments = args;
                            psi.WorkingDirectory = gameDir;
                            // UseShellExecute must be false for EnvironmentVariables changes to
                            // reach the child process.
                            psi.UseShellExecute = false;
                            // The child starts with these two variables removed from the inherited
                            // environment.
                            psi.EnvironmentVariables.Remove("SteamAppId");
                            psi.EnvironmentVariables.Remove("SteamGameId");
                            // Aplicar runs before Start because it adjusts the start info; the
                            // watchers below need the started process.
                            VisualSelvavia.Aplicar(psi, gameDir);
                            AjustesLocais.OpcoesPadraoClassic();
                            Process gameProcess = Process.Start(psi);
                            VisualSelvavia.Vigiar(gameProcess, gameDir);
                            VigiaFechamento.Iniciar(gameProcess, serverUrl, accessToken, gameDir, VisualSelvavia.UltimoAtivo);
                            AvisosDoJogo.Iniciar(serverUrl, accessToken, gameDir, IsGameRunning);
                            DiscordPresenca.Iniciar(IsGameRunning);
                            respJson = "{\"ok\":true}";
                            status = 200;
                        }
                    }

                    // The status code is sent in the numeric field; the body length is measured in
                    // UTF-8 bytes.
                    byte[] payload = System.Text.Encoding.UTF8.GetBytes(respJson);
                    string headers = string.Format(
                        "HTTP/1.1 {0} OK\r\n" +
                        "Access-Control-Allow-Origin: *\r\n" +
                        "Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
                        "Access-Control-Allow-Headers: *\r\n" +
                        "Access-Control-Allow-Private-Network: true\r\n" +
                        "Content-Type: application/json; charset=utf-8\r\n" +
                        "Content-Length: {1}\r\n" +
                        "Connection: close\r\n\r\n",
                        status, payload.Length);
                    byte[] headersPayload = System.Text.Encoding.UTF8.GetBytes(headers);
                    ns.Write(headersPayload, 0, headersPayload.Length);
                    ns.Write(payload, 0, payload.Length);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the first candidate folder that contains Selvavia.exe: app folder, app
        /// subfolder, launcher folder, two fixed paths on drive C, then the parent of the app
        /// folder; when none match it still returns the app's game folder so callers can report
        /// where it was expected.
        /// </summary>
        private string GetGameDir()
        {
            string installed = Path.Combine(appDir, "game");
            if (File.Exists(Path.Combine(installed, "Selvavia.exe")))
                return installed;
            installed = Path.Combine(appDir, "Selvavia", "game");
            if (File.Exists(Path.Combine(installed, "Selvavia.exe")))
                return installed;
            installed = Path.Combine(launcherDir, "game");
            if (File.Exists(Path.Combine(installed, "Selvavia.exe")))
                return installed;
            installed = @"C:\Selvavia\game";
            if (File.Exists(Path.Combine(installed, "Selvavia.exe")))
                return installed;
            installed = @"C:\Selvavia\Selvavia\game";
            if (File.Exists(Path.Combine(installed, "Selvavia.exe")))
                return installed;
            // The trailing separator is trimmed so GetDirectoryName returns the real parent; for
            // C:\A\B\ it yields C:\A, not C:\A\B.
            string parent = Path.GetDirectoryName(appDir.TrimEnd(Path.DirectorySeparatorChar));
            if (!string.IsNullOrEmpty(parent))
            {
                installed = Path.Combine(parent, "game");
                if (File.Exists(Path.Combine(installed, "Selvavia.exe")))
                    return installed;
            }
            return Path.Combine(appDir, "game");
        }

        /// <summary>
        /// True when any process named Selvavia other than this one has an executable path
        /// containing "\game\" or the second marker; processes whose path cannot be read are
        /// skipped.
        /// </summary>
        private static bool IsGameRunning()
        {
            try
            {
                Process[] procs = Process.GetProcessesByName("Selvavia");
                for (int i = 0; i < procs.Length; i++)
                {
                    Process p = procs[i];
                    // The launcher itself may carry the same process name, so its own id is
                    // excluded.
                    if (p.Id == Process.GetCurrentProcess().Id) continue;
                    try
                    {
                        // MainModule can throw for protected or exiting processes; the inner catch
                        // skips just that process.
                        string path = p.MainModule.FileName.ToLowerInvariant();
                        if (path.Contains("\\game\\") || path.Contains("thehunter")) return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Kills the same processes that IsGameRunning would count, skipping this process and any
        /// whose path cannot be read.
        /// </summary>
        private static void KillStaleGameInstances()
        {
            try
            {
                Process[] procs = Process.GetProcessesByName("Selvavia");
                for (int i = 0; i < procs.Length; i++)
                {
                    Process p = procs[i];
                    if (p.Id == Process.GetCurrentProcess().Id) continue;
                    try
                    {
                        string path = p.MainModule.FileName.ToLowerInvariant();
                        if (path.Contains("\\game\\") || path.Contains("thehunter"))
                        {
                            p.Kill();
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Blocks on GetContext and queues each request to the thread pool; it ends when the
        /// listener stops listening or GetContext throws.
        /// </summary>
        private void NativeBridgeLoop()
        {
            while (nativeBridgeListener != null && nativeBridgeListener.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = nativeBridgeListener.GetContext();
                    // Each request runs on a pool thread, so a long stream such as audio capture
                    // does not stop new requests.
                    ThreadPool.QueueUserWorkItem(delegate (object state)
                    {
                        HandleNativeBridgeRequest(ctx);
                    });
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Routes one HttpListener request: CORS and preflight first, then /chave, then the key
        /// check, then the route chain; each branch sends its reply and returns, and any unexpected
        /// exception becomes a 500 JSON error.
        /// </summary>
        private void HandleNativeBridgeRequest(HttpListenerContext ctx)
        {
            try
            {
                HttpListenerRequest req = ctx.Request;
                HttpListenerResponse res = ctx.Response;

                // CORS headers are added before any branch so error replies also carry them.
                res.AddHeader("Access-Control-Allow-Origin", "*");
                res.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                res.AddHeader("Access-Control-Allow-Headers", "*");
                res.AddHeader("Access-Control-Allow-Private-Network", "true");

                if (req.HttpMethod == "OPTIONS")
                {
                    res.StatusCode = 200;
                    res.Close();
                    return;
                }

                // AbsolutePath excludes the query string, and the path is lowercased for matching.
                string path = req.Url.AbsolutePath.ToLowerInvariant();
                // A missing header gives null, which never equals a non-empty secret.
                string headerKey = req.Headers["X-Ponte"];

                if (path == "/chave")
                {
                    // Same rule as the TCP path: no Origin header is accepted, a differing one
                    // gets 403.
                    if (!OrigemPermitida(req.Headers["Origin"]))
                    {
                        SendJson(res, 403, "{\"erro\":\"pedido não autorizado\"}");
                        return;
                    }
                    SendJson(res, 200, string.Format("{{\"chave\":\"{0}\"}}", bridgeSecret));
                    return;
                }

                // Every route after this point requires X-Ponte to equal the secret, unless the
                // secret is empty or equals the literal value in the condition.
                if (!string.IsNullOrEmpty(bridgeSecret) && headerKey != bridgeSecret && bridgeSecret != "selvavia_offline_key")
                {
                    SendJson(res, 403, "{\"erro\":\"pedido não autorizado\"}");
                    return;
                }

                // Resolved once per request and shared by the status, launch and audio routes.
                string gameDir = GetGameDir();
                string gameExe = Path.Combine(gameDir, "Selvavia.exe");

                if (path == "/status")
                {
                    bool running = IsGameRunning();
                    string json = string.Format(
                        "{{\"jogo_instalado\":{0},\"jogo_rodando\":{1},\"pasta\":\"{2}\"}}",
                        File.Exists(gameExe) ? "true" : "false",
                        running ? "true" : "false",
                        gameDir.Replace("\\", "\\\\"));
                    SendJson(res, 200, json);
                    return;
                }

                if (AjustesLocais.Eh(path))
                {
                    string body = "";
                    // The body is read only for POST requests that carry one; other methods pass
                    // an empty string.
                    if (req.HttpMethod == "POST" && req.HasEntityBody)
                    {
                        using (StreamReader reader = new StreamReader(req.InputStream, req.ContentEncoding))
                        {
                            body = reader.ReadToEnd();
                        }
                    }
                    int st;
                    string resp = AjustesLocais.Rota(path, req.HttpMethod, body, out st);
                    SendJson(res, st, resp);
                    return;
                }

                if (path == "/conexao/status" || path == "/conexao/reparar")
                {
                    bool hostsOk, caOk, portaOk;
                    string ip = Conexao.Verificar(serverUrl, out hostsOk, out caOk, out portaOk);
                    // Repair only when hosts or certificate checks fail, then verify again so the
                    // reply shows the state after the repair.
                    if (path == "/conexao/reparar" && !(hostsOk && caOk))
                    {
                        Conexao.Reparar(ip, hostsOk, caOk);
                        ip = Conexao.Verificar(serverUrl, out hostsOk, out caOk, out portaOk);
                    }
                    SendJson(res, 200, Conexao.Json(ip, hostsOk, caOk, portaOk));
                    return;
                }

                {
                    // Every remaining path is offered to the updater first; a null reply means it
                    // does not handle the path and routing continues.
                    int stAtu;
                    string rAtu = Atualizador.Rota(path, req.HttpMethod, out stAtu);
                    if (rAtu != null)
                    {
                        SendJson(res, stAtu, rAtu);
                        return;
                    }
                }

                if (path == "/jogar" && req.HttpMethod == "POST")
                {
                    // Fecha qualquer cliente antigo preso antes de abrir o novo (evita o
                    // cliente velho roubar a conexão e exigir fechar-e-reabrir).
                    KillStaleGameInstances();
                    string body = "";
                    // The body is read after the kill step; a missing body gives empty values and
                    // the default language.
                    using (StreamReader reader = new StreamReader(req.InputStream, req.ContentEncoding))
                    {
                        body = reader.ReadToEnd();
                    }
                    string playerId = ExtractJsonValue(body, "session");
                    string lang = ExtractJsonValue(body, "idioma");
                    if (string.IsNullOrEmpty(lang)) lang = "pt_BR";
                    string accessToken = ExtractJsonValue(body, "access_token");
                    string refreshToken = ExtractJsonValue(body, "refresh_token");

                    // Checked before Garantir, so a missing game is reported without touching the
                    // connection setup.
                    if (!File.Exists(gameExe))
                    {
                        SendJson(res, 404, string.Format("{{\"erro\":\"Selvavia.exe não encontrado em {0}\"}}", gameDir.Replace("\\", "\\\\")));
                        return;
                    }

                    // garante a conexão com o servidor antes de abrir o jogo
                    string garante = Conexao.Garantir(serverUrl);
                    if (garante.Length > 0)
                    {
                        SendJson(res, 503, "{\"erro\":\"" + garante.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}");
                        return;
                    }

                    // Same argument format and launch steps as the TCP path.
                    string args = string.Format(
                        "/connect:hunt://gameserver." + Pastas.Dominio + "/{0}/lang/{1}/access_token/{2}/refresh_token/{3}",
                        StripArgChars(playerId), StripArgChars(lang), StripArgChars(accessToken), StripArgChars(refreshToken));
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = gameExe;
                    psi.Arguments = args;
                    psi.WorkingDirectory = gameDir;
                    psi.UseShellExecute = false;
                    psi.EnvironmentVariables.Remove("SteamAppId");
                    psi.EnvironmentVariables.Remove("SteamGameId");
                    VisualSelvavia.Aplicar(psi, gameDir);
                    AjustesLocais.OpcoesPadraoClassic();
                    Process gameProcess = Process.Start(psi);
                    VisualSelvavia.Vigiar(gameProcess, gameDir);
                    VigiaFechamento.Iniciar(gameProcess, serverUrl, accessToken, gameDir, VisualSelvavia.UltimoAtivo);
                    AvisosDoJogo.Iniciar(serverUrl, accessToken, gameDir, IsGameRunning);
                    DiscordPresenca.Iniciar(IsGameRunning);
                    SendJson(res, 200, "{\"ok\":true}");
                    return;
                }

                // Kills every process named Selvavia except this one, with no path filter, unlike
                // KillStaleGameInstances.
                if (path == "/sair" && req.HttpMethod == "POST")
                {
                    Process[] procs = Process.GetProcessesByName("Selvavia");
                    for (int si = 0; si < procs.Length; si++)
                    {
                        Process p = procs[si];
                        if (p.Id == Process.GetCurrentProcess().Id) continue;
                        try { p.Kill(); } catch { }
                    }
                    SendJson(res, 200, "{\"ok\":true}");
                    return;
                }

                // Áudio: o lançador captura o som e o envia na resposta.
                if (path == "/audio-microfone")
                {
                    // Chunked transfer because the stream length is unknown; the capture call
                    // writes into the response until it returns, and the response is closed
                    // afterwards.
                    res.StatusCode = 200;
                    res.ContentType = "application/octet-stream";
                    res.SendChunked = true;
                    AudioSistema.CapturarMicrofone(res.OutputStream, 0);
                    try { res.Close(); } catch { }
                    return;
                }
                if (path == "/audio-sistema")
                {
                    // modo: "jogo" = só o som do jogo; "tudo" = qualquer som do Windows.
                    string modo = req.QueryString["modo"] ?? "jogo";
                    // pid and modoCaptura stay 0 in the default mode until a matching game process
                    // is found.
                    int pid = 0;
                    int modoCaptura = 0;
                    if (modo == "tudo")
                    {
                        // The "tudo" mode passes this process's own id with mode 1.
                        pid = Process.GetCurrentProcess().Id;
                        modoCaptura = 1;
                    }
                    else
                    {
                        // Matches the full executable path exactly, ignoring case, so only the
                        // game from the resolved folder is captured.
                        string gamePath = Path.GetFullPath(gameExe);
                        Process[] procs = Process.GetProcessesByName("Selvavia");
                        for (int ai = 0; ai < procs.Length; ai++)
                        {
                            Process p = procs[ai];
                            if (p.Id == Process.GetCurrentProcess().Id) continue;
                            try
                            {
                                if (string.Equals(p.MainModule.FileName, gamePath, StringComparison.OrdinalIgnoreCase))
                                {
                                    pid = p.Id;
                                    break;
                                }
                            }
                            catch { }
                        }
                        // No matching process means there is nothing to capture, so a 404 error
                        // goes out before the stream starts.
                        if (pid == 0)
                        {
                            SendJson(res, 404, "{\"erro\":\"o jogo nao esta aberto\"}");
                            return;
                        }
                    }
                    res.StatusCode = 200;
                    res.ContentType = "application/octet-stream";
                    res.SendChunked = true;
                    AudioSistema.Capturar(pid, modoCaptura, res.OutputStream, 0);
                    try { res.Close(); } catch { }
                    return;
                }

                if (path == "/sistema/som" && req.HttpMethod == "POST")
                {
                    try
                    {
                        // Opens the Windows Sound control panel applet on a chosen tab; the reply
                        // only reports whether the start call succeeded.
                        Process.Start("control.exe", "mmsys.cpl,,3");
                        SendJson(res, 200, "{\"ok\":true}");
                    }
                    catch (Exception exSom)
                    {
                        // Backslashes and quotes in the exception message are replaced so the JSON
                        // stays valid.
                        SendJson(res, 500, "{\"erro\":\"" + exSom.Message.Replace("\\", "/").Replace("\"", "'") + "\"}");
                    }
                    return;
                }

                // Restream: envia a transmissão ao vivo para as plataformas.
                if (path.StartsWith("/restream/"))
                {
                    // A /restream/ path with no matching method or name leaves this block and ends
                    // in the final 404.
                    try
                    {
                        if (path == "/restream/status")
                        {
                            SendJson(res, 200, Restream.Status());
                            return;
                        }
                        if (path == "/restream/instalar" && req.HttpMethod == "POST")
                        {
                            SendJson(res, 200, Restream.Instalar(serverUrl));
                            return;
                        }
                        if (path == "/restream/iniciar" && req.HttpMethod == "POST")
                        {
                            string rbody = "";
                            using (StreamReader rr = new StreamReader(req.InputStream, req.ContentEncoding))
                            {
                                rbody = rr.ReadToEnd();
                            }
                            int rKbps = 0, rFps = 0;
                            // ExtractJsonValue reads only quoted values, so kbps and fps must
                            // arrive as JSON strings; a failed parse leaves 0.
                            int.TryParse(ExtractJsonValue(rbody, "kbps"), out rKbps);
                            int.TryParse(ExtractJsonValue(rbody, "fps"), out rFps);
                            string rres = Restream.Iniciar(ExtractJsonValue(rbody, "urls"),
                                ExtractJsonValue(rbody, "modo"), rKbps, rFps);
                            // A reply containing an "erro" key is sent as 400, anything else as
                            // 200.
                            SendJson(res, rres.IndexOf("\"erro\"") >= 0 ? 400 : 200, rres);
                            return;
                        }
                        if (path == "/restream/dados" && req.HttpMethod == "POST")
                        {
                            // The request stream is passed straight through; a false result means
                            // no restream is active and maps to 409.
                            bool rok = Restream.Dados(req.InputStream);
                            SendJson(res, rok ? 200 : 409, rok ? "{\"ok\":true}" : "{\"erro\":\"envio nao esta ativo\"}");
                            return;
                        }
                        if (path == "/restream/parar" && req.HttpMethod == "POST")
                        {
                            SendJson(res, 200, Restream.Parar());
                            return;
                        }
                    }
                    catch (Exception exR)
                    {
                        SendJson(res, 500, "{\"erro\":\"" + exR.Message.Replace("\\", "/").Replace("\"", "'") + "\"}");
                        return;
                    }
                }

                // gravação da tela: inicia/envia/para
                if (path.StartsWith("/gravacao/"))
                {
                    // Same pattern as restream: unmatched names fall through to 404, and
                    // exceptions become a 500 with a sanitized message.
                    try
                    {
                        if (path == "/gravacao/iniciar" && req.HttpMethod == "POST")
                        {
                            string grbody = "";
                            using (StreamReader rr = new StreamReader(req.InputStream, req.ContentEncoding))
                            {
                                grbody = rr.ReadToEnd();
                            }
                            string grTitulo = ExtractJsonValue(grbody, "titulo");
                            string grPasta = ExtractJsonValue(grbody, "pasta");
                            // The extension, title and folder are taken from the body as quoted
                            // strings; missing ones arrive as empty strings.
                            SendJson(res, 200, Gravacao.Iniciar(
                                ExtractJsonValue(grbody, "ext"), grTitulo, grPasta));
                            return;
                        }
                        if (path == "/gravacao/dados" && req.HttpMethod == "POST")
                        {
                            // Streams the request body into the active recording; false means none
                            // is running and maps to 409.
                            bool grOk = Gravacao.Escrever(req.InputStream);
                            SendJson(res, grOk ? 200 : 409, grOk ? "{\"ok\":true}" : "{\"erro\":\"nenhuma gravacao em andamento\"}");
                            return;
                        }
                        if (path == "/gravacao/parar" && req.HttpMethod == "POST")
                        {
                            SendJson(res, 200, Gravacao.Parar());
                            return;
                        }
                        if (path == "/gravacao/pasta" && req.HttpMethod == "POST")
                        {
                            string gbody = "";
                            using (StreamReader rr = new StreamReader(req.InputStream, req.ContentEncoding))
                            {
                                gbody = rr.ReadToEnd();
                            }
                            Gravacao.AbrirPasta(ExtractJsonValue(gbody, "pasta"));
                            SendJson(res, 200, "{\"ok\":true}");
                            return;
                        }
                        if (path == "/gravacao/escolher" && req.HttpMethod == "POST")
                        {
                            string gbody = "";
                            using (StreamReader rr = new StreamReader(req.InputStream, req.ContentEncoding))
                            {
                                gbody = rr.ReadToEnd();
                            }
                            string escolhida = Gravacao.Escolher(ExtractJsonValue(gbody, "pasta"));
                            // An empty result means the folder choice was cancelled, reported with
                            // "cancelou"; otherwise the chosen folder is returned as JSON.
                            SendJson(res, 200, escolhida.Length == 0 ? "{\"ok\":true,\"cancelou\":true}" : Gravacao.PastaJson(escolhida));
                            return;
                        }
                        if (path == "/gravacao/padrao" && req.HttpMethod == "POST")
                        {
                            // An empty folder argument asks for the folder JSON with no chosen
                            // path.
                            SendJson(res, 200, Gravacao.PastaJson(""));
                            return;
                        }
                    }
                    catch (Exception exGr)
                    {
                        SendJson(res, 500, "{\"erro\":\"" + exGr.Message.Replace("\\", "/").Replace("\"", "'") + "\"}");
                        return;
                    }
                }

                // Reached by any path not handled above, including wrong methods on known routes.
                SendJson(res, 404, "{\"erro\":\"rota desconhecida\"}");
            }
            catch (Exception ex)
            {
                try
                {
                    // If the response was already closed, this send throws too and the inner catch
                    // drops it.
                    SendJson(ctx.Response, 500, string.Format("{{\"erro\":\"{0}\"}}", ex.Message.Replace("\"", "'")));
                }
                catch { }
            }
        }

        private bool OrigemPermitida(string origem)
        {
            if (string.IsNullOrEmpty(origem)) return true;
            try
            {
                string esperada = new Uri(serverUrl).GetLeftPart(UriPartial.Authority);
                Uri o;
                return Uri.TryCreate(origem, UriKind.Absolute, out o)
                    && string.Equals(o.GetLeftPart(UriPartial.Authority), esperada, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // An unparsable serverUrl refuses every non-empty Origin.
                return false;
            }
        }

        /// <summary>
        /// Writes a complete JSON reply and closes the response, so nothing may be written to it
        /// afterwards.
        /// </summary>
        private static void SendJson(HttpListenerResponse res, int status, string json)
        {
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(json);
            // The length is set in UTF-8 bytes, which can exceed the character count for accented
            // text.
            res.ContentLength64 = buffer.Length;
            res.OutputStream.Write(buffer, 0, buffer.Length);
            res.Close();
        }

        /// <summary>
        /// Finds the first "key" text anywhere in the body and returns the characters between the
        /// next two quotes after its colon; values must be quoted strings, escapes are not decoded,
        /// and any miss returns an empty string.
        /// </summary>
        private static string ExtractJsonValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json)) return "";
            int keyIdx = json.IndexOf("\"" + key + "\"");
            if (keyIdx < 0) return "";
            int colon = json.IndexOf(':', keyIdx);
            if (colon < 0) return "";
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return "";
            int q2 = json.IndexOf('"', q1 + 1);
            if (q2 > q1) return json.Substring(q1 + 1, q2 - q1 - 1);
            return "";
        }

        /// <summary>
        /// Removes all whitespace and double quotes so the value cannot break the command line; for
        /// example "ab c\"d" becomes "abcd", and null or empty gives "".
        /// </summary>
        private static string StripArgChars(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return System.Text.RegularExpressions.Regex.Replace(value, "[\\s\"]", "");
        }

        private static void EncerrarPonteAntiga()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("netstat", "-ano -p TCP");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                string output;
                using (Process p = Process.Start(psi))
                {
                    output = p.StandardOutput.ReadToEnd();
                    // Output is read to the end before waiting, so a full pipe cannot block
                    // netstat; the wait is capped at 5 seconds.
                    p.WaitForExit(5000);
                }
                string[] lines = output.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    // netstat columns are protocol, local address, foreign address, state and PID,
                    // so lines with fewer than five fields are headers or blanks.
                    string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 5) continue;
                    // The port is matched as a suffix of the local address, so both IPv4 and
                    // bracketed IPv6 addresses qualify.
                    if (!parts[1].EndsWith(":" + Pastas.PortaPonte)) continue;
                    if (parts[2] != "0.0.0.0:0") continue;
                    int pid;
                    if (!int.TryParse(parts[4], out pid)) continue;
                    // This process is never killed, even if it already holds the port.
                    if (pid == Process.GetCurrentProcess().Id) continue;
                    using (Process p = Process.GetProcessById(pid))
                    {
                        string name = p.ProcessName.ToLowerInvariant();
                        if (name.StartsWith("python"))
                        {
                            p.Kill();
                            // Waits up to 3 seconds so the port is free before StartNativeBridge
                            // binds it.
                            p.WaitForExit(3000);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first pythonw.exe found in fixed install folders on drive C, then in
        /// per-user install folders, then in each PATH entry; null when none exists.
        /// </summary>
        private static string FindPython()
        {
            string[] candidates = new[]
            {
                @"C:\Python314\pythonw.exe",
                @"C:\Python313\pythonw.exe",
                @"C:\Python312\pythonw.exe",
                @"C:\Python311\pythonw.exe",
                @"C:\Python310\pythonw.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python314\pythonw.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python313\pythonw.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python312\pythonw.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python311\pythonw.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python310\pythonw.exe")
            };

            foreach (string p in candidates)
            {
                if (File.Exists(p)) return p;
            }

            string pathEnv = Environment.GetEnvironmentVariable("PATH") ?? "";
            // PATH entries are split on semicolons and trimmed, and each folder is tested for
            // pythonw.exe in order.
            foreach (string dir in pathEnv.Split(';'))
            {
                string candidate = Path.Combine(dir.Trim(), "pythonw.exe");
                if (File.Exists(candidate)) return candidate;
            }

            return null;
        }

        /// <summary>
        /// Returns the first Edge executable found in the two standard Program Files locations, or
        /// null, which makes FallbackToEdge show its error box.
        /// </summary>
        private static string FindEdge()
        {
            string[] candidates = new[]
            {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
            };
            foreach (string p in candidates)
            {
                if (File.Exists(p)) return p;
            }
            return null;
        }
    }
}
