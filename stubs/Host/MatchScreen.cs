// Stand-in de la pantalla de partido del juego: un UIDocument "MainUIDocument" con los nombres de
// elemento que lee el plugin (marcador, estadísticas, relato, barra de plantilla, incidencias,
// banquillo, carrusel y controles con los menús de cada equipo). No es el juego: quien hace de
// juego (el ejemplo, las pruebas) le dicta el partido con estos métodos. El propio es el local.
using System;
using System.Collections.Generic;
using FM.UI;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace StandIn;

public class MatchScreen
{
    public class Jugador { public string Nombre = "", Num = "", Nota = "6.8"; public bool Amarilla, Roja, Entro; }

    // Sistema 4-4-2: cuadro de cada puesto, texto de la posición y lugar en el campo
    private static readonly string[] Slots = { "GK", "DL", "DCL", "DCR", "DR", "ML", "MCL", "MCR", "MR", "STCL", "STCR" };
    private static readonly string[] Pos = { "POR", "DF", "DF", "DF", "DF", "MC", "MC", "MC", "MC", "DL", "DL" };
    private static readonly float[] X = { .5f, .13f, .36f, .64f, .87f, .13f, .36f, .64f, .87f, .36f, .64f };
    private static readonly float[] Y = { .93f, .76f, .76f, .76f, .76f, .44f, .44f, .44f, .44f, .1f, .1f };
    private static readonly string[] Items = { "Summary", "PassMap", "AveragePositions", "Formation" };

    public readonly UIDocument Doc = new() { name = "MainUIDocument" };
    public readonly string Local, Visitante;
    public readonly List<Jugador> Propios, Rivales;
    public bool BarraRival { get; private set; }
    private readonly VisualElement _root, _statsPanel, _com, _inc, _dugEv, _ctl, _popup, _menuBody, _overview;
    private readonly Label _time, _gl, _gv, _extra, _desc, _subs;
    private readonly List<VisualElement> _bloques = new();
    private readonly Dictionary<string, (string l, string r)> _stats = new();
    private VisualElement? _tile;
    private int _cambios = 5;

    public MatchScreen(string local, string visitante, string[] propios, string[] rivales, string competicion = "Liga de Prueba")
    {
        Local = local; Visitante = visitante;
        Propios = Lista(propios); Rivales = Lista(rivales);
        _root = Doc.rootVisualElement;
        var sb = El("scorebar"); _root.Add(sb);
        sb.Add(_time = L("time", "00:00"));
        sb.Add(L("ClubHomeTeamText", Corto(local))); sb.Add(L("ClubAwayTeamText", Corto(visitante)));
        var tb = El("time-bar"); sb.Add(tb);
        tb.Add(_gl = L("", "0")); tb.Add(L("", "-")); tb.Add(_gv = L("", "0"));
        sb.Add(_extra = L("AdditionalTime", "")); _extra.style.display = DisplayStyle.None;
        foreach (var (b, n) in new[] { ("HomeTeamBadge", local), ("AwayTeamBadge", visitante) })
        { var e = El(b); e.Add(L("primary-text", n)); _root.Add(e); }

        _statsPanel = El("StatsPanel"); _root.Add(_statsPanel);
        _statsPanel.Add(Boton("stats-button", "Estadísticas", AbrirStats));
        _root.Add(_com = El("BindingExpect_MatchCommentary"));

        var barra = El("SquadBar"); _root.Add(barra);
        for (int i = 0; i < Slots.Length; i++) { var b = El("BindingRoot_SquadOverviewPlayerBlock"); _bloques.Add(b); barra.Add(b); }
        barra.Add(_subs = L("data_display-cell-subs", ""));
        Barra();

        _root.Add(_inc = El("Incidents"));
        var dug = El("Dugout"); _root.Add(dug); dug.Add(_desc = L("Description", ""));
        _root.Add(_dugEv = El("DugoutEvents"));
        var pg = El("LatestScoresPage"); pg.AddToClassList("carousel-page"); _root.Add(pg);
        pg.Add(L("", competicion)); pg.Add(L("", "Otros 1-1 Vecinos"));
        _root.Add(_overview = El("pitchStatsView")); _overview.style.display = DisplayStyle.None;

        _ctl = El("MatchControls"); _root.Add(_ctl);
        _ctl.Add(Boton("mc-dug-button", "Banquillo", () => { }));
        _ctl.Add(Boton("mc-toggle-own", "Cambiar equipo", () => { BarraRival = !BarraRival; Barra(); }));
        _ctl.Add(Boton("mc-menu-own", Local, () => Menu(true)));
        _ctl.Add(Boton("mc-menu-rival", Visitante, () => Menu(false)));
        _root.Add(_popup = El("MenuPopup"));
        _root.Add(_menuBody = El("MenuBody"));
    }

    public static string Corto(string club) => club.Substring(0, 3).ToUpperInvariant();

    // ---- lo que dicta el partido ----
    public void Reloj(string t) { _time.text = t; }
    public void Descuento(string t) { _extra.text = t; _extra.style.display = t == "" ? DisplayStyle.None : DisplayStyle.Flex; }
    public void Gol(bool local) { var l = local ? _gl : _gv; l.text = (int.Parse(l.text) + 1).ToString(); }
    public void Relato(string linea) { _com.Insert(0, L("", linea)); }
    public void Banquillo(string t) { _desc.text = t; _dugEv.Insert(0, L("", t)); }
    public void Resumen(bool on) { _overview.style.display = on ? DisplayStyle.Flex : DisplayStyle.None; }
    public void Controles(bool on) { if (on) _root.Add(_ctl); else _ctl.RemoveFromHierarchy(); }
    public void Cerrar() { UnityEngine.Object.Destroy(Doc); }

    public void Stat(string etiqueta, string l, string r) { _stats[etiqueta] = (l, r); Filas(); }

    public void Incidencia(string min, bool local, string p1, string p2 = "", string icono = "game-concepts-goal")
    {
        var row = El("IncidentRow"); if (!local) row.AddToClassList("row-direction-inverted");
        var ic = El("Icon"); ic.AddToClassList(icono);
        row.Add(L("IncidentTime", min)); row.Add(ic); row.Add(L("Player1Name", p1)); row.Add(L("Player2Name", p2));
        if (p2 == "") row[3].style.display = DisplayStyle.None;
        _inc.Add(row);
    }

    public void Tarjeta(bool propio, int i, bool roja = false)
    {
        var j = (propio ? Propios : Rivales)[i];
        if (roja) j.Roja = true; else j.Amarilla = true;
        Barra();
    }

    public void Cambio(bool propio, int i, string nuevo)
    {
        var l = propio ? Propios : Rivales;
        l[i] = new Jugador { Nombre = nuevo, Num = (12 + 5 - _cambios).ToString(), Entro = true };
        if (propio) _cambios--;
        Barra();
    }

    public VisualElement? Buscar(string n) => Buscar(_root, n);
    private static VisualElement? Buscar(VisualElement e, string n)
    {
        if (e.name == n) return e;
        for (int i = 0; i < e.childCount; i++) { var r = Buscar(e[i], n); if (r != null) return r; }
        return null;
    }

    // ---- interior ----
    private static List<Jugador> Lista(string[] noms)
    {
        var l = new List<Jugador>();
        for (int i = 0; i < noms.Length; i++) l.Add(new Jugador { Nombre = noms[i], Num = (1 + i).ToString() });
        return l;
    }

    private static VisualElement El(string n) => new() { name = n };
    private static Label L(string n, string t) => new(t) { name = n };
    private static VisualElement Marca(string n, bool on) { var e = El(n); if (!on) e.style.display = DisplayStyle.None; return e; }
    private static SIButton Boton(string n, string t, Action a) { var b = new SIButton(a) { name = n }; b.Add(L("", t)); return b; }

    private void Barra()
    {
        var js = BarraRival ? Rivales : Propios;
        for (int i = 0; i < _bloques.Count; i++)
        {
            var b = _bloques[i]; var j = js[i]; b.Clear();
            b.Add(L("PosTitleSwitch", Pos[i])); b.Add(L("fm-tactics-shirt-number", j.Num));
            b.Add(L("data_display-cell-standard-small", j.Nombre)); b.Add(L("Background", j.Nota));
            b.Add(L("TextColourSetter", "Bien")); b.Add(Marca("YellowCardVisible", j.Amarilla)); b.Add(Marca("RedCardVisible", j.Roja));
            var c = El("Conditionicon"); c.AddToClassList("condition-ok"); b.Add(c);
        }
        _subs.text = BarraRival ? "" : _cambios + " cambios";
    }

    // El botón de estadísticas abre una baldosa de 600 px con una fila por estadística
    private void AbrirStats()
    {
        if (_tile != null) return;
        _tile = El("StatsTile"); _tile.style.width = 600f; _statsPanel.Add(_tile);
        Filas();
    }

    private void Filas()
    {
        if (_tile == null) return;
        _tile.Clear();
        foreach (var kv in _stats)
        {
            var r = El(kv.Key.Replace(" ", "")); r.AddToClassList("tile-states-stats_row");
            r.Add(L("label", kv.Key)); r.Add(L("home", kv.Value.l)); r.Add(L("away", kv.Value.r));
            _tile.Add(r);
        }
    }

    // Menú de un equipo: cuatro opciones; cada una abre su tarjeta en MenuBody
    private void Menu(bool propio)
    {
        _popup.Clear();
        var items = El("MenuItems"); _popup.Add(items);
        for (int i = 0; i < Items.Length; i++) { int k = i; items.Add(Boton(Items[i], Items[i], () => AbrirTarjeta(propio, k))); }
    }

    private void AbrirTarjeta(bool propio, int i)
    {
        _popup.Clear(); _menuBody.Clear();
        var js = propio ? Propios : Rivales;
        var card = El(Items[i] + "Card"); var body = El("CardBody"); card.Add(body);
        body.Add(L("title-text", i == 3 ? "4-4-2" : Items[i]));
        body.Add(L("text", propio ? Local : Visitante));
        if (i == 1 || i == 2) body.Add(Mapa(i == 1, js));
        if (i == 3) body.Add(Formacion(propio, js));
        body.Add(new Button(() => card.RemoveFromHierarchy()) { name = "close-button", text = "X" });
        _menuBody.Add(card);
    }

    private static VisualElement Mapa(bool pases, List<Jugador> js)
    {
        var pm = new FMPassMapPanel(); var am = new FMAveragePositionsMap();
        VisualElement m = pases ? pm : am;
        var pts = pases ? pm.m_playerDataPoints : am.m_playerDataPoints;
        for (int i = 0; i < js.Count; i++)
        {
            var ic = El("PlayerIcon"); ic.Add(L("KitNumber", js[i].Num)); m.Add(ic);
            var p = new PlayerDataPoint { Position = new Vector2(X[i], Y[i]), Visible = true, VisualElement = ic, IconScale = 1f };
            if (pases) for (int k = 1; k <= 2; k++) p.Passes.Add(new PassData { ReceiverIndex = (i + k) % js.Count, ArrowScale = .5f * k });
            pts.Add(p);
        }
        return m;
    }

    private static VisualElement Formacion(bool propio, List<Jugador> js)
    {
        var ad = El(propio ? "HomeTeamFormationAdaptive" : "AwayTeamFormationAdaptive");
        var campo = El("Pitch"); ad.Add(campo); campo.Add(El("PitchMask"));
        for (int i = 0; i < js.Count; i++)
        {
            var j = js[i]; var b = El(Slots[i]); campo.Add(b);
            b.Add(L("Name", j.Nombre)); b.Add(L("Rating", j.Nota)); b.Add(L("fm-tactics-shirt-number", j.Num));
            b.Add(L("PositionContainer", Pos[i])); b.Add(Marca("YellowCardVisible", j.Amarilla));
            b.Add(Marca("RedCardVisible", j.Roja)); b.Add(Marca("SubVisible", j.Entro));
        }
        return ad;
    }
}
