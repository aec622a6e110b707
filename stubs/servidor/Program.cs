// Stand-in for the portal's device server, in memory: it hands out pairing codes and challenges and
// checks each signature for real. POST /admin/habilitar?codigo=X is the administrator's step.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

var app = WebApplication.Create(args);

var dispositivos = new ConcurrentDictionary<string, Dispositivo>();
var nonces = new ConcurrentDictionary<string, bool>();
var habilitados = new ConcurrentDictionary<string, bool>();

// A known device keeps its code; the public key it sends replaces the one held.
app.MapPost("/test/api/dispositivos/registrar.php", (Registro datos) =>
{
    var dispositivo = dispositivos.AddOrUpdate(
        datos.device_id,
        id => new Dispositivo(Aleatorio(4), datos.public_key),
        (id, anterior) => anterior with { PublicKey = datos.public_key });

    return Results.Json(new { codigo_vinculacion = dispositivo.Codigo });
});

app.MapGet("/test/api/dispositivos/desafio.php", () =>
{
    string nonce = Aleatorio(16);
    nonces[nonce] = true;

    return Results.Json(new { ok = true, nonce });
});

// Each nonce is good for one verification, used or not.
app.MapPost("/test/api/dispositivos/verificar.php", (Verificacion datos) =>
{
    bool autorizado =
        nonces.TryRemove(datos.nonce, out _) &&
        datos.mensaje == datos.nonce &&
        dispositivos.TryGetValue(datos.device_id, out var dispositivo) &&
        dispositivo.PublicKey == datos.public_key &&
        habilitados.ContainsKey(dispositivo.Codigo) &&
        FirmaValida(datos);

    return autorizado
        ? Results.Json(new { autorizado = true, access_token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)) })
        : Results.Json(new { autorizado = false });
});

app.MapPost("/admin/habilitar", (string codigo) =>
{
    if (!dispositivos.Values.Any(d => d.Codigo == codigo))
    {
        return Results.NotFound();
    }

    habilitados[codigo] = true;
    return Results.Ok();
});

app.Run();

static string Aleatorio(int bytes)
{
    return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));
}

// The signature is DER over SHA-256 of the nonce's UTF-8 bytes, with the key the device registered.
static bool FirmaValida(Verificacion datos)
{
    try
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(datos.public_key), out _);

        return ecdsa.VerifyData(
            Encoding.UTF8.GetBytes(datos.nonce),
            Convert.FromBase64String(datos.firma),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }
    catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
    {
        return false;
    }
}

record Dispositivo(string Codigo, string PublicKey);

record Registro(string device_id, string public_key);

record Verificacion(string device_id, string public_key, string nonce, string mensaje, string firma);
