/*
 * Before the main window opens, runs a device check against the server. It loads or creates a
 * persistent device id and a P-256 key pair under the user's local application data folder. It
 * registers the id and public key, fetches a nonce, signs it and posts the signature for
 * verification. Main opens MainForm only when the result is authorized and carries a non-blank
 * access token; otherwise it shows the linking code returned at registration. The keys must exist
 * before the public key is read or the nonce is signed, and the code is kept in a static field so
 * Main can show it after the async flow ends.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Net.Http.Json;

class Program
{
    /// <summary>
    /// Set by EjecutarInicioAsync from the registration reply and read by Main for its dialog;
    /// despite the declared type, it can hold null when registration fails or returns no code.
    /// </summary>
    static string codigoVinculacion = "";
    static string accessToken = "";
    /// <summary>
    /// The SERVIDOR_URL variable overrides the default base address, which prefixes all three API
    /// calls and MainForm's page; every appended path starts with "/", so a trailing slash here
    /// yields a double slash.
    /// </summary>
    internal static string urlServidor =
        Environment.GetEnvironmentVariable("SERVIDOR_URL") ?? "https://www.portal-comercio.example";
    /// <summary>
    /// Holds device.json and both key files; MainForm keeps its browser data in a WebView2
    /// subfolder of the same path.
    /// </summary>
    static string carpeta =
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "PritaVik");

    static string archivoDevice = Path.Combine(carpeta, "device.json");
    static string archivoPrivateKey = Path.Combine(carpeta, "private.key");
    static string archivoPublicKey = Path.Combine(carpeta, "public.key");

    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();

        // Blocking here finishes the whole server handshake before any window exists, and
        // Application.Run then runs on the same STA thread.
        var resultado = EjecutarInicioAsync().GetAwaiter().GetResult();

        Console.WriteLine();
        Console.WriteLine("====================================");

        // Repeats the check made at the end of EjecutarInicioAsync; if no code was ever received,
        // the dialog shows "(NULL)" in its place.
        if (!resultado.Autorizado || string.IsNullOrWhiteSpace(resultado.AccessToken))
        {
            MessageBox.Show(
                "Resultado de ConexiónAutorizado: " + resultado.Autorizado +
                "\n\nCódigo de Vinculación: " + (codigoVinculacion ?? "(NULL)") +
                "\n\nContactá al administrador de PritaVik para que habilite la pc con este código.",
                "PritaVik - DEBUG",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // Returns only after MainForm is closed.
        Application.Run(new MainForm(resultado.AccessToken));
    }

    static async Task<ResultadoAutorizacion> EjecutarInicioAsync()
    {
        Console.WriteLine();
        Console.WriteLine("====================================");
        Console.WriteLine("       PritaVik - ETAPA 2");
        Console.WriteLine("====================================");
        Console.WriteLine();

        string deviceId = ObtenerDeviceId();

        Console.WriteLine("DEVICE ID:");
        Console.WriteLine(deviceId);
        Console.WriteLine();

        ObtenerOCrearClaves();

        Console.WriteLine("Clave privada: OK");
        Console.WriteLine("Clave pública: OK");
        Console.WriteLine();

        string publicKey = ObtenerPublicKey();

        Console.WriteLine("PUBLIC KEY:");
        Console.WriteLine(publicKey);
        Console.WriteLine();

        // Registration runs on every start, even with existing keys; on any failure it returns
        // null and the flow still continues to the challenge.
        string codigoAutorizacion = await RegistrarDispositivo(deviceId, publicKey);

        Console.WriteLine();
        Console.WriteLine("====================================");
        Console.WriteLine("DEBUG CODIGO EN EJECUTAR INICIO");
        Console.WriteLine(codigoAutorizacion ?? "(NULL)");

        codigoVinculacion = codigoAutorizacion;

        Console.WriteLine("DEBUG: CODIGO ENCONTRADO:");
        Console.WriteLine(codigoVinculacion);
        Console.WriteLine("====================================");

        string nonce = await ObtenerDesafio();

        // A null or blank nonce ends the flow early but still carries the linking code to the
        // caller.
        if (string.IsNullOrWhiteSpace(nonce))
        {
            Console.WriteLine();
            Console.WriteLine("No se pudo obtener el desafío.");
            return new ResultadoAutorizacion
            {
                Autorizado = false,
                AccessToken = null,
                CodigoAutorizacion = codigoAutorizacion
            };
        }

        Console.WriteLine();
        Console.WriteLine("NONCE RECIBIDO:");
        Console.WriteLine(nonce);

        // The signed message is the nonce itself, so the verification request carries the same
        // value in both its nonce and mensaje fields.
        string mensaje = nonce;

        byte[] firma = Firmar(mensaje);

        // This local check only logs; a mismatch does not stop the signature from being sent.
        Console.WriteLine("Firma verificada localmente: " + (VerificarFirma(mensaje, firma) ? "OK" : "ERROR"));

        Console.WriteLine("Mensaje firmado:");
        Console.WriteLine(mensaje);
        Console.WriteLine();

        string firmaBase64 = Convert.ToBase64String(firma);

        var resultado = await VerificarDispositivo(
            deviceId,
            publicKey,
            nonce,
            mensaje,
            firmaBase64
        );

        // VerificarDispositivo never sets the code, so it is attached here for the success path.
        resultado.CodigoAutorizacion = codigoAutorizacion;

        Console.WriteLine(resultado.Autorizado
            ? "RESULTADO: AUTORIZADO"
            : "RESULTADO: NO AUTORIZADO");

        // The denied result leaves CodigoAutorizacion empty; Main shows the static
        // codigoVinculacion instead.
        if (!resultado.Autorizado || string.IsNullOrWhiteSpace(resultado.AccessToken))
        {
            Console.WriteLine();
            Console.WriteLine("====================================");
            Console.WriteLine(" ACCESO DENEGADO");
            Console.WriteLine("====================================");
            Console.WriteLine();
            Console.WriteLine("Este dispositivo no está autorizado.");
            Console.WriteLine("Contactá al administrador de PritaVik.");
            Console.WriteLine("codigoVinculacion:");
            Console.WriteLine(codigoVinculacion);
            return new ResultadoAutorizacion
            {
                Autorizado = false,
                AccessToken = null
            };
        }

        Console.WriteLine();
        Console.WriteLine("Dispositivo autorizado correctamente.");
        Console.WriteLine("Token de acceso recibido correctamente.");
        Console.WriteLine("Iniciando PritaVik...");
        Console.WriteLine();

        return resultado;
    }

    /// <summary>
    /// Returns null on a non-success status, an "ok" that is missing or false, a missing "nonce",
    /// or any exception. A non-JSON body or a non-boolean "ok" throws and lands in the catch; a
    /// JSON null nonce also yields null.
    /// </summary>
    static async Task<string?> ObtenerDesafio()
    {
        using var client = new HttpClient();

        try
        {
            var respuesta = await client.GetAsync(
                urlServidor + "/test/api/dispositivos/desafio.php"
            );

            // The body is read before the status check so that error responses are logged too.
            string json = await respuesta.Content.ReadAsStringAsync();

            Console.WriteLine();
            Console.WriteLine("DESAFÍO DEL SERVIDOR:");
            Console.WriteLine(json);

            if (!respuesta.IsSuccessStatusCode)
            {
                Console.WriteLine("Error HTTP al obtener desafío.");
                return null;
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("ok", out var okElemento) || !okElemento.GetBoolean())
            {
                Console.WriteLine("El servidor rechazó el desafío.");
                return null;
            }

            if (!root.TryGetProperty("nonce", out var nonceElemento))
            {
                Console.WriteLine("El servidor no devolvió nonce.");
                return null;
            }

            return nonceElemento.GetString();
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("ERROR AL OBTENER DESAFÍO:");
            Console.WriteLine(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Authorization needs both "autorizado" true and a non-blank string "access_token" in the JSON
    /// body. The HTTP status is only logged, so the outcome rests on the body alone. A missing
    /// "autorizado" counts as false; a non-JSON body or a wrongly typed value throws and is caught
    /// as not authorized.
    /// </summary>
    static async Task<ResultadoAutorizacion> VerificarDispositivo(
        string deviceId,
        string publicKey,
        string nonce,
        string mensaje,
        string firma)
    {
        using var client = new HttpClient();

        var datos = new
        {
            device_id = deviceId,
            public_key = publicKey,
            nonce = nonce,
            mensaje = mensaje,
            firma = firma
        };

        string json = JsonSerializer.Serialize(datos);

        using var contenido = new StringContent(
            json,
            Encoding.UTF8,
            "application/json"
        );

        try
        {
            var respuesta = await client.PostAsync(
                urlServidor + "/test/api/dispositivos/verificar.php",
                contenido
            );

            string respuestaTexto = await respuesta.Content.ReadAsStringAsync();

            Console.WriteLine();
            Console.WriteLine("RESPUESTA DEL SERVIDOR:");
            Console.WriteLine("====================================");
            Console.WriteLine("DEBUG CODIGO VINCULACION");
            Console.WriteLine(
                "HTTP STATUS: " +
                ((int)respuesta.StatusCode).ToString()
            );
            Console.WriteLine("RESPUESTA RAW:");
            Console.WriteLine("====================================");
            Console.WriteLine(respuestaTexto);
            Console.WriteLine();

            using var doc = JsonDocument.Parse(respuestaTexto);
            var root = doc.RootElement;

            bool autorizado = false;

            if (root.TryGetProperty("autorizado", out var autorizadoElemento))
            {
                autorizado = autorizadoElemento.GetBoolean();
            }

            if (!autorizado)
            {
                return new ResultadoAutorizacion
                {
                    Autorizado = false,
                    AccessToken = null
                };
            }

            string? accessTokenRecibido = null;

            if (root.TryGetProperty("access_token", out var accessTokenElemento))
            {
                accessTokenRecibido = accessTokenElemento.GetString();
            }

            // An authorized reply without a token is downgraded to not authorized.
            if (string.IsNullOrWhiteSpace(accessTokenRecibido))
            {
                Console.WriteLine("El servidor autorizó el dispositivo pero no devolvió access_token.");

                return new ResultadoAutorizacion
                {
                    Autorizado = false,
                    AccessToken = null
                };
            }

            return new ResultadoAutorizacion
            {
                Autorizado = true,
                AccessToken = accessTokenRecibido
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("ERROR AL VERIFICAR DISPOSITIVO:");
            Console.WriteLine(ex.Message);
            Console.WriteLine();

            return new ResultadoAutorizacion
            {
                Autorizado = false,
                AccessToken = null
            };
        }
    }

    /// <summary>
    /// Reuses the id stored in device.json. An unreadable file, bad JSON, or a blank or missing
    /// DeviceId falls through silently to a new GUID, which overwrites the file. For example,
    /// {"DeviceId":""} produces a new id, so the server then sees a different device.
    /// </summary>
    static string ObtenerDeviceId()
    {
        if (File.Exists(archivoDevice))
        {
            try
            {
                string contenido = File.ReadAllText(archivoDevice);

                var data = JsonSerializer.Deserialize<DeviceData>(contenido);

                if (data != null && !string.IsNullOrWhiteSpace(data.DeviceId))
                {
                    return data.DeviceId;
                }
            }
            catch
            {
            }
        }

        string nuevoDeviceId = Guid.NewGuid().ToString();

        Directory.CreateDirectory(carpeta);

        var nuevoData = new DeviceData
        {
            DeviceId = nuevoDeviceId
        };

        string json = JsonSerializer.Serialize(
            nuevoData,
            new JsonSerializerOptions
            {
                WriteIndented = true
            });

        File.WriteAllText(archivoDevice, json);

        return nuevoDeviceId;
    }

    /// <summary>
    /// Keys are generated when either file is missing; having just one regenerates both, replacing
    /// the pair the server may already hold.
    /// </summary>
    static void ObtenerOCrearClaves()
    {
        // The folder is created before the existence check, so the writes below never fail for
        // lack of it.
        Directory.CreateDirectory(carpeta);

        if (File.Exists(archivoPrivateKey) && File.Exists(archivoPublicKey))
        {
            return;
        }

        // The private key is exported as PKCS#8 and the public key as SubjectPublicKeyInfo; Firmar
        // and VerificarFirma import exactly these formats.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        byte[] privateKey = ecdsa.ExportPkcs8PrivateKey();
        byte[] publicKey = ecdsa.ExportSubjectPublicKeyInfo();

        // With CurrentUser scope only the same Windows user can decrypt the file; under another
        // account Unprotect in Firmar throws.
        byte[] privateKeyCifrada = ProtectedData.Protect(
            privateKey,
            null,
            DataProtectionScope.CurrentUser
        );

        File.WriteAllBytes(archivoPrivateKey, privateKeyCifrada);
        File.WriteAllBytes(archivoPublicKey, publicKey);
    }

    /// <summary>
    /// Throws if public.key is missing, so it must run after ObtenerOCrearClaves; the same Base64
    /// string is sent at registration and verification.
    /// </summary>
    static string ObtenerPublicKey()
    {
        byte[] publicKey = File.ReadAllBytes(archivoPublicKey);

        return Convert.ToBase64String(publicKey);
    }

    /// <summary>
    /// Posts the id and public key and returns the "codigo_vinculacion" string, or null if it is
    /// absent. The HTTP status is not checked. Network errors, a non-JSON body or a non-string code
    /// are caught and also give null.
    /// </summary>
    static async Task<string?> RegistrarDispositivo(string deviceId, string publicKey)
    {

        try
        {
            using var cliente = new HttpClient();

            var datos = new
            {
                device_id = deviceId,
                public_key = publicKey,
                autorizacion_token = "REGISTRATION_TOKEN_PLACEHOLDER"
            };

            Console.WriteLine("Registrando dispositivo...");

            var respuesta = await cliente.PostAsJsonAsync(
                urlServidor + "/test/api/dispositivos/registrar.php",
                datos
            );

            string contenido = await respuesta.Content.ReadAsStringAsync();

            Console.WriteLine();
            Console.WriteLine("RESPUESTA DEL SERVIDOR:");
            Console.WriteLine(contenido);
            Console.WriteLine();

            using var doc = JsonDocument.Parse(contenido);

            var root = doc.RootElement;

            if (root.TryGetProperty("codigo_vinculacion", out var codigo))
            {
                string? codigoTexto = codigo.GetString();

                Console.WriteLine("DEBUG: CODIGO ENCONTRADO:");
                Console.WriteLine(codigoTexto ?? "(NULL)");

                return codigoTexto;
            }

            Console.WriteLine("DEBUG: NO SE ENCONTRO codigo_vinculacion EN EL JSON");

            return null;
        }
        catch (Exception ex)
        {
            Console.WriteLine();
            Console.WriteLine("ERROR AL CONECTAR CON PRITAVIK:");
            Console.WriteLine(ex.Message);
            Console.WriteLine();

            return null;
        }
    }

    /// <summary>
    /// Decrypts the stored private key, imports it and signs the UTF-8 bytes of the message with
    /// SHA-256. The curve comes from the imported key, so ECDsa.Create() needs no curve argument.
    /// </summary>
    static byte[] Firmar(string mensaje)
    {
        byte[] privateKeyCifrada = File.ReadAllBytes(archivoPrivateKey);

        byte[] privateKey = ProtectedData.Unprotect(
            privateKeyCifrada,
            null,
            DataProtectionScope.CurrentUser
        );

        using var ecdsa = ECDsa.Create();

        ecdsa.ImportPkcs8PrivateKey(privateKey, out _);

        byte[] datos = Encoding.UTF8.GetBytes(mensaje);

        // The DER (r, s) sequence is variable length, usually 70 to 72 bytes for P-256, unlike the
        // fixed 64-byte form SignData uses by default.
        return ecdsa.SignData(
            datos,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence
        );
    }

    /// <summary>
    /// Checks a signature against public.key with the same hash and encoding as Firmar, which
    /// confirms that the two key files still form a matching pair.
    /// </summary>
    static bool VerificarFirma(string mensaje, byte[] firma)
    {
        byte[] publicKey = File.ReadAllBytes(archivoPublicKey);

        using var ecdsa = ECDsa.Create();

        ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);

        byte[] datos = Encoding.UTF8.GetBytes(mensaje);

        return ecdsa.VerifyData(
            datos,
            firma,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence
        );
    }

    /// <summary>
    /// Carries the outcome from the verification call to Main; CodigoAutorizacion is filled only on
    /// the missing-nonce and success paths.
    /// </summary>
    class ResultadoAutorizacion
    {
        public bool Autorizado { get; set; }
        public string? AccessToken { get; set; }
        public string? CodigoAutorizacion { get; set; }
    }

    /// <summary>
    /// The shape of device.json; serialized with the property name "DeviceId", which must match on
    /// reading for the id to be reused.
    /// </summary>
    class DeviceData
    {
        public string DeviceId { get; set; } = "";
    }
}
