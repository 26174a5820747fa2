/*
 * Exercises the plugin's local HTTP panel on port 8765 through the Juego helpers. It reads the
 * /data JSON of a live match, the states shown with no interface or no match, /dump, /rival,
 * unknown routes and the HTML page. It checks that the /press and /menu probes work only while
 * debug.txt exists, that a disk copy is written at least every 10 s, and that a new match clears
 * the history. Each test builds its own screen with Juego.Partido and advances frames before
 * reading, so the plugin sees every change first.
 */
using StandIn;
using UnityEngine.UIElements;

public class PanelTests
{
    [Fact]
    public void DataDeUnPartidoEnJuego()
    {
        var p = Juego.Partido("Real Norte", "Atlético Sur", stats: true);
        p.Reloj("23:00"); p.Gol(true); p.Stat("Posesión", "55%", "45%");
        p.Incidencia("13'", true, "Gómez", "Ruiz");
        Juego.Cuadros(6);
        var d = Juego.Data();
        Assert.True(d.GetProperty("live").GetBoolean());
        Assert.Equal("23:00", d.S("reloj")); Assert.Equal(23, d.GetProperty("minuto").GetDouble());
        Assert.Equal("Real Norte", d.S("local")); Assert.Equal("ATL", d.S("visitanteCorto"));
        Assert.Equal((1, 0), (d.GetProperty("gl").GetInt32(), d.GetProperty("gv").GetInt32()));
        var st = d.GetProperty("stats")[0];
        Assert.Equal(("Posesión", "55%", "45%"), (st.S("label"), st.S("l"), st.S("r")));
        // The stats tile is expected to exist after it is read but stay at opacity 0.
        Assert.Equal(0f, p.Buscar("StatsTile")!.resolvedStyle.opacity);
        // History keeps each stat as a pair of numbers: "55%" and "45%" become "[55,45]".
        Assert.Equal("[55,45]", d.GetProperty("historial")[0].GetProperty("s").S("Posesión"));
        var ev = d.GetProperty("eventos")[0];
        Assert.Equal(("13'", "L", "Gómez", "Ruiz"), (ev.S("min"), ev.S("lado"), ev.S("jugador"), ev.S("rel")));
        Assert.Equal("Liga de Prueba", d.GetProperty("paginas")[0].GetProperty("texts")[0].GetString());
    }

    [Fact]
    public void EstadosSinPartido()
    {
        Juego.Cerrar(); Juego.Cuadros(1);
        Assert.Equal("sin interfaz", Juego.Data().S("estado"));
        // A bare document with the expected name but no match elements must give the second state;
        // it is destroyed before the test ends.
        var doc = new UIDocument { name = "MainUIDocument" };
        Juego.Cuadros(1);
        Assert.Equal("no hay partido en pantalla", Juego.Data().S("estado"));
        UnityEngine.Object.Destroy(doc);
    }

    [Fact]
    public void DumpRivalYRutaDesconocida()
    {
        Juego.Partido("Deportivo Este", "Unión Oeste").Reloj("05:00");
        Juego.Cuadros(1);
        var dump = Juego.Get("/dump");
        Assert.Contains("Label #time \"05:00\"", dump.body);
        Assert.Equal((200, "ok"), Juego.Get("/rival"));
        Assert.Equal((404, "no encontrado"), Juego.Get("/nada"));
        var r = new HttpClient().GetAsync("http://127.0.0.1:8765/").Result;
        Assert.Equal("text/html", r.Content.Headers.ContentType!.MediaType);
        Assert.Contains("fetch(\"/data\"", r.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void SondasSoloConDebug()
    {
        // Sin mc-dug-button el plugin no mueve los menús por su cuenta
        var p = Juego.Partido("Racing Alto", "Sporting Bajo", controles: true);
        p.Buscar("mc-dug-button")!.RemoveFromHierarchy();
        var dbg = Path.Combine(Juego.Traza, "debug.txt");
        File.Delete(dbg);
        // With no debug.txt, both probes answer 404, and a frame later nothing has been opened.
        Assert.Equal(404, Juego.Get("/press?n=stats-button").code);
        Assert.Equal(404, Juego.Get("/menu?o=0&i=3").code);
        Juego.Cuadros(1);
        Assert.Null(p.Buscar("StatsTile"));
        Assert.Null(p.Buscar("MenuItems"));
        // An empty debug.txt is enough to enable the probes; each answer repeats the button name
        // or the o,i pair.
        File.WriteAllText(dbg, "");
        try
        {
            Assert.Equal((200, "ok stats-button"), Juego.Get("/press?n=stats-button"));
            Juego.Cuadros(1);
            Assert.NotNull(p.Buscar("StatsTile"));
            Assert.Equal((200, "ok 0,3"), Juego.Get("/menu?o=0&i=3"));
            Juego.Cuadros(1);
            // o=0 with i=3 is expected to open the away team's Formation card, item 3 of the menu.
            Assert.NotNull(p.Buscar("AwayTeamFormationAdaptive"));
        }
        finally { File.Delete(dbg); }
    }

    [Fact]
    public void CopiaEnDiscoCada10s()
    {
        var f = Path.Combine(Juego.Traza, "last.json");
        File.Delete(f);
        Juego.Partido("Castilla Norte", "Levante Sur").Reloj("10:00");
        // 11 s of frames is more than the 10 s interval, so at least one copy must have been
        // written.
        Juego.Cuadros(11);
        Assert.Contains("\"local\":\"Castilla Norte\"", File.ReadAllText(f));
    }

    [Fact]
    public void PartidoNuevoBorraElHistorial()
    {
        var p = Juego.Partido("Ciudad Vieja", "Puerto Nuevo", stats: true);
        p.Stat("Tiros", "2", "1");
        // Four clock minutes at 2 s each are expected to leave at least 4 history entries; the new
        // match must bring that to 0.
        for (int m = 10; m < 14; m++) { p.Reloj($"{m}:00"); Juego.Cuadros(2); }
        Assert.True(Juego.Data().GetProperty("historial").GetArrayLength() >= 4);
        Juego.Partido("Montaña Azul", "Valle Rojo").Reloj("14:00");
        Juego.Cuadros(1);
        var d = Juego.Data();
        Assert.Equal("Montaña Azul", d.S("local"));
        Assert.Equal(0, d.GetProperty("historial").GetArrayLength());
    }
}
