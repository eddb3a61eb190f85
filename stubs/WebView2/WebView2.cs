// Substituto simples do controle WebView2 da Microsoft (pacote
// Microsoft.Web.WebView2), que precisa do runtime do Edge, ausente nestas
// maquinas. So os tipos e membros que o LauncherForm usa, nos namespaces
// reais. Sem navegador e sem rede: o controle desenha o endereco recebido.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri source;

        // redesenha inteiro ao mudar de tamanho (o texto fica centrado)
        public WebView2() { ResizeRedraw = true; }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment());
            return Task.FromResult(0);
        }

        // guarda o endereco, vira o titulo da "pagina" e redesenha
        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                if (CoreWebView2 != null)
                    CoreWebView2.DocumentTitle = value == null ? "" : value.ToString();
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            string txt = "WebView2 (stand-in): " + (source == null ? "" : source.ToString());
            using (StringFormat f = new StringFormat())
            {
                f.Alignment = StringAlignment.Center;
                f.LineAlignment = StringAlignment.Center;
                e.Graphics.DrawString(txt, Font, Brushes.Gainsboro, ClientRectangle, f);
            }
            base.OnPaint(e);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    }

    // nenhuma pagina roda aqui, entao os eventos nunca disparam
#pragma warning disable 67
    public class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            Settings = new CoreWebView2Settings();
            DocumentTitle = "";
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; internal set; }
        public bool ContainsFullScreenElement { get; internal set; }

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<object> ContainsFullScreenElementChanged;
    }

    public class CoreWebView2PermissionRequestedEventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public string Uri { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs
    {
        public CoreWebView2 NewWindow { get; set; }
        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public class CoreWebView2Deferral { public void Complete() { } }
}
