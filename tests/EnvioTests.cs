/*
 * Checks what the plugin sends out. It posts goal, correction, half-time and full-time messages to
 * a webhook, and live and final match entries to a results API, both answered by local servers
 * that Srv starts once. Each test writes its config files under Juego.Traza, plays a match with
 * Juego.Cuadros, and polls the servers over HTTP. The finally blocks delete those files, so the
 * next test starts without them. Because sends run on their own threads, the assertions go through
 * Esperar, which keeps frames running while it waits.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

// Webhook de Discord y web de resultados, contra sus stand-in (stubs/Servers) en 127.0.0.1:443
public class EnvioTests
{
    /// <summary>
    /// This is the only key the results server is created with; the third test writes a different
    /// key to get a rejection.
    /// </summary>
    private const string Clave = "0123456789abcdef0123456789abcdef";
    private const string Vivo = "https://live-results.example/api_vivo.php";
    /// <summary>
    /// The static initializer starts the servers once for the class; every test reads Srv first so
    /// they are up before any config file is written.
    /// </summary>
    private static readonly WebApplication Srv = Arrancar();
    private static readonly HttpClient Http = new();
    private static readonly string Hook = Path.Combine(Juego.Traza, "discord_webhook.txt"), ClaveTxt = Path.Combine(Juego.Traza, "clave.txt");

    private static WebApplication Arrancar() { var a = Servidores.Crear(new[] { Clave }); a.StartAsync().Wait(); return a; }
    private static JsonElement Json(string url) => JsonDocument.Parse(Http.GetStringAsync(url).Result).RootElement;
    /// <summary>
    /// This gives null when no published match has that home name; the cast to a nullable type is
    /// what lets FirstOrDefault return null instead of a default JsonElement.
    /// </summary>
    private static JsonElement? Publicado(string local) => Json(Vivo).GetProperty("partidos").EnumerateArray().Cast<JsonElement?>().FirstOrDefault(x => x!.Value.S("local") == local);
    private static int Rechazados() => Json(Vivo).GetProperty("rechazados").GetInt32();

    // Los envíos van en sus hilos, a ritmo real: el juego sigue mientras tanto
    private static void Esperar(Func<bool> ok) { for (int i = 0; i < 150 && !ok(); i++) { Juego.Cuadros(0.1); Thread.Sleep(100); } Assert.True(ok()); }

    /// <summary>
    /// The assist in the expected messages comes from the first commentary line, which names the
    /// passer one second before the goal line and the score change.
    /// </summary>
    private static void Gol(StandIn.MatchScreen p)
    {
        p.Relato("Ruiz conduce y abre a la banda para Gómez."); Juego.Cuadros(1);
        p.Relato("¡GOL! Gómez la manda al fondo de las mallas."); p.Gol(true); Juego.Cuadros(1);
    }

    [Fact]
    public void DiscordRecibeGolCorreccionDescansoYFinal()
    {
        _ = Srv;
        const string canal = "https://discord.com/api/webhooks/7/prueba/messages";
        File.WriteAllText(Hook, "https://discord.com/api/webhooks/7/prueba");
        try
        {
            var p = Juego.Partido("Puerto Real", "Campo Verde");
            p.Reloj("12:00"); Juego.Cuadros(31);
            Gol(p);
            Esperar(() => Json(canal).GetArrayLength() == 1);
            // The clock showed 12:00 when the goal went in, and the message is expected to say
            // 13'.
            Assert.Equal("⚽ 13' Puerto Real: gol de Gómez (Asist. Ruiz). **Puerto Real 1-0 Campo Verde**", Json(canal)[0].S("content"));
            // A later incident row for the same goal must change the first message already sent,
            // not add a new one: exactly three messages remain at the end.
            p.Incidencia("13'", true, "Mora", "Campos"); Juego.Cuadros(1);
            Esperar(() => Json(canal)[0].S("content").Contains("de Mora (Asist. Campos)"));
            foreach (var r in new[] { "46:00", "", "", "86:00", "", "" }) { p.Reloj(r); Juego.Cuadros(1); }
            p.Cerrar(); Juego.Cuadros(15);
            Esperar(() => Json(canal).GetArrayLength() >= 3);
            // This extra 3 s lets a late duplicate arrive, so the exact comparison of m[1..] would
            // catch it.
            Thread.Sleep(3000);
            var m = Json(canal).EnumerateArray().Select(x => x.S("content")).ToArray();
            Assert.Equal(new[] { "⏸️ Descanso. **Puerto Real 1-0 Campo Verde**", "🏁 Final. **Puerto Real 1-0 Campo Verde**" }, m[1..]);
        }
        finally { File.Delete(Hook); }
    }

    [Fact]
    public void ResultadosEnDirectoYFinal()
    {
        _ = Srv;
        File.WriteAllText(ClaveTxt, Clave);
        try
        {
            // 61 s: pasa la clave nueva y cualquier pausa de un rechazo anterior
            var p = Juego.Partido("Bahía Alta", "Sierra Baja");
            p.Reloj("12:00"); Juego.Cuadros(61);
            Gol(p);
            p.Reloj("86:00"); Juego.Cuadros(11);
            // Clock 86:00 is expected to be published as minute 87'.
            Esperar(() => Publicado("Bahía Alta") is { } x && x.S("minuto") == "87'");
            var ev = Publicado("Bahía Alta")!.Value.GetProperty("eventos")[0];
            Assert.Equal(("L", "gol", "Gómez", "Ruiz"), (ev.S("lado"), ev.S("tipo"), ev.S("jugador"), ev.S("asist")));
            Assert.False(Publicado("Bahía Alta")!.Value.GetProperty("fin").GetBoolean());
            p.Cerrar(); Juego.Cuadros(31);
            Esperar(() => Publicado("Bahía Alta")!.Value.GetProperty("fin").GetBoolean());
            // Un partido nuevo sin pasar por otra pantalla: el final del anterior sale con su gol
            p = Juego.Partido("Isla Mayor", "Monte Menor");
            p.Reloj("12:00"); Juego.Cuadros(11);
            Gol(p);
            p.Reloj("86:00"); Juego.Cuadros(11);
            Esperar(() => Publicado("Isla Mayor") is { } x && x.S("minuto") == "87'");
            // Opening a third match, with no screen closed in between, is what has to finish Isla
            // Mayor with fin true and keep its one goal.
            Juego.Partido("Río Claro", "Llano Seco").Reloj("01:00"); Juego.Cuadros(1);
            Esperar(() => Publicado("Isla Mayor")!.Value.GetProperty("fin").GetBoolean());
            var fin = Publicado("Isla Mayor")!.Value;
            Assert.Equal((1, "Gómez"), (fin.GetProperty("gl").GetInt32(), fin.GetProperty("eventos")[0].S("jugador")));
        }
        finally { File.Delete(ClaveTxt); }
    }

    [Fact]
    public void NadaAOtroHostYClaveDesconocidaEnPausa()
    {
        _ = Srv;
        // The hook points to a host that is not Discord; the last assert checks that this channel
        // received nothing.
        File.WriteAllText(Hook, "https://live-results.example/api/webhooks/9/ajeno");
        File.WriteAllText(ClaveTxt, "ffffffffffffffffffffffffffffffff");
        try
        {
            int r0 = Rechazados();
            var p = Juego.Partido("Cabo Norte", "Faro Sur");
            p.Reloj("12:00"); Juego.Cuadros(31);
            Esperar(() => Rechazados() > r0);
            // Sale también lo que ya estaba en cola; después, 60 s sin peticiones aunque el partido cambie
            Thread.Sleep(3000); Juego.Cuadros(1);
            int r1 = Rechazados();
            // Worked numbers: 1 + 47 + 2 one-second frames is 50 s, still inside the 60 s pause,
            // so no new rejection is expected; the 15 frames that follow pass 60 s and allow
            // exactly one.
            for (int m = 13; m < 60; m++) { p.Reloj($"{m}:00"); Juego.Cuadros(1); }
            Gol(p); Thread.Sleep(2500);
            Assert.Equal(r1, Rechazados());
            for (int m = 60; m < 75; m++) { p.Reloj($"{m}:00"); Juego.Cuadros(1); }
            Esperar(() => Rechazados() == r1 + 1);
            p.Reloj("86:00"); Juego.Cuadros(2);
            p.Cerrar(); Juego.Cuadros(31); Thread.Sleep(2500);
            // After the second rejection there are only 2 + 31 = 33 s of frames, below 60 s, so
            // the count must not move.
            Assert.Equal(r1 + 1, Rechazados());
            Assert.Null(Publicado("Cabo Norte"));
            Assert.Equal(0, Json("https://discord.com/api/webhooks/9/ajeno/messages").GetArrayLength());
        }
        finally { File.Delete(Hook); File.Delete(ClaveTxt); }
    }
}
