using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

/// <summary>
/// The stand-in device server of stubs/servidor, built and started on a free loopback port.
/// </summary>
public sealed class Servidor : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so Url already holds the chosen port
    /// when the server is started with --urls.
    /// </summary>
    public readonly string Url = "http://127.0.0.1:" + PuertoLibre();
    private readonly Process proceso;

    public Servidor()
    {
        // Climbs four levels from the test output folder, such as tests/bin/Debug/<framework>/, to
        // the folder that holds both tests and stubs.
        string proyecto = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/servidor"));
        // Waits for the build so the dll exists before it is run; the exit code is not checked.
        Ejecutar($"build \"{proyecto}\"").WaitForExit();
        proceso = Ejecutar($"\"{proyecto}/bin/Debug/net10.0/Servidor.dll\" --urls {Url}");

        using var cliente = new HttpClient();
        // Any HTTP response, even an error status, counts as ready. After 101 failed tries about
        // 200 ms apart, the filter is false and the exception fails the fixture.
        for (var intento = 0; ; intento++)
        {
            try
            {
                cliente.GetAsync(Url + "/test/api/dispositivos/desafio.php").GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException) when (intento < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    static Process Ejecutar(string argumentos)
    {
        return Process.Start(new ProcessStartInfo("dotnet", argumentos) { UseShellExecute = false })!;
    }

    public static int PuertoLibre()
    {
        // Port 0 lets the system pick a free port, which is read back and then released for the
        // server to bind.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    public void Dispose()
    {
        proceso.Kill();
    }
}

public class ProgramaTests : IClassFixture<Servidor>
{
    /// <summary>
    /// Every member used below is reached as a non-public static member of this type.
    /// </summary>
    static readonly Type programa = typeof(MainForm).Assembly.GetType("Program")!;
    static readonly string carpeta;

    // Mono takes LocalApplicationData from XDG_DATA_HOME, so Program's static paths land in a
    // temporary folder as long as this runs before Program is first touched.
    static ProgramaTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "pruebas-cliente"));
        // Reading this field is what first touches Program, so its paths come from the variable
        // set on the line above.
        carpeta = (string)Campo("carpeta").GetValue(null)!;
    }

    readonly Servidor servidor;

    public ProgramaTests(Servidor servidor)
    {
        this.servidor = servidor;
        // Set again for each test, since static fields outlive a test and one test points this at
        // a port with no listener.
        Campo("urlServidor").SetValue(null, servidor.Url);
        // The server still remembers earlier devices, but a new folder gives a new device id and
        // so a new code.
        if (Directory.Exists(carpeta))
        {
            Directory.Delete(carpeta, true);
        }
    }

    static object? Llamar(string metodo, params object[] argumentos)
    {
        return programa.GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, argumentos);
    }

    static FieldInfo Campo(string nombre)
    {
        return programa.GetField(nombre, BindingFlags.NonPublic | BindingFlags.Static)!;
    }

    // One start as Main runs it, away from the test thread's context: Autorizado and AccessToken of
    // its result, and the pairing code that Main shows.
    static (bool Autorizado, string? Token, string? Codigo) Iniciar()
    {
        // Task.Run yields the method's return value as an object, which is itself the start task,
        // so it is cast and waited on.
        var tarea = (Task)Task.Run(() => Llamar("EjecutarInicioAsync")).Result!;
        tarea.Wait();
        // The task's result type is not referenced here, so Result, Autorizado and AccessToken are
        // read by name.
        object resultado = tarea.GetType().GetProperty("Result")!.GetValue(tarea)!;
        return ((bool)resultado.GetType().GetProperty("Autorizado")!.GetValue(resultado)!,
            (string?)resultado.GetType().GetProperty("AccessToken")!.GetValue(resultado),
            (string?)Campo("codigoVinculacion").GetValue(null));
    }

    static string Archivo(string nombre)
    {
        return Path.Combine(carpeta, nombre);
    }

    [Fact]
    public void PrimerInicioCreaIdentidadYLosSiguientesLaReusan()
    {
        var deviceId = (string)Llamar("ObtenerDeviceId")!;
        Llamar("ObtenerOCrearClaves");

        Assert.True(Guid.TryParse(deviceId, out _));
        Assert.Contains(deviceId, File.ReadAllText(Archivo("device.json")));
        // Unprotect must succeed with the current user's scope, and the plaintext must differ, so
        // the file holds the key protected, not raw.
        byte[] cifrada = File.ReadAllBytes(Archivo("private.key"));
        byte[] privada = ProtectedData.Unprotect(cifrada, null, DataProtectionScope.CurrentUser);
        Assert.NotEqual(privada, cifrada);
        // Pins the length of the exported public key, so a change of curve or encoding fails here.
        Assert.Equal(91, File.ReadAllBytes(Archivo("public.key")).Length);

        Assert.Equal(deviceId, Llamar("ObtenerDeviceId"));
        Llamar("ObtenerOCrearClaves");
        // Equal bytes show that a second call leaves an existing private key file untouched.
        Assert.Equal(cifrada, File.ReadAllBytes(Archivo("private.key")));
    }

    [Fact]
    public void DeviceJsonCorruptoOVacioDaOtroId()
    {
        var primero = (string)Llamar("ObtenerDeviceId")!;

        File.WriteAllText(Archivo("device.json"), "{ no es json");
        var segundo = (string)Llamar("ObtenerDeviceId")!;

        File.WriteAllText(Archivo("device.json"), "{\"DeviceId\": \"  \"}");
        var tercero = (string)Llamar("ObtenerDeviceId")!;

        // Invalid JSON and a blank id each lead to a fresh id, and the last one is then kept and
        // read back.
        Assert.Equal(3, new[] { primero, segundo, tercero }.Distinct().Count());
        Assert.Equal(tercero, Llamar("ObtenerDeviceId"));
    }

    [Fact]
    public void SinUnaDeLasClavesSeCreanAmbas()
    {
        Llamar("ObtenerOCrearClaves");
        byte[] privada = File.ReadAllBytes(Archivo("private.key"));
        byte[] publica = File.ReadAllBytes(Archivo("public.key"));

        File.Delete(Archivo("public.key"));
        // Losing only public.key must regenerate the pair, not pair an old private key with a new
        // public one.
        Llamar("ObtenerOCrearClaves");

        Assert.NotEqual(privada, File.ReadAllBytes(Archivo("private.key")));
        Assert.NotEqual(publica, File.ReadAllBytes(Archivo("public.key")));
    }

    [Fact]
    public void LaFirmaSeVerificaSoloParaSuMensaje()
    {
        Llamar("ObtenerOCrearClaves");

        var firma = (byte[])Llamar("Firmar", "nonce-1")!;

        Assert.True((bool)Llamar("VerificarFirma", "nonce-1", firma)!);
        // The same signature must fail for any other message.
        Assert.False((bool)Llamar("VerificarFirma", "nonce-2", firma)!);
    }

    [Fact]
    public void InicioNoHabilitadoEsDenegadoYMuestraSuCodigo()
    {
        var primero = Iniciar();
        // The server keeps one code per device id, so a second start shows the same code and, not
        // enabled, gets no token.
        var segundo = Iniciar();

        Assert.False(primero.Autorizado || segundo.Autorizado);
        Assert.Null(primero.Token);
        Assert.NotNull(primero.Codigo);
        Assert.Equal(primero.Codigo, segundo.Codigo);

        // With no server listening there is no code either.
        Campo("urlServidor").SetValue(null, "http://127.0.0.1:" + Servidor.PuertoLibre());
        // Server.PuertoLibre gives a port with nothing listening, so the start fails without a
        // code.
        Assert.Equal((false, null, null), Iniciar());
    }

    [Fact]
    public async Task InicioConElCodigoHabilitadoRecibeToken()
    {
        string? codigo = Iniciar().Codigo;
        using var cliente = new HttpClient();
        (await cliente.PostAsync(servidor.Url + "/admin/habilitar?codigo=" + codigo, null)).EnsureSuccessStatusCode();

        // The first start registered the device and showed its code; once that code is enabled,
        // the same device is authorized.
        var (autorizado, token, _) = Iniciar();

        Assert.True(autorizado);
        Assert.False(string.IsNullOrWhiteSpace(token));
    }

    // Runs the window as Main does. A timer closes each box it shows, keeping its title, and closes
    // the window only when no box was shown, or, noted as "(abierta)", after ten seconds.
    static List<string> Ejecutar(MainForm ventana)
    {
        var cajas = new List<string>();
        var vueltas = 0;
        // A Windows Forms timer ticks on the UI thread inside Application.Run, so it may close
        // forms; 20 ticks of 500 ms make the ten seconds.
        using var reloj = new System.Windows.Forms.Timer { Interval = 500 };
        reloj.Tick += (s, e) =>
        {
            // Copied with ToList because closing a form changes OpenForms during the loop.
            foreach (var caja in Application.OpenForms.Cast<Form>().Where(f => f != ventana).ToList())
            {
                cajas.Add(caja.Text);
                caja.Close();
            }
            if (++vueltas == 20)
            {
                cajas.Add("(abierta)");
                ventana.Close();
            }
            else if (cajas.Count == 0)
            {
                // Once a box has been recorded, only the window closing itself or the twentieth
                // tick ends Run.
                ventana.Close();
            }
        };
        reloj.Start();
        Application.Run(ventana);
        return cajas;
    }

    [Fact]
    public void VentanaNavegaAlPortalConElTokenEscapadoYSinAjustes()
    {
        // The token's +, / and = must reach the address as %2B, %2F and %3D.
        var ventana = new MainForm("a+b/c=");
        var navegador = ventana.Controls.OfType<WebView2>().Single();

        // An empty list means the first tick found no box, half a second after the window's
        // browser start began.
        Assert.Empty(Ejecutar(ventana));

        var ajustes = navegador.CoreWebView2!.Settings;
        // The stub's Navigate writes the address into the control's text, which is where it is
        // read.
        Assert.Equal(servidor.Url + "/test/acceso/?access_token=a%2Bb%2Fc%3D", navegador.Text);
        Assert.False(ajustes.AreDevToolsEnabled || ajustes.AreDefaultContextMenusEnabled || ajustes.IsStatusBarEnabled
            || ajustes.IsZoomControlEnabled || ajustes.AreBrowserAcceleratorKeysEnabled);
    }

    [Fact]
    public void NavegadorQueNoArrancaMuestraErrorYCierraLaVentana()
    {
        // A file where the browser keeps its profile makes its start fail.
        Directory.CreateDirectory(Archivo("WebView2"));
        // An empty file takes the path where the browser would create its profile folder, expected
        // under WebView2 in carpeta.
        File.WriteAllText(Archivo("WebView2/Perfil"), "");
        var ventana = new MainForm("token");
        var navegador = ventana.Controls.OfType<WebView2>().Single();

        // Exactly one box, titled like the window, and no "(abierta)", so the window closed itself
        // after the error.
        Assert.Equal(new[] { ventana.Text }, Ejecutar(ventana));
        Assert.Null(navegador.CoreWebView2);
        Assert.True(ventana.IsDisposed);
    }
}
