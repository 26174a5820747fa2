// Stand-in de los dos servidores a los que escribe el plugin: el webhook de Discord y la API de la
// web de resultados en directo. No es ninguno de los dos: guarda en memoria lo que recibe y lo lista.
// Sirve HTTPS en 127.0.0.1:443 con el certificado de SSL_CERT_FILE (y key.pem a su lado; ver setup).
// Uso: dotnet run --project stubs/Servers -- CLAVE [CLAVE…]   (claves aceptadas para publicar)
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class Servidores
{
    private static readonly JsonSerializerOptions Legible = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Main(string[] args)
    {
        var app = Crear(args);
        Console.WriteLine("Stand-in de Discord y de la web de resultados en https://127.0.0.1:443");
        app.Run();
    }

    public static WebApplication Crear(IEnumerable<string> claves)
    {
        var cert = Environment.GetEnvironmentVariable("SSL_CERT_FILE") ?? throw new InvalidOperationException("falta SSL_CERT_FILE");
        var key = Path.Combine(Path.GetDirectoryName(cert)!, "key.pem");
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.SetMinimumLevel(LogLevel.Warning);
        b.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(X509Certificate2.CreateFromPemFile(cert, key))));
        var app = b.Build();

        // Discord: un canal por webhook; cada mensaje con su id numérico
        var canales = new Dictionary<string, List<JsonObject>>();
        long ultimo = 1000;
        List<JsonObject> Canal(string id, string token) { lock (canales) return canales.TryGetValue(id + "/" + token, out var c) ? c : canales[id + "/" + token] = new(); }
        app.MapPost("/api/webhooks/{id}/{token}", async (string id, string token, HttpRequest rq) =>
        {
            var m = new JsonObject { ["id"] = Interlocked.Increment(ref ultimo).ToString(), ["content"] = (await JsonNode.ParseAsync(rq.Body))?["content"]?.GetValue<string>() };
            var c = Canal(id, token); lock (c) c.Add(m);
            return Results.Text(m.ToJsonString(Legible), "application/json");
        });
        app.MapMethods("/api/webhooks/{id}/{token}/messages/{mid}", new[] { "PATCH" }, async (string id, string token, string mid, HttpRequest rq) =>
        {
            var texto = (await JsonNode.ParseAsync(rq.Body))?["content"]?.GetValue<string>();
            var c = Canal(id, token);
            lock (c)
            {
                var m = c.Find(x => (string?)x["id"] == mid);
                if (m == null) return Results.NotFound();
                m["content"] = texto;
                return Results.Text(m.ToJsonString(Legible), "application/json");
            }
        });
        app.MapGet("/api/webhooks/{id}/{token}/messages", (string id, string token) => { var c = Canal(id, token); lock (c) return Results.Text(new JsonArray(c.Select(x => x.DeepClone()).ToArray()).ToJsonString(Legible), "application/json"); });

        // Resultados: el último estado de cada partido publicado con una clave válida
        var validas = new HashSet<string>(claves);
        var partidos = new Dictionary<string, JsonNode>();
        int rechazados = 0;
        app.MapPost("/api_vivo.php", async (HttpRequest rq) =>
        {
            var p = await JsonNode.ParseAsync(rq.Body);
            lock (partidos)
            {
                if (p == null || !validas.Contains((string?)p["clave"] ?? ""))
                {
                    rechazados++;
                    return Results.Text("{\"publicado\":false,\"motivo\":\"clave_invalida\"}", "application/json", statusCode: 403);
                }
                partidos[$"{p["local"]}|{p["visitante"]}"] = p;
            }
            return Results.Text("{\"publicado\":true}", "application/json");
        });
        app.MapGet("/api_vivo.php", () =>
        {
            lock (partidos) return Results.Text(new JsonObject { ["partidos"] = new JsonArray(partidos.Values.Select(x => x.DeepClone()).ToArray()), ["rechazados"] = rechazados }.ToJsonString(Legible), "application/json");
        });
        return app;
    }
}
