/*
 * Shows the server's web page in a WebView2 control that fills a maximized window, after the
 * startup check has produced an access token. The constructor only builds the control and
 * subscribes to Load. In the Load handler, the browser engine is started with its own data folder
 * and browser features are turned off. It then navigates to the access page with the token in the
 * query string. Any failure there shows the exception in a dialog and closes the form.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public class MainForm : Form
{
    private readonly WebView2 navegador;
    private readonly string accessToken;

    public MainForm(string token)
    {
        accessToken = token;

        Text = "PritaVik";
        WindowState = FormWindowState.Maximized;
        StartPosition = FormStartPosition.CenterScreen;

        navegador = new WebView2
        {
            Dock = DockStyle.Fill
        };

        Controls.Add(navegador);

        Load += MainForm_Load;
    }

    private async void MainForm_Load(object? sender, EventArgs e)
    {
        try
        {
            string carpetaUsuario = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PritaVik",
                "WebView2"
            );

            // The folder is created first so the engine gets an existing per-user folder under the
            // same root the startup code uses.
            Directory.CreateDirectory(carpetaUsuario);

            var environmentWebView = await CoreWebView2Environment.CreateAsync(userDataFolder: carpetaUsuario);

            // CoreWebView2 is null until this await completes, so the settings below must come
            // after it.
            await navegador.EnsureCoreWebView2Async(environmentWebView);

            navegador.CoreWebView2.Settings.AreDevToolsEnabled = false;
            navegador.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            navegador.CoreWebView2.Settings.IsStatusBarEnabled = false;
            navegador.CoreWebView2.Settings.IsZoomControlEnabled = false;
            navegador.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;

            // Escaping keeps characters such as + or & in the token from splitting or changing the
            // query value.
            string url =
                Program.urlServidor + "/test/acceso/?access_token=" +
                Uri.EscapeDataString(accessToken);

            navegador.CoreWebView2.Navigate(url);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se pudo iniciar PritaVik.\n\n" + ex.ToString(),
                "PritaVik",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
            );

            Close();
        }
    }
}
