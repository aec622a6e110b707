// Stand-in for the WebView2 browser control, which needs Windows and its browser runtime: only the
// members MainForm uses. It renders no page; Navigate shows the address it was given.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public string? UserDataFolder { get; private set; }

        public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2
    {
        private readonly Control control;

        internal CoreWebView2(Control control)
        {
            this.control = control;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public void Navigate(string uri)
        {
            control.Text = uri;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Label
    {
        public WebView2()
        {
            TextAlign = ContentAlignment.MiddleCenter;
        }

        // Stays null until EnsureCoreWebView2Async has run, as in the real control.
        public CoreWebView2? CoreWebView2 { get; private set; }

        // Starts after the caller has yielded, as the real browser does, and fails when it cannot
        // keep its profile in the user data folder.
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            await Task.Yield();
            Directory.CreateDirectory(Path.Combine(environment.UserDataFolder ?? ".", "Perfil"));
            CoreWebView2 = new CoreWebView2(this);
        }
    }
}
