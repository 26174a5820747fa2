/*
 * Tests what the plugin reads from menus and squad bars on its own. It cycles through both teams'
 * menus, opens each card, hides the card body while reading it and closes it afterwards, storing
 * pass maps, average positions and formations under "vistas". It also checks the rival formation
 * and its substitutions, reading the rival squad by switching the bar and restoring it, and events
 * derived from score, commentary, incident rows and the bar. The checks poll Juego.Data between
 * short runs of frames.
 */
using System.Text.Json;
using StandIn;
using UnityEngine.UIElements;

public class VistasTests
{
    private static JsonElement[] Lista(JsonElement d, string k) => d.GetProperty(k).EnumerateArray().ToArray();

    [Fact]
    public void CicloDeVistasPropiasYRivales()
    {
        var p = Juego.Partido("Norte Unido", "Sur Federal", controles: true);
        bool oculta = false, cerrada = false;
        JsonElement[] vs = { };
        // This runs up to 200 half-second steps, 100 s of game time, until a Formation view (i=3)
        // is stored.
        for (int i = 0; i < 200 && !vs.Any(v => v.GetProperty("i").GetInt32() == 3); i++)
        {
            Juego.Cuadros(0.5);
            // The card body must be seen with display None at least once while it is open.
            if (p.Buscar("CardBody") is { } cb && cb.resolvedStyle.display == DisplayStyle.None) oculta = true;
            var n = vs.Length; vs = Lista(Juego.Data(), "vistas");
            // Once a new view appears, the card must already be closed; if the count does not grow
            // and the card is still open, the test fails.
            if (vs.Length > n) cerrada = p.Buscar("CardBody") == null;
            else if (vs.Length == n && n > 0 && !cerrada) Assert.Fail("la tarjeta leída sigue abierta");
        }
        Assert.True(oculta); Assert.True(cerrada);
        // Both menus (o 1 and 0) must store a pass map for item 1 and average positions for item
        // 2, each with one point per player.
        foreach (var (o, i, tipo) in new[] { (1, 1, "pases"), (1, 2, "pos"), (0, 1, "pases"), (0, 2, "pos") })
        {
            var m = vs.Single(v => v.GetProperty("o").GetInt32() == o && v.GetProperty("i").GetInt32() == i).GetProperty("mapas")[0];
            Assert.Equal(tipo, m.S("tipo"));
            Assert.Equal(11, m.GetProperty("puntos").GetArrayLength());
        }
        var pases = vs.First(v => v.GetProperty("i").GetInt32() == 1).GetProperty("mapas")[0].GetProperty("puntos")[0];
        // For player 0, MatchScreen.Mapa adds receivers (0+1)%11 = 1 and (0+2)%11 = 2 with arrow
        // scales 0.5 and 1.
        Assert.Equal("1:0.5 2:1~1", pases.S("pases"));
        Assert.Equal(11, vs.First(v => v.GetProperty("i").GetInt32() == 3).GetProperty("form")[0].GetProperty("jugadores").GetArrayLength());

        // En la vista general el ciclo no abre nada
        var q = Juego.Partido("Lago Azul", "Río Verde", controles: true);
        q.Resumen(true);
        // With the overview shown, 20 half-second steps, 10 s in total, must open no card and
        // store no view.
        for (int i = 0; i < 20; i++) { Juego.Cuadros(0.5); Assert.Equal(0, q.Buscar("MenuBody")!.childCount); }
        Assert.Equal(0, Juego.Data().GetProperty("vistas").GetArrayLength());
    }

    [Fact]
    public void FormacionDelRivalYSusCambios()
    {
        var p = Juego.Partido("Alto Real", "Bajo Unido", controles: true);
        p.Reloj("01:00");
        Juego.Cuadros(6);
        var v = Lista(Juego.Data(), "formaciones").Single(f => f.S("lado") == "V");
        Assert.Equal("4-4-2", v.S("titulo"));
        Assert.Equal(Juego.Rivales, v.GetProperty("jugadores").EnumerateArray().Select(j => j.S("nombre")));
        p.Cambio(false, 10, "Bravo");
        // The rival substitution must surface only after the /rival request and the frames that
        // follow it.
        Juego.Cuadros(4);
        Juego.Get("/rival");
        Juego.Cuadros(6);
        var ev = Lista(Juego.Data(), "evDer").Single(e => e.S("tipo") == "cambio");
        // "Toledo" is the name expected at rival index 10, the player replaced by Bravo.
        Assert.Equal(("V", "Bravo", "Toledo"), (ev.S("lado"), ev.S("jugador"), ev.S("txt")));
    }

    [Fact]
    public void PlantillaRivalPorLaBarra()
    {
        var p = Juego.Partido("Isla Verde", "Monte Gris", controles: true);
        bool oculta = false;
        // This is 50 frames of 0.1 s, 5 s in total; while the bar shows the rival, its first block
        // must be at opacity 0.
        for (int i = 0; i < 50; i++)
        {
            Engine.Frame(0.1f);
            if (p.BarraRival && p.Buscar("BindingRoot_SquadOverviewPlayerBlock")!.resolvedStyle.opacity == 0f) oculta = true;
        }
        Assert.True(oculta);
        // Afterwards the bar must be back on the own team at full opacity.
        Assert.False(p.BarraRival);
        Assert.Equal(1f, p.Buscar("BindingRoot_SquadOverviewPlayerBlock")!.resolvedStyle.opacity);
        var d = Juego.Data();
        Assert.Equal(Juego.Rivales, d.GetProperty("plantillaRival").GetProperty("jug").EnumerateArray().Select(j => j.S("nombre")));
        Assert.Equal("rival leido (11)", d.S("barraEstado"));
    }

    [Fact]
    public void EventosDerivadosDelMarcadorRelatoYBarra()
    {
        var p = Juego.Partido("Villa Clara", "Cerro Negro");
        p.Reloj("12:00"); Juego.Cuadros(1);
        p.Relato("Ruiz conduce y abre a la banda para Gómez."); Juego.Cuadros(1);
        p.Relato("¡GOL! Gómez la manda al fondo de las mallas."); p.Gol(true); Juego.Cuadros(1);
        p.Tarjeta(true, 4); p.Cambio(true, 9, "Navarro"); Juego.Cuadros(1);
        var ev = Lista(Juego.Data(), "evDer").Select(e => (e.S("min"), e.S("lado"), e.S("tipo"), e.S("jugador"), e.S("txt")));
        // The goal takes minute 13' from clock 12:00 and its assist from the earlier commentary
        // line; the card and substitution come from the bar with side "M", naming Ibarra at index
        // 4 and Herrera at index 9.
        Assert.Equal(new[] { ("13'", "L", "gol", "Gómez", "Asist. Ruiz"), ("13'", "M", "amarilla", "Ibarra", ""), ("13'", "M", "cambio", "Navarro", "Herrera") }, ev);
        // An incident row for the same minute replaces the scorer and assist taken from
        // commentary.
        p.Incidencia("13'", true, "Mora", "Campos"); Juego.Cuadros(1);
        var gol = Lista(Juego.Data(), "evDer")[0];
        Assert.Equal(("Mora", "Asist. Campos"), (gol.S("jugador"), gol.S("txt")));
        // Otro gol local un minuto después y uno en el añadido: cada incidencia nombra el suyo
        p.Reloj("13:30"); p.Gol(true); Juego.Cuadros(1);
        p.Incidencia("14'", true, "Soler"); Juego.Cuadros(2);
        p.Reloj("92:30"); p.Gol(true); Juego.Cuadros(1);
        p.Incidencia("90+3'", true, "Pardo"); Juego.Cuadros(2);
        var goles = Lista(Juego.Data(), "evDer").Where(e => e.S("tipo") == "gol").Select(e => (e.S("min"), e.S("jugador")));
        // Clock 13:30 gives 14' and 92:30 gives 93', even though the incident row for the last
        // goal says 90+3'.
        Assert.Equal(new[] { ("13'", "Mora"), ("14'", "Soler"), ("93'", "Pardo") }, goles);
    }
}
