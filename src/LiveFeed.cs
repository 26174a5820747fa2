/*
 * Reads the match screen's UI Toolkit tree, builds a JSON snapshot of it, and serves that snapshot
 * over a loopback HttpListener, while also forwarding goals, red cards and results to a Discord
 * webhook and to a live-results endpoint. Tick must run on the Unity main thread: it reads the
 * tree, drives menu and squad-bar automation, updates the event list and publishes the JSON under
 * Lk. The HTTP thread only reads that JSON and sets one-shot request fields (_press, _menu,
 * _wantDump, _rivReq), which the next Tick consumes. Frame and FrameBar re-apply the hiding of
 * card windows and squad-bar blocks while those automated reads run. Three background threads do
 * network work (listener, webhook queue, live poster), and each match change resets the per-match
 * state through ResetVivo, ResetBarra and ResetDiscord.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Logging;
using FM.UI;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace MatchTablets;

public static class LiveFeed
{
    /// <summary>
    /// Every message of this class goes through this one log source.
    /// </summary>
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("MLLive");
    private const int Port = 8765;

    /// <summary>
    /// Guards only _json: Publish swaps it on the game thread and Handle reads it on the listener
    /// thread, so a request always gets one whole snapshot.
    /// </summary>
    private static readonly object Lk = new();
    /// <summary>
    /// What /data returns before the first Tick publishes anything.
    /// </summary>
    private static string _json = "{\"live\":false,\"estado\":\"esperando datos\"}";
    /// <summary>
    /// Filled by Tick with the tree dump that /dump asked for; Handle clears it before asking and
    /// then polls it.
    /// </summary>
    private static string _dump = "";
    /// <summary>
    /// Set by the listener thread to ask Tick for a tree walk; volatile so the game thread sees it
    /// without taking a lock.
    /// </summary>
    private static volatile bool _wantDump;
    /// <summary>
    /// Element name to press, set by /press and cleared by Tick as soon as it reads it, so each
    /// request presses once.
    /// </summary>
    private static volatile string _press = "";
    /// <summary>
    /// Pending "o,i" menu request from /menu, consumed and cleared by the next Tick.
    /// </summary>
    private static volatile string _menu = "";

    private static HttpListener? _http;
    private static Thread? _thr;
    /// <summary>
    /// Set before the listener is opened, so Start runs at most once even if opening fails.
    /// </summary>
    private static bool _started;
    private static string? _dir, _traceDir;
    /// <summary>
    /// Time of the last last.json write; Tick writes again once 10 s have passed.
    /// </summary>
    private static float _lastTrace;

    // Historial del partido: minuto, marcador y estadísticas
    private class Hist { public double M; public int GL, GV; public Dictionary<string, double[]> S = new(); }
    /// <summary>
    /// One sample every half game minute at most, capped at 700 entries with the oldest dropped
    /// first.
    /// </summary>
    private static readonly List<Hist> History = new();
    /// <summary>
    /// Home and away abbreviations joined by "|"; a different key means a new match and triggers
    /// the full reset.
    /// </summary>
    private static string _matchKey = "";
    /// <summary>
    /// -1 means no sample yet, which lets the first valid clock reading add a sample at once.
    /// </summary>
    private static double _lastHistMin = -1;
    // Apertura automática del panel de estadísticas
    private static float _lastOpen;
    /// <summary>
    /// Counts attempts to open the stats panel; none of the reset paths clear it, so the limit of 6
    /// holds for the whole session.
    /// </summary>
    private static int _openTries;
    /// <summary>
    /// Makes the ancestor chain of the first stats row be logged only once.
    /// </summary>
    private static bool _chainLogged;
    // Última formación leída por lado
    private static readonly Dictionary<string, string> _formCache = new();
    private static readonly Dictionary<string, string> _formNoms = new(); // nombre del jugador -> lado
    // Porteros vistos en las formaciones: no cuentan como asistentes
    private static readonly HashSet<string> _arqueros = new();
    // Lista de jugadores por lado de la lectura anterior
    private static readonly Dictionary<string, List<string>> _formPrev = new();
    /// <summary>
    /// Refreshed on every Tick from the scorebar; used to guess a card's side and to match club
    /// names.
    /// </summary>
    private static string _hs = "", _as = ""; // abreviaturas de los dos clubes
    // Lecturas del ciclo por partido y tipo
    private static readonly Dictionary<string, string> _vistas = new();
    /// <summary>
    /// Last write time of index.html in seconds; PageVer refreshes it at most every 5 s, and the
    /// starting value of -100 forces a read on the first call.
    /// </summary>
    private static long _pv;
    private static float _pvAt = -100f;
    /// <summary>
    /// Limits the reflection warning in Mapas to the first map processed.
    /// </summary>
    private static bool _mapLogged;

    // Orden del ciclo: (propio=1 / rival=0, índice del menú)
    private static readonly int[][] Seq = new[] {
        new[]{1,1}, new[]{1,2}, new[]{0,1}, new[]{0,2},
        new[]{1,1}, new[]{1,2}, new[]{0,1}, new[]{0,2},
        new[]{1,1}, new[]{1,2}, new[]{0,1}, new[]{0,2},
        new[]{1,3}, new[]{0,3}
    };
    /// <summary>
    /// _cyc only grows and is taken modulo Seq.Length (14), so the cycle repeats: index 1 (pass
    /// map) and index 2 (position map) of each side come up three times for each single visit to
    /// index 3 (formation). _cycPo and _cycPi hold the side and index of the read in progress.
    /// </summary>
    private static int _cyc, _cycPo, _cycPi;
    /// <summary>
    /// _cycAt spaces openings at least 2 s apart, _cycOpen times the current read (1.2 s settle, 14
    /// s give-up), and _hideUntil keeps card windows hidden for one more second after a close.
    /// </summary>
    private static float _cycAt, _cycOpen, _hideUntil;
    private static string? _cycPend;           // "partido,tipo" a la espera
    // Ventanas de tarjeta que se ocultan mientras dura el ciclo
    private static List<VisualElement>? _cbCache;
    private static volatile bool _hideNow;      // Frame() las oculta en cada cuadro
    private static bool _diagLogged;            // diagnóstico de la ventana (una sola vez)
    /// <summary>
    /// Lets Ciclo log the list of UIDocuments only on its first call.
    /// </summary>
    private static bool _docsLogged;
    /// <summary>
    /// Hiding sets display None, zero opacity, hidden visibility, a 6000 px shift to the left and
    /// ignored picking, on the element and on its direct children only. Showing resets the style
    /// values to StyleKeyword.Null, so the stylesheet decides again. Any exception is swallowed so
    /// that a stale element does not stop the loop that calls this.
    /// </summary>
    private static void HideEl(VisualElement e, bool hide)
    {
        try
        {
            if (hide)
            {
                e.style.display = DisplayStyle.None;
                e.style.opacity = 0f;
                e.style.visibility = Visibility.Hidden;
                e.style.translate = new StyleTranslate(new Translate(-6000f, 0f));
                e.pickingMode = PickingMode.Ignore;
                for (int i = 0; i < e.childCount; i++) { var ch = e[i]; ch.style.opacity = 0f; ch.style.visibility = Visibility.Hidden; ch.pickingMode = PickingMode.Ignore; }
            }
            else
            {
                // StyleKeyword.Null clears the inline value instead of setting a new one, so
                // display, opacity and the other values return to whatever the USS gives.
                e.style.display = StyleKeyword.Null;
                e.style.opacity = StyleKeyword.Null;
                e.style.visibility = StyleKeyword.Null;
                e.style.translate = StyleKeyword.Null;
                e.pickingMode = PickingMode.Position;
                for (int i = 0; i < e.childCount; i++) { var ch = e[i]; ch.style.opacity = StyleKeyword.Null; ch.style.visibility = StyleKeyword.Null; ch.pickingMode = PickingMode.Position; }
            }
        }
        catch { }
    }

    // Se ejecuta en cada cuadro del juego: mientras dura el ciclo, las ventanas
    // de tarjeta se esconden antes de que se pinten
    public static void Frame()
    {
        // _cbCache holds the windows found by the last Ciclo call; until Ciclo runs again, no
        // newly created window is hidden here.
        if (!_hideNow || _cbCache == null) return;
        foreach (var cb in _cbCache) HideEl(cb, true);
    }

    // Cierre de la X: recorre el botón y sus ancestros probando cada forma de
    // pulsarlo y deja constancia en el registro.
    private static void CerrarTarjeta(VisualElement root)
    {
        try
        {
            var bs = new List<VisualElement>();
            // Collects every element named close-button in the main tree, not just the first one.
            FindAll(root, "close-button", bs);
            Log.LogInfo($"cerrar: botones X encontrados = {bs.Count}");
            foreach (var x in bs)
            {
                var nodes = new List<VisualElement>();
                // Candidates are the X's own subtree, then its ancestors up to and including the
                // first whose name ends in "Card", capped at 400 nodes in total.
                Flat(x, nodes);
                for (var p = x.parent; p != null && nodes.Count < 400; p = p.parent)
                {
                    nodes.Add(p);
                    if (p.name != null && p.name.EndsWith("Card")) break;
                }
                // The first candidate that casts to a Button with a clickable gets both a
                // simulated single click and a direct Invoke, each logged on its own, and then the
                // method returns, so any later X buttons are not handled.
                foreach (var n in nodes)
                {
                    Button? bt = null;
                    try { bt = n.TryCast<Button>(); } catch { }
                    if (bt == null || bt.clickable == null) continue;
                    try
                    {
                        var ev = EventBase<ClickEvent>.GetPooled();
                        ev.target = bt.TryCast<IEventHandler>();
                        bt.clickable.SimulateSingleClick(ev, 0);
                        Log.LogInfo($"cerrar: Clickable.SimulateSingleClick en {n.name} ({n.GetIl2CppType().Name})");
                    }
                    catch (Exception e) { Log.LogWarning($"cerrar sim: {e.Message}"); }
                    try
                    {
                        var ev = EventBase<ClickEvent>.GetPooled();
                        ev.target = bt.TryCast<IEventHandler>();
                        bt.clickable.Invoke(ev);
                        Log.LogInfo($"cerrar: Clickable.Invoke en {n.name}");
                    }
                    catch (Exception e) { Log.LogWarning($"cerrar inv: {e.Message}"); }
                    return;
                }
                // sin Button: el primer SIButton hacia arriba
                for (var p = x; p != null; p = p.parent)
                {
                    var sb = p.TryCast<SIButton>();
                    if (sb != null) { sb.Submit(); Log.LogInfo($"cerrar: SIButton {p.name}"); return; }
                }
                // Last resort for this X: a navigation cancel event sent to it. The loop then goes
                // on to the next X.
                try
                {
                    var ev = NavigationEventBase<NavigationCancelEvent>.GetPooled(EventModifiers.None);
                    ev.target = x.TryCast<IEventHandler>();
                    x.SendEvent(ev);
                    Log.LogInfo("cerrar: NavigationCancel");
                }
                catch (Exception e) { Log.LogWarning($"cerrar cancel: {e.Message}"); }
                Log.LogInfo($"cerrar: tipo de la X = {x.GetIl2CppType().FullName}");
            }
        }
        catch (Exception e) { Log.LogWarning($"cerrar: {e.Message}"); }
    }

    /// <summary>
    /// Rotates through Seq, opening one map or formation view at a time with MatchMenu.Choose,
    /// waits for it to settle, stores what Mapas or Formaciones read into _vistas, and closes the
    /// card. Card windows stay hidden while this happens. The return value is always the
    /// comma-joined contents of _vistas, whether or not anything new was read. Passing overview as
    /// true (the pitch stats view is on screen) stops the cycle.
    /// </summary>
    private static string Ciclo(VisualElement root, bool overview)
    {
        // A mc-dug-button anywhere in the main tree is taken as the sign of the match control
        // screen; without it the cycle neither opens nor reads anything.
        bool ctl = FindName(root, "mc-dug-button") != null;
        float now = Time.unscaledTime;

        // Ventanas de tarjeta (CardBody): se buscan en todas las raíces de la escena
        var cbs = new List<VisualElement>();
        bool dl = !_docsLogged; _docsLogged = true;
        // Card windows can sit in UIDocuments other than MainUIDocument, so every document in the
        // scene is searched.
        foreach (var d in UnityEngine.Object.FindObjectsOfType<UIDocument>())
        {
            if (d.rootVisualElement == null) continue;
            if (dl) Log.LogInfo($"UIDocument: {d.name} hijos={d.rootVisualElement.childCount} orden={d.sortingOrder}");
            FindAll(d.rootVisualElement, "CardBody", cbs);
        }
        var win = cbs.Count>0?cbs[0]:null; // primera ventana, para el diagnóstico
        // onMaps is true while a read is pending or within the second after a close. Hiding also
        // needs the control screen and no overview; otherwise every window found is explicitly
        // shown again.
        bool onMaps = _cycPend != null || now < _hideUntil;
        _cbCache = cbs;
        bool wantHide = onMaps && ctl && !overview;
        _hideNow = wantHide;
        foreach (var cb in cbs) { try { HideEl(cb, wantHide); } catch { } }

        // Leaving the control screen or entering the overview drops any pending read, so a new
        // cycle step starts fresh once the screen returns.
        if (!ctl || overview)
        {
            if (_cycPend != null) _cycPend = null;
            return string.Join(",", _vistas.Values);
        }

        // Sin lectura pendiente: abro la siguiente vista del ciclo
        if (_cycPend == null)
        {
            // A new view opens only when MatchMenu is not busy and more than 2 s have passed since
            // the last open or close.
            if (!MatchMenu.Busy && now - _cycAt > 2.0f)
            {
                // Example: with _cyc = 12, Seq[12] = {1,3}, so the own formation is opened and the
                // pending key becomes "1,3"; _cyc becomes 13, pointing at the rival formation
                // next.
                var s = Seq[_cyc % Seq.Length]; _cyc++;
                _cycPo = s[0]; _cycPi = s[1];
                _cycPend = $"{s[0]},{s[1]}";
                try { MatchMenu.Choose(s[0]==1, s[1]); }
                catch (Exception e) { Log.LogWarning($"ciclo: {e.Message}"); _cycPend = null; }
                _cycAt = now; _cycOpen = now;
                // Hiding starts in this same tick instead of waiting for the next Ciclo call.
                _hideNow = true;
            }
        }
        else
        {
            // Waits 1.2 s after opening so the view has time to fill before it is read.
            if (!MatchMenu.Busy && now - _cycOpen > 1.2f)
            {
                string pj;
                if (_cycPi == 3) pj = "";                 // la formación no trae mapa
                else
                {
                    pj = Mapas(root);
                    // solo vale si está el mapa del tipo pedido
                    if (!pj.Contains(_cycPi == 1 ? "\"tipo\":\"pases\"" : "\"tipo\":\"pos\"")) pj = "";
                }
                // Called with empty club names, so a card's side can only come from the
                // HomeTeam/AwayTeam containers or from the abbreviation prefix check; the call
                // also updates _formCache, _formNoms and the substitution tracking.
                string fm = _cycPi == 3 ? Formaciones(root, "", "") : "";
                bool got = pj.Length > 0 || fm.Length > 0;
                // Logs the resolved style of the first window once, on the first read that returns
                // data.
                if (!_diagLogged && got && win != null)
                {
                    _diagLogged = true;
                    Log.LogInfo($"diag ventana: display={win.resolvedStyle.display} opacity={win.resolvedStyle.opacity} visib={win.resolvedStyle.visibility} hijos={win.childCount} w={(int)win.worldBound.width}");
                }
                // Con datos se guarda; a los 14 s sin ellos se da por perdida
                if (got || now - _cycOpen > 14.0f)
                {
                    // Example entry for key "1,2": {"o":1,"i":2,"t":<ms>,"mapas":[...],"form":[]};
                    // a later good read of the same key replaces it.
                    if (got) _vistas[_cycPend!] = $"{{\"o\":{_cycPo},\"i\":{_cycPi},\"t\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},\"mapas\":[{pj}],\"form\":[{fm}]}}";
                    // The card is closed both after a good read and after the 14 s timeout, so the
                    // cycle never stays stuck on one view.
                    CerrarTarjeta(root);

                    // Clearing the pending key and setting _cycAt makes the next view wait 2 s,
                    // and _hideUntil keeps the windows hidden during the close.
                    _cycPend = null; _cycAt = now; _hideUntil = now + 1f;
                }
            }
        }
        // Lo que se ha visto hasta ahora, por partido y tipo
        return string.Join(",", _vistas.Values);
    }

    public static void Start()
    {
        if (_started) return; _started = true;
        try
        {
            // The plugin's own folder; index.html is served from its "live" subfolder.
            _dir = Path.GetDirectoryName(typeof(LiveFeed).Assembly.Location);
            // Folder under the user's Documents that holds last.json and the optional debug.txt,
            // discord_webhook.txt and clave.txt.
            _traceDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                     "Sports Interactive", "Football Manager 27", "ML_Live");
            _http = new HttpListener();
            _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _http.Start();
            // A background thread, so the listener loop does not keep the process alive on exit.
            _thr = new Thread(Serve) { IsBackground = true, Name = "ML-Live" };
            _thr.Start();
            Log.LogInfo($"Panel en vivo: http://127.0.0.1:{Port}/");
        }
        catch (Exception e) { Log.LogError($"No se pudo abrir el panel en vivo: {e.Message}"); }
    }

    /// <summary>
    /// Serves requests one at a time. GetContext blocks until a request arrives, and any exception
    /// from it (such as the listener closing) ends the loop. A failure while handling aborts only
    /// that response.
    /// </summary>
    private static void Serve()
    {
        while (_http != null && _http.IsListening)
        {
            HttpListenerContext? c = null;
            try { c = _http.GetContext(); }
            catch { break; }
            try { Handle(c); }
            catch { try { c.Response.Abort(); } catch { } }
        }
    }

    private static void Handle(HttpListenerContext c)
    {
        // Routing goes by path only; the query string matters only for /press and /menu.
        var path = c.Request.Url!.AbsolutePath;
        byte[] body; string ct = "text/plain; charset=utf-8"; int code = 200;
        if (path == "/data")
        {
            // Only the string reference is taken under the lock; encoding happens outside it.
            string j; lock (Lk) j = _json;
            body = Encoding.UTF8.GetBytes(j); ct = "application/json; charset=utf-8";
        }
        else if (path == "/dump")
        {
            // Clears the buffer and asks Tick for a walk, then polls 60 times at 50 ms, up to
            // about 3 s; if Tick has not filled the buffer by then, the reply is "sin datos".
            _dump = ""; _wantDump = true;
            for (int i = 0; i < 60 && _dump == ""; i++) Thread.Sleep(50);
            _wantDump = false;
            body = Encoding.UTF8.GetBytes(_dump == "" ? "sin datos" : _dump);
        }
        else if (path == "/press" && File.Exists(Path.Combine(_traceDir??"","debug.txt")))
        {
            // sonda: pulsa el botón con ese nombre (solo con debug.txt presente)
            var nm = c.Request.QueryString["n"] ?? "";
            // Only stores the name; the next Tick looks it up and submits its nearest SIButton.
            _press = nm; body = Encoding.UTF8.GetBytes("ok " + _press);
        }
        else if (path == "/rival")
        {
            // Sets the rival re-read flag; RivalShot acts on it once the control screen allows.
            PedirRival(); body = Encoding.UTF8.GetBytes("ok");
        }
        else if (path == "/menu" && File.Exists(Path.Combine(_traceDir??"","debug.txt")))
        {
            // sonda manual: propio (1) o rival (0) y el índice del menú
            _menu = (c.Request.QueryString["o"] ?? "1") + "," + (c.Request.QueryString["i"] ?? "1");
            body = Encoding.UTF8.GetBytes("ok " + _menu);
        }
        else if (path == "/" || path == "/index.html")
        {
            var f = Path.Combine(_dir ?? "", "live", "index.html");
            if (File.Exists(f)) { body = File.ReadAllBytes(f); ct = "text/html; charset=utf-8"; }
            else { body = Encoding.UTF8.GetBytes("Falta live\\index.html junto al plugin."); code = 404; }
        }
        else { body = Encoding.UTF8.GetBytes("no encontrado"); code = 404; }

        c.Response.StatusCode = code;
        c.Response.ContentType = ct;
        // no-store keeps the page from getting a cached snapshot on each poll, and the wildcard
        // origin lets a page served from elsewhere read the JSON.
        c.Response.Headers["Cache-Control"] = "no-store";
        c.Response.Headers["Access-Control-Allow-Origin"] = "*";
        c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length);
        // Closing the output stream completes the response and sends it to the client.
        c.Response.OutputStream.Close();
    }

    // ------- lectura del escenario -------

    internal static VisualElement? Root()
    {
        // Returns the root of the first UIDocument named MainUIDocument that has one, or null when
        // the match UI is not loaded.
        foreach (var d in UnityEngine.Object.FindObjectsOfType<UIDocument>())
            if (d.rootVisualElement != null && d.name == "MainUIDocument")
                return d.rootVisualElement;
        return null;
    }

    /// <summary>
    /// Depth-first, pre-order: returns the element itself or the first match among its descendants,
    /// checking children in index order.
    /// </summary>
    internal static VisualElement? FindName(VisualElement e, string n)
    {
        if (e.name == n) return e;
        for (int i = 0; i < e.childCount; i++)
        {
            var r = FindName(e[i], n);
            if (r != null) return r;
        }
        return null;
    }

    /// <summary>
    /// Keeps descending below a match, so nested elements with the same name are collected as well.
    /// </summary>
    private static void FindAll(VisualElement e, string n, List<VisualElement> res)
    {
        if (e.name == n) res.Add(e);
        for (int i = 0; i < e.childCount; i++) FindAll(e[i], n, res);
    }

    /// <summary>
    /// Stops descending at a match, so an element inside another one with the same class is not
    /// collected on its own.
    /// </summary>
    private static void CollectClass(VisualElement e, string cls, List<VisualElement> res)
    {
        if (e.ClassListContains(cls)) { res.Add(e); return; }
        for (int i = 0; i < e.childCount; i++) CollectClass(e[i], cls, res);
    }

    // Visible = él y todos sus ancestros con algo para mostrar (los paneles ocultos llegan a ancho 0)
    internal static bool Shown(VisualElement e)
    {
        // Only display None counts as hidden, so opacity or visibility changes alone do not make
        // this false; the size check catches panels that collapse to zero width.
        for (var p = e; p != null; p = p.parent)
            if (p.resolvedStyle.display == DisplayStyle.None) return false;
        return e.worldBound.width > 1f && e.worldBound.height > 1f;
    }

    private static string? TextOf(VisualElement e)
    {
        try
        {
            // Only TextElement instances with non-empty text give a value; a failed cast gives
            // null rather than an exception.
            var te = e.TryCast<TextElement>();
            if (te != null && !string.IsNullOrEmpty(te.text)) return te.text;
        }
        catch { }
        return null;
    }

    // Los textos llegan con marcado entre < > (color/estilo): se quita
    private static string Clean(string s)
    {
        // Example: "<b>2</b>\n" becomes "2"; line breaks turn into spaces before trimming.
        s = Regex.Replace(s, @"<[^>]*>", "");
        return s.Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>
    /// Pre-order: a parent's text comes before its children's. With skipHidden set, a display None
    /// element prunes its whole subtree.
    /// </summary>
    private static void Texts(VisualElement e, List<string> res, bool skipHidden)
    {
        if (skipHidden && e.resolvedStyle.display == DisplayStyle.None) return;
        var t = TextOf(e);
        if (t != null) { t = Clean(t); if (t.Length > 0) res.Add(t); }
        for (int i = 0; i < e.childCount; i++) Texts(e[i], res, skipHidden);
    }

    /// <summary>
    /// Joins every cleaned text of the subtree with spaces, so a label and its value come out as
    /// one string; a null element or no text gives "".
    /// </summary>
    private static string One(VisualElement? e, bool skipHidden = false)
    {
        if (e == null) return "";
        var l = new List<string>(); Texts(e, l, skipHidden);
        return l.Count > 0 ? string.Join(" ", l) : "";
    }

    // Clases game-concepts-* (iconos de la acción) de todo el subárbol
    private static void IconClasses(VisualElement e, List<string> res)
    {
        // Collects class names starting with "game-concepts-" from the whole subtree, without
        // duplicates and in the order found; a failure reading one element's classes still lets
        // its children be walked.
        try
        {
            var cl = new Il2CppSystem.Collections.Generic.List<string>(e.GetClasses());
            for (int i = 0; i < cl.Count; i++)
            {
                var s = cl[i];
                if (s.StartsWith("game-concepts-") && !res.Contains(s)) res.Add(s);
            }
        }
        catch { }
        for (int i = 0; i < e.childCount; i++) IconClasses(e[i], res);
    }

    /// <summary>
    /// Returns true at the first element in pre-order whose class list contains c.
    /// </summary>
    private static bool HasClassDeep(VisualElement e, string c)
    {
        if (e.ClassListContains(c)) return true;
        for (int i = 0; i < e.childCount; i++) if (HasClassDeep(e[i], c)) return true;
        return false;
    }

    // Escape JSON a mano
    private static string J(string? s)
    {
        // Returns a quoted JSON string; null becomes "". Carriage returns are dropped and other
        // control characters below 32, tab included, become spaces. Non-ASCII characters are
        // passed through and become UTF-8 when the body is encoded.
        if (s == null) return "\"\"";
        var sb = new StringBuilder("\"");
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': break;
                default:
                    if (ch < 32) sb.Append(' ');
                    else sb.Append(ch);
                    break;
            }
        }
        return sb.Append('"').ToString();
    }

    // Los números llegan "36%", "2-1", "3 trail": el primer número que haya
    private static double ParseNum(string s)
    {
        // Examples: "36%" gives 36, "2-1" gives 2 (the first match starts at the "2"), "1,5" gives
        // 1.5 because a comma is read as the decimal point, and text with no digits gives NaN,
        // which callers use to skip the value.
        if (string.IsNullOrEmpty(s)) return double.NaN;
        var m = Regex.Match(s, @"-?\d+(?:[.,]\d+)?");
        if (!m.Success) return double.NaN;
        return double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : double.NaN;
    }

    // "45:00" / "93:02" -> minutos con decimales. -1 si no hay (descanso, fin, previa)
    private static double ParseClock(string s)
    {
        // Example: "93:02" gives 93 + 2/60, about 93.033; text with no "digits:digits" gives -1,
        // which Tick treats as no running clock.
        var m = Regex.Match(s ?? "", @"(\d+):(\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value) / 60.0 : -1;
    }

    // Recorrido completo (solo para /dump)
    private static void Walk(VisualElement e, int depth, StringBuilder sb)
    {
        // Indents one space per level and stops at depth 60; elements with display None are marked
        // "(oculto)".
        if (depth > 60) return;
        sb.Append(' ', depth);
        sb.Append(e.GetType().Name);
        if (!string.IsNullOrEmpty(e.name)) sb.Append(" #").Append(e.name);
        var t = TextOf(e);
        if (t != null) sb.Append(" \"").Append(Clean(t)).Append('"');
        if (e.resolvedStyle.display == DisplayStyle.None) sb.Append(" (oculto)");
        sb.AppendLine();
        for (int i = 0; i < e.childCount; i++) Walk(e[i], depth + 1, sb);
    }

    // Si ya hay filas de estadísticas, su baldosa queda transparente; si no, se
    // abre el panel de estadísticas (como mucho 6 intentos, uno cada 4 s)
    private static void EnsureStatsOpen(VisualElement root, List<VisualElement> rows)
    {
        // With rows present, climbs from the first row while the ancestor is narrower than 1000 px
        // and makes the widest such ancestor transparent and unclickable, unless it is
        // stats-button itself. Without rows, it tries to open the panel through stats-button.
        if (rows.Count > 0)
        {
            try
            {
                VisualElement? baldosa = null;
                for (var p = rows[0]; p != null && p.worldBound.width < 1000; p = p.parent) baldosa = p;
                if (baldosa != null && baldosa.name != "stats-button")
                {
                    baldosa.style.opacity = 0f;
                    baldosa.pickingMode = PickingMode.Ignore;
                }
            }
            catch { }
            if (!_chainLogged)
            {
                _chainLogged = true;
                var sb = new StringBuilder("Cadena de la fila de stats: ");
                // Logs name, classes and size of every ancestor of the first row, once per
                // session.
                for (var p = rows[0]; p != null; p = p.parent)
                    sb.Append($"[{p.name}|{string.Join(".", p.GetClasses())}|{(int)p.worldBound.width}x{(int)p.worldBound.height}] < ");
                Log.LogInfo(sb.ToString());
            }
            return;
        }
        // At most 6 attempts, 4 s apart, and only while stats-button exists and is displayed with
        // a real size.
        if (_openTries >= 6 || Time.unscaledTime - _lastOpen < 4f) return;
        var b = FindName(root, "stats-button");
        if (b == null || !Shown(b)) return;
        _lastOpen = Time.unscaledTime; _openTries++;
        try
        {
            // Submit on the nearest SIButton at or above the button; only when none exists is a
            // ClickEvent sent to the element itself.
            for (var p = b; p != null; p = p.parent)
            {
                var sb = p.TryCast<SIButton>();
                if (sb != null) { sb.Submit(); Log.LogInfo($"Panel en vivo: abro el panel de estadisticas (intento {_openTries})"); return; }
            }
            // el propio elemento puede ser el clicable
            var ce = EventBase<ClickEvent>.GetPooled();
            ce.target = b.TryCast<IEventHandler>();
            b.SendEvent(ce);
            Log.LogInfo("Panel en vivo: clic simulado en stats-button");
        }
        catch (Exception e) { Log.LogWarning($"stats-button: {e.Message}"); }
    }

    /// <summary>
    /// Builds one snapshot: handles pending HTTP requests, reads scoreboard, stats, formations,
    /// maps and events, runs the bar, Discord and live-results updates, then publishes the JSON and
    /// writes last.json every 10 s. With no UI or no scorebar, Discord and the live poster are told
    /// the match is off so their off-screen timers run.
    /// </summary>
    public static void Tick()
    {
        if (!_started) return;

        var root = Root();
        if (root == null)
        {
            DiscordTick(false, "", "", 0, 0, -1);
            VivoTick(false, "", "", 0, 0, -1);
            Publish("{\"live\":false,\"estado\":\"sin interfaz\"}");
            return;
        }
        if (!string.IsNullOrEmpty(_menu))
        {
            // The request is cleared before it is used, so a value that fails to parse is logged
            // once and not retried.
            var m=_menu.Split(',');_menu="";
            try{MatchMenu.Choose(m[0]=="1",int.Parse(m[1]));Log.LogInfo($"menu {m[0]},{m[1]}");}
            catch(Exception e){Log.LogWarning($"menu: {e.Message}");}
        }

        if (!string.IsNullOrEmpty(_press))
        {
            // Copied and cleared first, so a press that throws is not repeated on the next Tick.
            var nm = _press; _press = "";
            try
            {
                var el = FindName(root, nm);
                if (el != null)
                {
                    for (var p = el; p != null; p = p.parent)
                    {
                        var sb = p.TryCast<SIButton>();
                        if (sb != null) { sb.Submit(); Log.LogInfo($"press {nm}"); break; }
                    }
                }
            }
            catch (Exception e) { Log.LogWarning($"press: {e.Message}"); }
        }

        // The walk runs here because UI elements must be read on the game thread; Handle only
        // waits for the result.
        if (_wantDump)
        {
            var sb = new StringBuilder();
            Walk(root, 0, sb);
            _dump = sb.ToString();
            _wantDump = false;
        }

        var scorebar = FindName(root, "scorebar");
        if (scorebar == null)
        {
            DiscordTick(false, "", "", 0, 0, -1);
            VivoTick(false, "", "", 0, 0, -1);
            Publish("{\"live\":false,\"estado\":\"no hay partido en pantalla\"}");
            return;
        }

        // The clock text, such as "45:00"; at half time or full time it has no "mm:ss", and
        // ParseClock gives -1.
        string reloj = One(FindName(scorebar, "time"));
        string cortoL = One(FindName(scorebar, "ClubHomeTeamText"));
        string cortoV = One(FindName(scorebar, "ClubAwayTeamText"));

        // Goles: los números sueltos del bloque time-bar
        var timeBar = new List<string>();
        var tb = FindName(scorebar, "time-bar");
        if (tb != null) Texts(tb, timeBar, false);

        var nums = new List<string>();
        // The first two purely numeric texts in time-bar are home and away goals; texts ["2","1"]
        // give gl = 2, gv = 1, and missing numbers count as 0.
        foreach (var tx in timeBar) if (Regex.IsMatch(tx, @"^\d+$")) nums.Add(tx);
        int gl = nums.Count > 0 ? int.Parse(nums[0]) : 0;
        int gv = nums.Count > 1 ? int.Parse(nums[1]) : 0;

        // Tiempo añadido: solo si el panel existe y se ve
        var extraEl = FindName(scorebar, "AdditionalTime");
        // Added time is read only when its panel is displayed, so a stale value in a hidden panel
        // is ignored.
        string extra = extraEl != null && Shown(extraEl) ? One(extraEl) : "";

        double mins = ParseClock(reloj);

        // Nombres completos de los clubes; si no se leen, la abreviatura
        string hs = cortoL, aw = cortoV;
        var hbT = FindName(root, "HomeTeamBadge"); var abT = FindName(root, "AwayTeamBadge");
        // The badges' primary-text replaces the abbreviation only when it is non-empty.
        if (hbT != null) { var h = One(FindName(hbT, "primary-text")); if (h != "") hs = h; }
        if (abT != null) { var a = One(FindName(abT, "primary-text")); if (a != "") aw = a; }

        // Filas de estadísticas del panel
        var rows = new List<VisualElement>();
        CollectClass(root, "tile-states-stats_row", rows);
        // Called before the rows are read, so a panel opened now gives rows only on a later Tick.
        EnsureStatsOpen(root, rows);
        var seen = new HashSet<string>();
        var stats = new StringBuilder();
        var cur = new Dictionary<string, double[]>();
        foreach (var row in rows)
        {
            var txts = new List<string>();
            Texts(row, txts, false);
            // A row needs a label and two values; the label is the first text, home the second and
            // away the last.
            if (txts.Count < 3) continue;
            string label = txts[0], l = txts[1], r = txts[txts.Count - 1];
            // The same row name and label seen twice in one pass is kept only once.
            if (!seen.Add(row.name + "|" + label)) continue;
            if (stats.Length > 0) stats.Append(',');
            stats.Append("{\"id\":").Append(J(row.name)).Append(",\"label\":").Append(J(label))
                 .Append(",\"l\":").Append(J(l)).Append(",\"r\":").Append(J(r)).Append('}');
            double lv = ParseNum(l), rv = ParseNum(r);
            // Example: row "possession" with texts "Possession","55%","45%" stores [55, 45]; a row
            // with a non-numeric side gets no entry in cur.
            if (!double.IsNaN(lv) && !double.IsNaN(rv)) cur[row.name] = new[] { lv, rv };
        }
        // Vista general (homestats/awaystats): si existe, sustituye a las filas anteriores
        var sb_ov = new StringBuilder(); var cur_ov = new Dictionary<string, double[]>();
        OverviewStats(root, sb_ov, cur_ov);
        // When the overview panel gives any rows, both the JSON list and the numeric map come only
        // from it.
        if (sb_ov.Length > 0) { stats = sb_ov; cur = cur_ov; }

        // Partido nuevo o reloj que retrocede: se reinicia todo
        string mkey = cortoL + "|" + cortoV;
        // Example: a clock at 30 after the last sample at 90 is more than 2 minutes back, so
        // everything resets as a new match; small drops within 2 minutes are tolerated.
        if (mkey != _matchKey || (mins>=0 && mins < _lastHistMin-2))
        {
            // ResetVivo goes first because it sends the final result of the old match, using the
            // goals and names not yet cleared.
            ResetVivo(); History.Clear(); _vistas.Clear(); _formCache.Clear(); ResetBarra(); ResetDiscord();
            // A pending cycle read from the old match is dropped, so its result is not stored
            // under the new one.
            _cycPend=null;
            _matchKey = mkey; _lastHistMin = -1;
        }
        // Abreviatura por club para casar los eventos del juego con L/V
        _hs = cortoL ?? ""; _as = cortoV ?? "";
        // Formaciones
        string formas = Formaciones(root, hs, aw);
        var pv = FindName(root, "pitchStatsView");
        // The pitch stats view counts as the overview, which stops the view cycle and the bar
        // toggling.
        bool pvShown = pv != null && Shown(pv);

        // Mapas reads whatever maps are on screen now; Ciclo returns the stored per-view reads.
        string mapasJ = Mapas(root), vistasJ = Ciclo(root, pvShown);

        var allBanq = Banquillo(root);
        // Barra de eventos, webhook y publicación en directo
        try{BarraTick(root,FindName(root,"mc-dug-button")!=null,pvShown,mins,gl,gv);}
        catch(Exception e){Log.LogWarning($"barra: {e.Message}");}
        try{DiscordTick(true,hs,aw,gl,gv,mins);}
        catch(Exception e){Log.LogWarning($"discord: {e.Message}");}
        try{VivoTick(true,hs,aw,gl,gv,mins);}
        catch(Exception e){Log.LogWarning($"vivo: {e.Message}");}
        // Incidentes con icono: goles, tarjetas, cambios…
        var eventos = new StringBuilder();
        int ne = 0;
        var iconTimes = new List<VisualElement>();
        FindAll(root, "IncidentTime", iconTimes);
        var done = new HashSet<string>();
        foreach (var it in iconTimes)
        {
            // Sube hasta el bloque que tiene jugador principal
            var blk = it.parent;
            // Climbs at most 6 parents from the time label to the first block that contains a
            // Player1Name.
            for (int i = 0; blk != null && i < 6 && FindName(blk, "Player1Name") == null; i++) blk = blk.parent;
            if (blk == null || FindName(blk, "Player1Name") == null) continue;
            string min = One(it);
            // A time label without an apostrophe, such as a blank one, is not taken as an
            // incident.
            if (!min.Contains("'")) continue;               // sin minuto no es evento
            // Bloques con muchos iconos no son incidentes: se descartan
            var icons = new List<string>(); IconClasses(blk, icons);
            // A block with more than 5 icon classes is taken as a container holding several
            // incidents, not one incident.
            if (icons.Count > 5) continue;
            string p1 = One(FindName(blk, "Player1Name"));
            var p2El = FindName(blk, "Player2Name");
            string p2 = p2El != null && Shown(p2El) ? One(p2El) : "";
            // Rows with the row-direction-inverted class belong to the away side; all others are
            // taken as home.
            string lado = it.parent != null && it.parent.ClassListContains("row-direction-inverted") ? "V" : "L";
            string ics = string.Join(" ", icons);
            string key = min + "|" + p1 + "|" + ics;
            // The same minute, player and icons seen twice in one pass count as one incident.
            if (!done.Add(key)) continue;
            // Goles con goleador oficial: corrigen los de la barra
            try { Reconciliar(min, lado, p1, p2, ics); } catch {}
            if (ne++ > 0) eventos.Append(',');
            eventos.Append("{\"min\":").Append(J(min)).Append(",\"lado\":").Append(J(lado))
                   .Append(",\"jugador\":").Append(J(p1)).Append(",\"rel\":").Append(J(p2))
                   .Append(",\"iconos\":").Append(J(ics)).Append('}');
        }
        // Avisos del banquillo (DugoutEvents), si Banquillo no da nada
        var todos = new StringBuilder(); var nt = new List<string>();
        var ent = FindName(root, "DugoutEvents");
        if (ent != null) Texts(ent, nt, false);
        var done2 = new HashSet<string>(); int n2 = 0;
        foreach (var t in nt)
        {
            // Texts shorter than 4 characters and repeats are skipped; the break after the 13th
            // entry caps the list at 13.
            if (t.Length < 4 || !done2.Add(t)) continue;
            if (n2++ > 0) todos.Append(',');
            todos.Append(J(t));
            if (n2 > 12) break;
        }

        // Textos de cada página del carrusel inferior
        var cps = new StringBuilder(); var pgs = new List<VisualElement>();
        CollectClass(root, "carousel-page", pgs);
        int npg = 0;
        foreach (var pg in pgs)
        {
            var tx = new List<string>(); Texts(pg, tx, false);
            // Each page may set the competition name; if several qualify, the last one read wins.
            Competicion(tx, pg.name);                     // nombre de la competición (página LatestScores)
            var arr = new StringBuilder(); int k = 0;
            foreach (var t in tx)
            {
                // At most 81 texts per page: the check stops once k has passed 80.
                if (k++ > 80) break; if (arr.Length>0) arr.Append(','); arr.Append(J(t));
            }
            if (npg++ > 0) cps.Append(',');
            cps.Append("{\"name\":").Append(J(pg.name)).Append(",\"shown\":")
               .Append(Shown(pg) ? "true" : "false").Append(",\"texts\":[").Append(arr).Append("]}");
        }

        // Example: with the last sample at 10.0, the next one is added at 10.5 or later; ticks
        // without a clock or without numeric stats add nothing.
        if (mins >= 0 && cur.Count > 0 && (mins - _lastHistMin >= 0.5 || _lastHistMin < 0))
        {
            // The stats map is copied so later ticks cannot change this sample.
            var h = new Hist { M = Math.Round(mins, 2), S = new Dictionary<string, double[]>(cur), GL = gl, GV = gv };
            History.Add(h); _lastHistMin = mins;
            if (History.Count > 700) History.RemoveAt(0);
        }
        var histJ = new StringBuilder();
        for (int i = 0; i < History.Count; i++)
        {
            var h = History[i];
            if (i > 0) histJ.Append(',');
            // Example sample: {"m":10.5,"gl":1,"gv":0,"s":{"<row>":[55,45]}}, with numbers in
            // invariant culture so decimals always use a dot.
            histJ.Append("{\"m\":").Append(h.M.ToString(CultureInfo.InvariantCulture))
                 .Append(",\"gl\":").Append(h.GL).Append(",\"gv\":").Append(h.GV).Append(",\"s\":{");
            int k = 0;
            foreach (var kv in h.S)
            {
                if (k++ > 0) histJ.Append(',');
                histJ.Append(J(kv.Key)).Append(":[").Append(kv.Value[0].ToString(CultureInfo.InvariantCulture))
                     .Append(',').Append(kv.Value[1].ToString(CultureInfo.InvariantCulture)).Append(']');
            }
            histJ.Append("}}");
        }

        var js = new StringBuilder();
        js.Append("{\"live\":true,\"t\":").Append(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        js.Append(",\"reloj\":").Append(J(reloj));
        js.Append(",\"extra\":").Append(J(extra));
        js.Append(",\"minuto\":").Append(mins.ToString(CultureInfo.InvariantCulture));
        js.Append(",\"local\":").Append(J(hs));
        js.Append(",\"visitante\":").Append(J(aw));
        js.Append(",\"localCorto\":").Append(J(cortoL));
        js.Append(",\"visitanteCorto\":").Append(J(cortoV));
        js.Append(",\"gl\":").Append(gl).Append(",\"gv\":").Append(gv);
        js.Append(",\"stats\":[").Append(stats).Append(']');
        js.Append(",\"eventos\":[").Append(eventos).Append(']');
        // Banquillo's list wins when it is non-empty; otherwise the DugoutEvents texts are used.
        js.Append(",\"asistente\":[").Append(allBanq.Length > 0 ? allBanq : todos.ToString()).Append(']');
        js.Append(",\"formaciones\":[").Append(formas).Append(']');
        js.Append(",\"mapas\":[").Append(mapasJ).Append(']');
        js.Append(",\"vistas\":[").Append(vistasJ).Append(']');
        js.Append(",\"historial\":[").Append(histJ).Append(']');
        js.Append(",\"paginas\":[").Append(cps).Append(']');                       // textos de las páginas inferiores
        // BarraJson starts with a comma, so it adds its keys straight after "paginas".
        js.Append(BarraJson());
        js.Append(",\"pv\":").Append(PageVer());
        js.Append('}');

        var j = js.ToString();
        Publish(j);

        // Copia en disco cada 10 s
        if (Time.unscaledTime - _lastTrace > 10f)
        {
            _lastTrace = Time.unscaledTime;
            try
            {
                Directory.CreateDirectory(_traceDir!);
                File.WriteAllText(Path.Combine(_traceDir!, "last.json"), j, Encoding.UTF8);
            }
            catch { }
        }
    }

    private static void Publish(string j){ lock(Lk) _json = j; }
    // Fecha de la página: el panel la pregunta y se recarga solo si cambia
    private static string PageVer()
    {
        // Reads the file time at most every 5 s; if index.html is missing the last value stays,
        // starting at 0.
        if (Time.unscaledTime - _pvAt > 5f)
        {
            _pvAt = Time.unscaledTime;
            try
            {
                var f = Path.Combine(_dir ?? "", "live", "index.html");
                // Whole seconds of the UTC write time, so any save of index.html changes the value
                // the page compares.
                if (File.Exists(f)) _pv = File.GetLastWriteTimeUtc(f).Ticks / TimeSpan.TicksPerSecond;
            }
            catch { }
        }
        return _pv.ToString();
    }

    /// <summary>
    /// Up to three decimals, invariant culture: 0.5 gives "0.5", 0.1234 gives "0.123".
    /// </summary>
    private static string Num3(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

    // Vista general: filas de homestats y awaystats, emparejadas por nombre
    private static void OverviewStats(VisualElement root, StringBuilder stats, Dictionary<string, double[]> cur)
    {
        // Needs both homestats and awaystats with a Data-Frame; otherwise nothing is added and
        // Tick keeps the rows from the regular panel.
        var lh = FindName(root, "homestats"); var la = FindName(root, "awaystats");
        if (lh == null || la == null) return;
        var dh = FindName(lh, "Data-Frame"); var da = FindName(la, "Data-Frame");
        if (dh == null || da == null) return;
        int no = 0;
        for (int i = 0; i < dh.childCount; i++)
        {
            var row = dh[i];
            if (row.name == null || row.name == "") continue;
            var tx = new List<string>(); Texts(row, tx, false);          // cabecera + valor
            if (tx.Count < 2) continue;
            // The home value is the last text of the row and the label the first; the away value
            // is the last text of the away row with the same name, or "" when there is none.
            string l = tx[tx.Count - 1], r = "";
            for (int j = 0; j < da.childCount; j++) if (da[j].name == row.name)
                { var tx2 = new List<string>(); Texts(da[j], tx2, false); if (tx2.Count > 0) r = tx2[tx2.Count - 1]; break; }
            if (no++ > 0) stats.Append(',');
            stats.Append("{\"id\":").Append(J(row.name)).Append(",\"label\":").Append(J(tx[0]))
                 .Append(",\"l\":").Append(J(l)).Append(",\"r\":").Append(J(r)).Append('}');
            double x = ParseNum(l), y = ParseNum(r);
            // A row with no matching away value still goes into the JSON but not into cur, since
            // "" parses to NaN.
            if (!double.IsNaN(x) && !double.IsNaN(y)) cur[row.name] = new[] { x, y };
        }
    }

    // Posición en campo del cuadro por su nombre: GK + POS + L/R (C/CL/CR a secas)
    private static void SlotXY(string n, out double x, out double y)
    {
        // Prefixes are tried in this order, so "DM" is found before "D" and "AM" before "M".
        // Example: "DMCL" gives y 0.56 and rest "CL", so x 0.36; "DR" gives y 0.76 and x 0.87;
        // "GK" gives y 0.93 and x 0.5. y runs from 0.10 for strikers to 0.93 for the keeper.
        string[] pfx = { "GK", "DM", "AM", "ST", "WB", "D", "M" };
        double[] fy = { 0.93, 0.56, 0.28, 0.10, 0.66, 0.76, 0.44 };
        y = 0.5; x = 0.5; string rest = "";
        for (int k = 0; k < pfx.Length; k++)
        {
            if (n.StartsWith(pfx[k])) { y = fy[k]; rest = n.Substring(pfx[k].Length); break; }
        }
        // Example: "STL" leaves rest "L", which becomes "CL", so x is 0.36 instead of the wide
        // 0.13.
        if (n.StartsWith("DM") || n.StartsWith("ST"))
        {
            if (rest == "R" || rest == "L") rest = "C" + rest;   // DMR = DMCR, STL = STCL
        }
        switch(rest)
        {
            case "L": x = 0.13; break; case "CL": x = 0.36; break;
            case "R": x = 0.87; break; case "CR": x = 0.64; break;
            default: x = 0.5; break;
        }
    }

    // Formaciones en campo por lado; los jugadores que entran respecto a la
    // lectura anterior se anotan como cambios
    private static string Formaciones(VisualElement root, string homeFull, string awayFull)
    {
        var porLado = new Dictionary<string, List<string>>();
        var estePaso = new Dictionary<string, List<string>>();
        // El contenedor de cada PitchMask tiene los cuadros de los jugadores
        var masks = new List<VisualElement>();
        // Each PitchMask's parent holds the player boxes of one formation.
        FindAll(root, "PitchMask", masks);
        foreach (var mk in masks)
        {
            var raw = mk.parent;
            if (raw == null) continue;
            string lado = "";
            // The side comes from the nearest HomeTeamFormationAdaptive or
            // AwayTeamFormationAdaptive ancestor, when there is one.
            for (var p = raw; p != null; p = p.parent)
            {
                if (p.name == "HomeTeamFormationAdaptive") { lado = "L"; break; }
                if (p.name == "AwayTeamFormationAdaptive") { lado = "V"; break; }
            }
            // Sin contenedor con lado: lo deduzco de los textos de la tarjeta
                if (lado == "")
                {
                    // Fallback: the nearest ancestor whose name ends in "Card"; its texts are
                    // first compared exactly with the full club names.
                    VisualElement? card = null;
                    for (var p = raw; p != null; p = p.parent)
                        if (p.name != null && p.name.EndsWith("Card")) { card = p; break; }
                    if (card != null)
                    {
                        var tx = new List<string>(); Texts(card, tx, false);
                        // Also fills _largoL and _largoV from these same texts, for VivoTick.
                        NombresLargos(tx, _hs, _as);       // nombres completos aquí
                        foreach (var t in tx)
                        {
                            if (t == homeFull) { lado = "L"; break; }
                            if (t == awayFull) { lado = "V"; break; }
                        }
                        if (lado == "" && _hs.Length >= 3 && _as.Length >= 3)
                        {
                            // Example: with _hs "ABC" and _as "XYZ", a text "Abc United" in the
                            // first 8 texts gives "L"; abbreviations with the same three letters
                            // decide nothing.
                            for (int i = 0; i < tx.Count && i < 8; i++) if (lado=="")
                            {
                                var t = tx[i]; if (t.Length < 3) continue;
                                var p = t.Substring(0, 3).ToUpperInvariant();
                                if (p == _hs.ToUpperInvariant() && p != _as.ToUpperInvariant()) lado = "L";
                                else if (p == _as.ToUpperInvariant() && p != _hs.ToUpperInvariant()) lado = "V";
                            }
                        }
                    }
                }
            // A formation whose side cannot be worked out is skipped rather than given a guess.
            if (lado == "") continue;                  // tampoco se identificó: no doy lados

            // Título: el primer texto con forma de sistema (4-4-2) hacia arriba
            string? titulo = null;
            VisualElement? cab = raw.parent;
            // Walks up from the container to the first text shaped like a system, such as
            // "4-2-3-1"; the search stops after checking MenuBody.
            for (; cab != null && titulo == null; cab = cab.parent)
            {
                var tx2 = new List<string>();
                Texts(cab, tx2, false);
                foreach (var ts in tx2) if (Regex.IsMatch(ts, @"^\d(-\d)+")) { titulo = ts; break; }
                if (cab.name == "MenuBody") break;     // ya estoy fuera de la tarjeta
            }

            // Cada hijo con nombre es el cuadro de un jugador
            var sb = new StringBuilder(); int np = 0;
            for (int j = 0; j < raw.childCount; j++)
            {
                var box = raw[j];
                if (string.IsNullOrEmpty(box.name) || box.name == "PitchMask") continue;
                // The player's name comes from "Name" or, failing that, "name"; a box without a
                // name is skipped.
                string nmB = One(FindName(box, "Name")); if (nmB == "") nmB = One(FindName(box, "name"));
                if (nmB=="") continue;
                string nota = One(FindName(box, "Rating")), num = One(FindName(box, "fm-tactics-shirt-number"));
                string pos = One(FindName(box, "PositionContainer"));
                if (pos == "") pos = One(FindName(box, "Position"));
                // Latest side for each player name; LadoDe and the scorer search use this map.
                _formNoms[nmB] = lado;                     // qué lado juega cada uno
                SlotXY(box.name, out var px, out var py);   // campo: GK/DM/AM/ST/WB/D/M + L/CL/CR/R
                // Names seen in the GK slot are kept out of the assist candidates; nothing in the
                // reset paths clears this set.
                if (box.name == "GK") _arqueros.Add(nmB);
                // Nombres de esta lectura por lado, para detectar cambios
                {
                    if (!estePaso.ContainsKey(lado)) estePaso[lado] = new List<string>();
                    if (!estePaso[lado].Contains(nmB)) estePaso[lado].Add(nmB);
                }
                var cardRed = FindName(box, "RedCardVisible"); var cardYel = FindName(box, "YellowCardVisible"); var subV = FindName(box, "SubVisible");
                // Flags in the order R, A, S, each only when its marker is displayed.
                string fl = (cardRed != null && Shown(cardRed) ? "R" : "") + (cardYel != null && Shown(cardYel) ? "A" : "") + (subV != null && Shown(subV) ? "S" : "");
                if (np++ > 0) sb.Append(',');
                sb.Append("{\"slot\":").Append(J(box.name)).Append(",\"nombre\":").Append(J(nmB))
                  .Append(",\"nota\":").Append(J(nota)).Append(",\"num\":").Append(J(num))
                  .Append(",\"pos\":").Append(J(pos)).Append(",\"x\":").Append(Num3(px)).Append(",\"y\":").Append(Num3(py))
                  .Append(",\"flags\":").Append(J(fl)).Append('}');
            }
            // A container with no named players does not replace that side's cached reading.
            if (np == 0) continue;
            if (!porLado.ContainsKey(lado)) porLado[lado] = new List<string>();
            porLado[lado].Add("{\"lado\":" + J(lado) + ",\"titulo\":" + J(titulo) + ",\"jugadores\":[" + sb + "]}");
        }
        // Cada lado se queda con la última lectura
        foreach (var kv in porLado)
            _formCache[kv.Key] = string.Join(",", kv.Value);
        // Jugadores que entran respecto a la lectura anterior: cambio
        foreach (var kv in estePaso)
        {
            // Example: previous [A, B, C] and now [A, B, D] give one "cambio" with D coming in for
            // C; incoming and outgoing players are paired by list order, at the minute of the last
            // valid clock.
            if (_formPrev.TryGetValue(kv.Key, out var prev) && prev.Count > 0)
            {
                var sale = prev.FindAll(x => !kv.Value.Contains(x));
                var entra = kv.Value.FindAll(x => !prev.Contains(x));
                for (int i = 0; i < entra.Count; i++)
                    AddEv(MinTxt(_lastMin), kv.Key, "cambio", entra[i], i < sale.Count ? sale[i] : "");
            }
            // The current list becomes the baseline for that side even when this is its first
            // reading.
            _formPrev[kv.Key] = kv.Value;
        }
        return string.Join(",", _formCache.Values);
    }

    /// <summary>
    /// Builds the squad-bar JSON with rating and mood text; returns "" when no block has a name.
    /// </summary>
    private static string Plantilla(VisualElement root)
    {
        // Un BindingRoot por jugador de la plantilla
        var pls = new List<VisualElement>();
        FindAll(root, "BindingRoot_SquadOverviewPlayerBlock", pls);
        var sb = new StringBuilder(); int np = 0;
        foreach (var p in pls)
        {
            string pos = One(FindName(p, "PosTitleSwitch")), num = One(FindName(p, "fm-tactics-shirt-number"));
            string nom = One(FindName(p, "data_display-cell-standard-small"));
            string nota = One(FindName(p, "Background"));                      // nota del partido
            string mood = One(FindName(p, "TextColourSetter"));                 // ánimo
            if (nom == "") continue;
            var y = FindName(p, "YellowCardVisible");
            var r = FindName(p, "RedCardVisible");
            // Flags in the order A, R, each only when its card marker is displayed.
            string fl = (y!=null&&Shown(y)?"A":"")+(r!=null&&Shown(r)?"R":"");
            if (np++ > 0) sb.Append(',');
            sb.Append("{\"pos\":").Append(J(pos)).Append(",\"num\":").Append(J(num)).Append(",\"nombre\":").Append(J(nom))
              .Append(",\"nota\":").Append(J(nota)).Append(",\"animo\":").Append(J(mood)).Append(",\"flags\":").Append(J(fl)).Append('}');
        }
        if (np == 0) return "";
        // Cambios aún por hacer (data_display-cell-subs)
        string subs = One(FindName(root, "data_display-cell-subs"));
        return "{\"subs\":" + J(subs) + ",\"jug\":[" + sb + "]}";
    }

    /// <summary>
    /// Returns comma-separated JSON strings without brackets: the first non-empty Description under
    /// Dugout and, if one was found, a "→ verb: text" line from the first displayed verb_text and
    /// text.
    /// </summary>
    private static string Banquillo(VisualElement root)
    {
        var db = FindName(root, "Dugout");
        if (db == null) return "";
        var sb = new StringBuilder();
        int n = 0;
        var descs = new List<VisualElement>();
        FindAll(db, "Description", descs);
        foreach (var d in descs)
        {
            string t = One(d);
            if (t == "") continue;
            if (n++ > 0) sb.Append(',');
            sb.Append(J(t));
            // Only the first non-empty description is taken.
            break;
        }
        if (n > 0)
        {
            // y la acción visible (verbo + texto), si la hay
            var vts = new List<VisualElement>(); FindAll(db, "verb_text", vts);
            var txs = new List<VisualElement>(); FindAll(db, "text", txs);
            string verbo = ""; foreach (var v in vts) if (Shown(v)) { verbo = One(v); break; }
            string pal = ""; foreach (var x in txs) if (Shown(x)) { pal = One(x); break; }
            if (pal != "") sb.Append(',').Append(J("→ " + (verbo!=""?verbo+": ":"") + pal));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Pre-order list of the element and every descendant, used where every node must be checked by
    /// type.
    /// </summary>
    private static void Flat(VisualElement e, List<VisualElement> res)
    {
        res.Add(e);
        for (int i = 0; i < e.childCount; i++) Flat(e[i], res);
    }

    // Mapas de posición promedio y de pases: se leen si están en la interfaz
    private static string Mapas(VisualElement root)
    {
        var res = new StringBuilder(); int nm = 0;
        var nodes = new List<VisualElement>();
        Flat(root, nodes);
        // Tipo y objeto: por el componente, no por el nombre del elemento
        foreach (var e in nodes)
        {
            string? tipo = null; object? fm = null;
            try { var a = e.TryCast<FMAveragePositionsMap>(); if (a != null) { tipo="pos"; fm=a; } } catch { }
            if (tipo == null) try { var b = e.TryCast<FMPassMapPanel>(); if (b != null) { tipo="pases"; fm=b; } } catch { }
            if (tipo == null) continue;
            var ctx = new StringBuilder();
            int lv = 0;
            // Context is the names of up to 12 named ancestors joined with "/".
            for (var p = e.parent; p != null && lv < 12; p = p.parent, lv++)
                if (!string.IsNullOrEmpty(p.name)) ctx.Append(p.name).Append('/');
            var ptsSb = new StringBuilder(); int np = 0;
            try
            {
                // The points come from the m_playerDataPoints property through reflection; if it
                // is missing the null-forgiving access throws, and the map is listed with no
                // points.
                var list = fm!.GetType().GetProperty("m_playerDataPoints")!.GetValue(fm) as System.Collections.IEnumerable;
                if (list != null) foreach (var d in list)
                {
                    if (d == null) continue;
                    var dt = d.GetType();
                    object? pp=null, vv=null, el=null, ps=null;
                    try { pp = dt.GetProperty("Position")!.GetValue(d); } catch { }
                    try { vv = dt.GetProperty("Visible")!.GetValue(d); } catch { }
                    try { el = dt.GetProperty("VisualElement")!.GetValue(d); } catch { }
                    try { ps = dt.GetProperty("Passes")!.GetValue(d); } catch { }
                    // Escala del icono del jugador
                    object? sc = null;
                    try { sc = dt.GetProperty("IconScale")!.GetValue(d); } catch { }
                    // Flechas: a quién pasa y cuánto mide cada una (leído por reflexión, Il2Cpp)
                    string paSt = "";
                    try {
                        var pl = ps as System.Collections.IEnumerable;
                        if (pl != null) { var flechas = new List<string>();
                            foreach (var pa in pl) { if (pa==null) continue; var tt=pa.GetType(); object? ri=null, asc=null;
                                try { ri=tt.GetProperty("ReceiverIndex")!.GetValue(pa); } catch{}
                                try { asc=tt.GetProperty("ArrowScale")!.GetValue(pa); } catch{}
                                // Each pass arrow becomes "receiver:scale", for example "7:1.25";
                                // arrows are joined with spaces.
                                flechas.Add(((ri!=null)?ri.ToString():"")+":"+(asc is float f ? Num3(f):(asc?.ToString()??"")));}
                            paSt = string.Join(" ", flechas); }
                    } catch {}
                    // The icon scale follows after "~", so a point's pases field looks like "3:0.5
                    // 7:1.2~0.8".
                    ps = paSt + (sc != null ? "~" + (sc is float g ? Num3(g) : (sc?.ToString()??"")) : "");
                    var txs = new List<string>();
                    var ve = el as VisualElement;
                    if (ve != null) Texts(ve, txs, false);
                    if (np++ > 0) ptsSb.Append(',');
                    ptsSb.Append("{\"pos\":").Append(J(pp?.ToString()))
                        .Append(",\"vis\":").Append(J(vv?.ToString()))
                        .Append(",\"pases\":").Append(J(ps?.ToString()))
                        .Append(",\"textos\":").Append(J(string.Join("|", txs))).Append('}');
                }
            }
            catch (Exception ex) { if (!_mapLogged) Log.LogWarning($"Mapas: {ex.Message}"); }
            // Set after the first map whether or not it failed, so only a failure on the first map
            // processed is logged.
            _mapLogged = true;
            var nums = new List<VisualElement>();
            FindAll(e, "KitNumber", nums);
            var nsl = new List<string>();
            foreach (var nn in nums) nsl.Add(One(nn));
            string etq = e.parent != null ? One(FindName(e.parent, "text")) : "";
            // The title is the first title-text in the whole tree, so every map in one pass
            // carries the same title.
            string titulo = One(FindName(root, "title-text"));
            if (nm++ > 0) res.Append(',');
            res.Append("{\"tipo\":").Append(J(tipo))
                .Append(",\"shown\":").Append(Shown(e) ? "true" : "false")
                .Append(",\"ctx\":").Append(J(ctx.ToString()))
                .Append(",\"w\":").Append((int)e.worldBound.width).Append(",\"h\":").Append((int)e.worldBound.height)
                .Append(",\"etq\":").Append(J(etq)).Append(",\"titulo\":").Append(J(titulo))
                .Append(",\"nums\":").Append(J(string.Join("|", nsl)))
                .Append(",\"puntos\":[").Append(ptsSb).Append("]}");
        }
        return res.ToString();
    }

    // Clave del icono de condición: imagen de fondo + clases propias y del padre
    private static string CondKey(VisualElement? ci)
    {
        // Key made of the background image name, the element's own classes and its parent's
        // classes (each prefixed "^"), separated by "|"; it serves as the player's condition value
        // in the bar JSON.
        if (ci == null) return "";
        string img = "", cls = "";
        try
        {
            var bg = ci.resolvedStyle.backgroundImage;
            if (bg.sprite != null) img = bg.sprite.name;
            else if (bg.texture != null) img = bg.texture.name;
            else if (bg.vectorImage != null) img = bg.vectorImage.name;
        }
        catch { }
        try
        {
            var cl = new Il2CppSystem.Collections.Generic.List<string>(ci.GetClasses());
            for (int i = 0; i < cl.Count; i++) cls = cls + cl[i] + " ";
        }
        catch { }
        try
        {
            if (ci.parent != null)
            {
                var pc = new Il2CppSystem.Collections.Generic.List<string>(ci.parent.GetClasses());
                for (int i = 0; i < pc.Count; i++) cls = cls + "^" + pc[i] + " ";
            }
        }
        catch { }
        return (img + "|" + cls).Trim();
    }

    // ---------------- Barra de plantilla y eventos ----------------

    private class Jug { public string pos, num, nom, nota, mood, fl, cond; }
    /// <summary>
    /// lado is "L" or "V" for scoreboard and incident events, or "M" or "R" for bar events, which
    /// LadoDe resolves through player names. oficial marks a goal whose scorer came from an
    /// incident row.
    /// </summary>
    private class Ev { public string min, lado, tipo, jug, txt; public float at; public bool oficial; }

    private static List<Jug>? _own, _riv;           // plantilla propia y rival leídas de la barra
    /// <summary>
    /// Cached JSON of the two squad-bar readings; "" is published as null.
    /// </summary>
    private static string _ownJ = "", _rivJ = "";
    /// <summary>
    /// 0 reads the bar as it is, 1 waits after switching to the rival, 2 waits after switching
    /// back.
    /// </summary>
    private static int _rs;                          // estado de la lectura del rival por la barra
    private static float _rsAt;
    /// <summary>
    /// -1 lets the first toggle happen as soon as the own squad is known; after each toggle it
    /// moves 45 s ahead.
    /// </summary>
    private static float _rsNext = -1f;
    /// <summary>
    /// Blocks kept transparent by FrameBar while the bar shows the rival.
    /// </summary>
    private static List<VisualElement>? _bars;
    private static bool _barHide;
    /// <summary>
    /// Every event the panel and the webhooks report, kept until the match changes.
    /// </summary>
    private static readonly List<Ev> _evd = new();     // eventos con jugador, con minuto
    /// <summary>
    /// Parallel with _relAt and _relSeq; all three are trimmed together, so one index always refers
    /// to the same line.
    /// </summary>
    private static readonly List<string> _rel = new();     // líneas de relato (minuto + texto), las últimas
    private static readonly List<float> _relAt = new();
    private static readonly List<int> _relSeq = new();
    /// <summary>
    /// _seq numbers every commentary line and is never reset. A goal search only looks at lines
    /// numbered above _usedSeq, an assist search at lines above _usedPrev, so one line is not used
    /// for two goals.
    /// </summary>
    private static int _seq, _usedSeq, _usedPrev;
    private static string _lastRel = "";
    /// <summary>
    /// -1 means no baseline yet; the first reading sets it without creating goals.
    /// </summary>
    private static int _pgl = -1, _pgv = -1;   // goles al tick anterior
    /// <summary>
    /// Last valid clock value; events keep using it while the clock is hidden.
    /// </summary>
    private static double _lastMin = -1;
    /// <summary>
    /// Only the latest goal waits for a scorer; a newer goal replaces it here.
    /// </summary>
    private static Ev? _golPend;                // gol a la espera de goleador
    private static bool _golHablo;
    /// <summary>
    /// Set from the listener thread by /rival as well as by the game thread, hence volatile.
    /// </summary>
    private static volatile bool _rivReq;       // releer la formación del rival
    private static bool _shotOwn;
    /// <summary>
    /// RivalShot state: 0 idle, 1 card opened and waiting to close, 2 closed and checking; _shotOwn
    /// says the own formation has already been opened in this run.
    /// </summary>
    private static int _shot;
    private static float _shotAt;
    /// <summary>
    /// Each automatic rival read, at start and at half time, fires at most once per match.
    /// </summary>
    private static bool _autoRival, _htRival;
    private static string _rsLog = "";
    private static string _condDiag = "";
    /// <summary>
    /// Shared throttle for re-read requests: commentary needs 20 s since the last one, dugout
    /// notices 15 s.
    /// </summary>
    private static float _cambioAt = -100f;
    private static readonly HashSet<string> _dugSeen = new();
    /// <summary>
    /// False until the first BarraTick pass, which records the notices already on screen without
    /// acting on them.
    /// </summary>
    private static bool _dugInit;

    /// <summary>
    /// Reads every squad block that has a name into a Jug, with card flags and the condition key.
    /// </summary>
    private static List<Jug> LeerBarra(VisualElement root)
    {
        var res = new List<Jug>();
        var pls = new List<VisualElement>();
        FindAll(root, "BindingRoot_SquadOverviewPlayerBlock", pls);
        foreach (var p in pls)
        {
            var jg = new Jug
            {
                pos = One(FindName(p, "PosTitleSwitch")), num = One(FindName(p, "fm-tactics-shirt-number")),
                nom = One(FindName(p, "data_display-cell-standard-small")), nota = One(FindName(p, "Background")),
                mood = One(FindName(p, "TextColourSetter"))
            };
            if (jg.nom == "") continue;
            var y = FindName(p, "YellowCardVisible"); var r = FindName(p, "RedCardVisible");
            jg.fl = (y != null && Shown(y) ? "A" : "") + (r != null && Shown(r) ? "R" : "");
            jg.cond = CondKey(FindName(p, "Conditionicon"));
            res.Add(jg);
        }
        return res;
    }

    private static string JsonBarra(List<Jug> l, string subs)
    {
        var sb = new StringBuilder(); int n = 0;
        foreach (var p in l)
        {
            if (n++ > 0) sb.Append(',');
            sb.Append("{\"pos\":").Append(J(p.pos)).Append(",\"num\":").Append(J(p.num)).Append(",\"nombre\":").Append(J(p.nom))
              .Append(",\"nota\":").Append(J(p.nota)).Append(",\"animo\":").Append(J(p.mood)).Append(",\"flags\":").Append(J(p.fl))
              .Append(",\"cond\":").Append(J(p.cond)).Append('}');
        }
        return "{\"subs\":" + J(subs) + ",\"jug\":[" + sb + "]}";
    }

    /// <summary>
    /// Number of names in b that also appear in a; a null list gives 0. Six or more shared names is
    /// taken as the same team.
    /// </summary>
    private static int Overlap(List<Jug>? a, List<Jug>? b)
    {
        if (a == null || b == null) return 0;
        var noms = new HashSet<string>();
        foreach (var p in a) noms.Add(p.nom);
        int n = 0;
        foreach (var p in b) if (noms.Contains(p.nom)) n++;
        return n;
    }

    /// <summary>
    /// Runs each frame while the rival is shown, keeping the blocks transparent even if the game
    /// restyles them.
    /// </summary>
    public static void FrameBar()
    {
        if (!_barHide || _bars == null) return;
        foreach (var b in _bars) { try { b.style.opacity = 0f; } catch { } }
    }

    private static void MostrarBarra()
    {
        _barHide = false;
        if (_bars != null)
            foreach (var b in _bars) { try { b.style.opacity = StyleKeyword.Null; } catch { } }
    }

    // Primer elemento con ese nombre cuyos ancestros están todos visibles
    private static VisualElement? LiveBtn(VisualElement root, string n)
    {
        var cs = new List<VisualElement>();
        FindAll(root, n, cs);
        foreach (var c in cs)
        {
            bool vis = true;
            for (var p = c.parent; p != null; p = p.parent)
                if (p.resolvedStyle.display == DisplayStyle.None) { vis = false; break; }
            if (vis) return c;
        }
        return null;
    }

    /// <summary>
    /// Returns true after Submit on the nearest SIButton at or above e; false if there is none.
    /// </summary>
    internal static bool Pulsar(VisualElement e)
    {
        for (var p = e; p != null; p = p.parent)
        {
            var sb = p.TryCast<SIButton>();
            if (sb != null) { sb.Submit(); return true; }
        }
        return false;
    }

    private static void ResetBarra()
    {
        _ownJ = _rivJ = "";
        _riv = null; _own = null;
        _evd.Clear(); _rel.Clear(); _relAt.Clear(); _relSeq.Clear();
        // Setting both markers to the current _seq means no older commentary line can be used for
        // the new match's goals.
        _usedSeq = _usedPrev = _seq;
        _dugSeen.Clear(); _dugInit = false;
        _autoRival = false; _htRival = false;
        _formNoms.Clear(); _formPrev.Clear();
        _lastRel = "";
        _pgl = _pgv = -1;
        _rsNext = -1f;
        _golPend = null;
        // A bar toggle still in progress is cancelled and the bar made visible again.
        if (_rs != 0) { _rs = 0; MostrarBarra(); }
    }

    private static void AddEv(string min, string lado, string tipo, string jug, string txt)
    {
        var ev = new Ev { min = min, lado = lado, tipo = tipo, jug = jug, txt = txt, at = Time.unscaledTime };
        _evd.Add(ev);
        // A new goal becomes the pending one with an empty scorer, which lets BarraTick try
        // ResolverGol on it.
        if (tipo == "gol") { _golPend = ev; _golHablo = false; }
    }

    // Tarjetas y cambios entre dos lecturas de la misma plantilla
    private static void Diff(List<Jug>? prev, List<Jug>? cur, string quien, string min)
    {
        // Both readings must be non-empty, so the first reading of a squad produces no events.
        if (prev == null || cur == null || prev.Count == 0 || cur.Count == 0) return;
        var antes = new Dictionary<string, Jug>();
        foreach (var p in prev) antes[p.nom] = p;
        var ahora = new HashSet<string>();
        foreach (var p in cur) ahora.Add(p.nom);
        foreach (var p in cur)
        {
            if (!antes.TryGetValue(p.nom, out var o)) continue;
            // Only a flag that was absent before and present now creates an event, so a card shown
            // on every reading is reported once.
            if (!o.fl.Contains("A") && p.fl.Contains("A")) AddEv(min, quien, "amarilla", p.nom, "");
            if (!o.fl.Contains("R") && p.fl.Contains("R")) AddEv(min, quien, "roja", p.nom, "");
        }
        var salen = new List<Jug>();
        foreach (var p in prev) if (!ahora.Contains(p.nom)) salen.Add(p);
        foreach (var p in cur)
        {
            if (antes.ContainsKey(p.nom)) continue;
            Jug? sale = null;
            // Example: previous A (ST), B (MC) and now A (ST), C (MC): C came in and is paired
            // with B, the leaver in the same position; without a position match the first
            // remaining leaver is taken.
            foreach (var s in salen) if (s.pos == p.pos) { sale = s; break; }
            if (sale == null && salen.Count > 0) sale = salen[0];
            if (sale != null) salen.Remove(sale);
            AddEv(min, quien, "cambio", p.nom, sale != null ? sale.nom : "");
        }
    }

    /// <summary>
    /// Names from both squad readings, then formation names not already listed.
    /// </summary>
    private static List<string> TodosLosNombres()
    {
        var res = new List<string>();
        foreach (var l in new[] { _own, _riv })
            if (l != null) foreach (var p in l) res.Add(p.nom);
        foreach (var kv in _formNoms) if (!res.Contains(kv.Key)) res.Add(kv.Key);
        return res;
    }

    /// <summary>
    /// Returns the whole squad list that contains the name (the name included); failing that, every
    /// formation name on the same side; otherwise an empty list.
    /// </summary>
    private static List<string> CompanerosDe(string nom)
    {
        foreach (var l in new[] { _own, _riv })
        {
            if (l == null) continue;
            if (l.Exists(j => j.nom == nom)) return l.ConvertAll(j => j.nom);
        }
        if (_formNoms.TryGetValue(nom, out var lado))
        {
            var res = new List<string>();
            foreach (var kv in _formNoms) if (kv.Value == lado) res.Add(kv.Key);
            return res;
        }
        return new List<string>();
    }

    // ¿La línea del relato cuenta un gol?
    private static bool Habla(string c)
    {
        string s = c.ToLowerInvariant();
        // The words must stand alone between non-letters, accented vowels counted as letters:
        // "¡Gol de X!" matches, "goleador" does not; "goool+" matches "gooo" followed by one or
        // more "l".
        return Regex.IsMatch(s, "(^|[^a-záéíóú])(gol|golazo|goool+|marca|anota|entró)([^a-záéíóú]|$)") || s.Contains("fondo de las mallas");
    }

    // El nombre de la lista que aparece antes en la línea
    private static string NombreEn(string line, List<string> noms, string salvo)
    {
        string best = ""; int at = int.MaxValue;
        foreach (var n in noms)
        {
            if (n.Length < 3 || n == salvo) continue;
            int i = line.IndexOf(n, StringComparison.Ordinal);
            if (i >= 0 && i < at) { at = i; best = n; }
        }
        return best;
    }

    /// <summary>
    /// Digits before the first apostrophe: "13'|text" gives 13; "90+3'" does not parse and gives
    /// -1, as does text starting with the apostrophe.
    /// </summary>
    private static int RelMin(string r)
    {
        int i = r.IndexOf('\'');
        if (i <= 0 || !int.TryParse(r.Substring(0, i), out var m)) return -1;
        return m;
    }

    // Goleador y asistente del gol pendiente, a partir del relato
    private static void ResolverGol()
    {
        var g = _golPend!;
        // Example: a goal at "13'" becomes "13'|", so gm is 13 and lines from 11' to 15' qualify;
        // if either minute is unknown, any line qualifies.
        int gm = RelMin(g.min + "|");
        int hit = -1;
        for (int i = _rel.Count - 1; i >= 0; i--)
        {
            if (_relSeq[i] <= _usedSeq) break;
            int rm = RelMin(_rel[i]);
            if (gm < 0 || rm < 0 || (rm >= gm - 2 && rm <= gm + 2))
                if (Habla(_rel[i])) { hit = i; break; }
        }
        if (hit < 0) return;
        var delLado = new List<string>();
        foreach (var kv in _formNoms) if (kv.Value == g.lado) delLado.Add(kv.Key);
        // The side's formation names are used only when at least 8 are known; otherwise every
        // known name is a candidate.
        var noms = delLado.Count >= 8 ? delLado : TodosLosNombres();
        string gol = "", asis = ""; int ig = -1;
        for (int i = hit; i >= 0 && i >= hit - 6 && _relSeq[i] > _usedSeq; i--)
        {
            gol = NombreEn(_rel[i], noms, "");
            if (gol != "") { ig = i; break; }
        }
        // Marks the line as used even if no scorer is found, so the next goal cannot match it
        // again.
        _usedSeq = _relSeq[hit];
        // "?" ends the search for this goal; outputs show it as an empty scorer.
        if (gol == "") { g.jug = "?"; return; }
        var comp = delLado.Count >= 8 ? delLado : CompanerosDe(gol);
        // Goalkeepers seen in formations never count as assisting.
        comp = comp.FindAll(x => !_arqueros.Contains(x));
        for (int i = ig; i >= 0 && i >= ig - 6 && _relSeq[i] > _usedPrev; i--)
        {
            asis = NombreEn(_rel[i], comp, gol);
            if (asis != "") break;
        }
        _usedPrev = _usedSeq;
        g.jug = gol;
        g.txt = asis != "" ? "Asist. " + asis : "";
    }

    /// <summary>
    /// Searches from the newest commentary line back, skipping lines recorded more than 1 s after
    /// the goal and stopping at lines more than 25 s older, for the first teammate other than the
    /// scorer named in a line.
    /// </summary>
    private static string Asistencia(string goleador, float golAt)
    {
        var comp = CompanerosDe(goleador);
        for (int i = _rel.Count - 1; i >= 0; i--)
        {
            if (_relAt[i] > golAt + 1f) continue;
            if (golAt - _relAt[i] > 25f) break;
            string line = _rel[i];
            foreach (var c in comp)
                if (c != goleador && c.Length > 2 && line.Contains(c)) return "Asist. " + c;
        }
        return "";
    }

    // Si el relato anuncia un cambio o una táctica nueva, se relee el rival
    private static void MirarCambio(string c)
    {
        string s = c.ToLowerInvariant();
        if (s.Contains("cambio") || s.Contains("sustitu") || s.Contains("formaci") || s.Contains("táctic") || s.Contains("tactic") || s.Contains("esquema") || s.Contains("ingresa"))
        {
            if (Time.unscaledTime - _cambioAt > 20f)
            {
                _cambioAt = Time.unscaledTime;
                _rivReq = true;
                Log.LogInfo("rival: el relato anuncia un cambio -> releo");
            }
        }
    }

    public static void PedirRival() { _rivReq = true; }

    // Abre la formación del rival y luego la propia, cerrando cada tarjeta
    private static void RivalShot(VisualElement root, bool ctl, bool overview, double minute)
    {
        float now = Time.unscaledTime;
        // Fires once per match as soon as the own squad is known and the clock is past 0.3
        // minutes.
        if (!_autoRival && _own != null && minute > 0.3 && ctl && !overview) { _autoRival = true; _rivReq = true; }
        // Fires once between 45.6 and 50 minutes, catching changes made around half time.
        if (!_htRival && minute >= 45.6 && minute < 50 && _own != null) { _htRival = true; _rivReq = true; }
        if (_shot == 0 && _rivReq && ctl && !overview && !MatchMenu.Busy)
        {
            _rivReq = false; _shotOwn = false;
            try
            {
                MatchMenu.Choose(false, 3);
                _shot = 1; _shotAt = now;
                Log.LogInfo("formacion: abro la del rival");
            }
            catch (Exception e) { Log.LogWarning($"formacion: {e.Message}"); }
        }
        else if (_shot == 1 && !MatchMenu.Busy && now - _shotAt > 2.2f)
        {
            CerrarTarjeta(root);
            _shot = 2; _shotAt = now;
        }
        else if (_shot == 2 && !MatchMenu.Busy && now - _shotAt > 1.2f)
        {
            var xs = new List<VisualElement>();
            FindAll(root, "close-button", xs);
            // If any close button is still there, the close is retried and the 1.2 s wait
            // restarts.
            if (xs.Count > 0)
            {
                Log.LogWarning("formacion: sigue abierta, reintento");
                CerrarTarjeta(root);
                _shotAt = now;
                return;
            }
            if (!_shotOwn)
            {
                _shotOwn = true;
                try
                {
                    MatchMenu.Choose(true, 3);
                    _shot = 1; _shotAt = now;
                    Log.LogInfo("formacion: abro la mia");
                }
                catch { _shot = 0; }
            }
            else
            {
                _shot = 0;
                Log.LogInfo("formacion: listo");
            }
        }
    }

    private static void ConPrefijo(VisualElement e, string pre, List<VisualElement> res)
    {
        if (e.name != null && e.name.StartsWith(pre)) res.Add(e);
        for (int i = 0; i < e.childCount; i++) ConPrefijo(e[i], pre, res);
    }

    // Minuto de juego en curso ("13'") o vacío si no hay reloj
    private static string MinTxt(double minute)
    {
        return minute < 0 ? "" : ((int)Math.Floor(minute) + 1) + "'";
    }

    /// <summary>
    /// Records new commentary, resolves pending scorers, watches dugout notices, turns scoreboard
    /// increases into goals, and toggles the squad bar between own and rival to detect cards and
    /// substitutions. Ends by running RivalShot when the bar is in its idle state.
    /// </summary>
    private static void BarraTick(VisualElement root, bool ctl, bool overview, double minute, int gl, int gv)
    {
        float now = Time.unscaledTime;
        if (minute >= 0) _lastMin = minute;
        string min = MinTxt(_lastMin);
        // Relato: cada línea nueva con su minuto (las 60 últimas)
        var com = FindName(root, "BindingExpect_MatchCommentary");
        if (com != null)
        {
            var tx = new List<string>(); Texts(com, tx, false);
            if (tx.Count > 0)
            {
                string l = tx[0];
                // Only the first text of the commentary element is read; a line is new when it
                // differs from the previous one, is longer than 3 characters and is not
                // "Plantilla".
                if (l.Length > 3 && l != _lastRel && l != "Plantilla")
                {
                    _lastRel = l;
                    MirarCambio(l);
                    // Stored as "13'|text", so RelMin can read the minute back.
                    _rel.Add(min + "|" + l); _relAt.Add(now); _relSeq.Add(++_seq);
                    if (_rel.Count > 60) { _rel.RemoveAt(0); _relAt.RemoveAt(0); _relSeq.RemoveAt(0); }
                }
            }
        }
        // The scorer search keeps running for 90 s after the goal; after that the goal keeps an
        // empty scorer.
        if (_golPend != null && _golPend.jug == "" && now - _golPend.at < 90f) ResolverGol();
        // Avisos del banquillo: un cambio táctico pide releer al rival
        var dug = new List<VisualElement>();
        ConPrefijo(root, "BindingExpect_MatchDugoutEvent_", dug);
        foreach (var d in dug)
        {
            // Keyed on element name plus description, so the same notice with new text counts as
            // new.
            string key = d.name + "|" + One(FindName(d, "Description"));
            if (!_dugSeen.Add(key) || !_dugInit) continue;
            string nm = d.name.ToLowerInvariant();
            if (nm.Contains("substitution") || nm.Contains("tactic") || nm.Contains("formation") || nm.Contains("shape") || nm.Contains("mentality"))
            {
                if (Time.unscaledTime - _cambioAt > 15f)
                {
                    _cambioAt = Time.unscaledTime;
                    _rivReq = true;
                    Log.LogInfo($"formacion: aviso del banquillo ({d.name}) -> releo");
                }
            }
        }
        _dugInit = true;
        // Goles nuevos en el marcador
        if (_pgl >= 0)
        {
            // Example: baseline 1 and now 3 for home gives two home goals at the current minute.
            for (int i = _pgl; i < gl; i++) AddEv(min, "L", "gol", "", "");
            for (int i = _pgv; i < gv; i++) AddEv(min, "V", "gol", "", "");
        }
        // Baselines only rise, so a count read lower for a tick does not create the same goals
        // again later.
        if (_pgl < 0 || gl > _pgl) _pgl = Math.Max(_pgl, gl);
        if (_pgv < 0 || gv > _pgv) _pgv = Math.Max(_pgv, gv);

        if (overview || !ctl)
        {
            if (_rs != 0) { _rs = 0; MostrarBarra(); }
        }
        if (_rs == 0)
        {
            var l = LeerBarra(root);
            if (l.Count > 0)
            {
                // A reading is the rival's only when the own squad is known, it shares fewer than
                // 6 names with it, and it is at least as close to the last rival reading as to the
                // own one; the very first reading is always taken as own.
                bool esRival = _own != null && Overlap(l, _own) < 6 && (_riv == null || Overlap(l, _riv) >= Overlap(l, _own));
                if (!esRival)
                {
                    Diff(_own, l, "M", min);
                    _own = l;
                    // The remaining-substitutions text is attached only to the own squad.
                    _ownJ = JsonBarra(l, One(FindName(root, "data_display-cell-subs")));
                }
                else
                {
                    Diff(_riv, l, "R", min);
                    _riv = l;
                    _rivJ = JsonBarra(l, "");
                }
            }
            // Cada 45 s se pulsa el botón de la barra para ver al rival; sus bloques quedan ocultos
            // mientras tanto.
            if (_own != null && ctl && !overview && _shot == 0 && now >= _rsNext)
            {
                // Needs the own squad, the control screen, no overview, no formation run and the
                // 45 s interval; the blocks are hidden only if the toggle was pressed.
                var tg = LiveBtn(root, "mc-toggle-own");
                if (tg != null && Pulsar(tg))
                {
                    _bars = new List<VisualElement>();
                    FindAll(root, "BindingRoot_SquadOverviewPlayerBlock", _bars);
                    _barHide = true; _rs = 1; _rsAt = now;
                }
            }
            // Runs only in the idle state, and the bar toggle waits for _shot == 0, so a formation
            // run and a bar toggle do not start together.
            RivalShot(root, ctl, overview, minute);
            return;
        }
        if (_rs == 1)
        {
            var l = LeerBarra(root);
            // The switch worked once the bar shares fewer than 6 names with the own squad;
            // otherwise the toggle is pressed back after 4 s anyway.
            bool ok = l.Count > 0 && Overlap(l, _own) < 6;
            if (ok)
            {
                Diff(_riv, l, "R", min);
                _riv = l;
                _rivJ = JsonBarra(l, "");
                _rsLog = $"rival leido ({l.Count})";
                Log.LogInfo($"barra: rival leido {l.Count} primero={l[0].nom}");
            }
            if (ok || now - _rsAt > 4f)
            {
                if (!ok)
                {
                    _rsLog = $"la barra no cambio ({l.Count} jug, coinciden {Overlap(l, _own)})";
                    Log.LogWarning($"barra: {_rsLog}");
                }
                var tg = LiveBtn(root, "mc-toggle-own");
                if (tg != null) Pulsar(tg);
                else Log.LogWarning("barra: no encuentro mc-toggle-own activo");
                _rs = 2; _rsAt = now;
            }
        }
        else if (_rs == 2)
        {
            var l = LeerBarra(root);
            // Back on the own squad when 6 or more names match, or after 5 s; the bar is shown
            // again and the next toggle waits 45 s.
            if ((l.Count > 0 && Overlap(l, _own) >= 6) || now - _rsAt > 5f)
            {
                MostrarBarra();
                _rs = 0;
                _rsNext = now + 45f;
            }
        }
    }

    /// <summary>
    /// Adds the bar, event and commentary keys to the snapshot: all events in order, and at most 15
    /// commentary lines, newest first.
    /// </summary>
    private static string BarraJson()
    {
        var ev = new StringBuilder(); int n = 0;
        foreach (var e in _evd)
        {
            if (n++ > 0) ev.Append(',');
            ev.Append("{\"min\":").Append(J(e.min)).Append(",\"lado\":").Append(J(e.lado)).Append(",\"tipo\":").Append(J(e.tipo))
              .Append(",\"jugador\":").Append(J(e.jug)).Append(",\"txt\":").Append(J(e.txt)).Append('}');
        }
        var rel = new StringBuilder(); n = 0;
        for (int i = _rel.Count - 1; i >= 0 && n < 15; i--)
        {
            if (n++ > 0) rel.Append(',');
            rel.Append(J(_rel[i]));
        }
        return ",\"plantilla\":" + (_ownJ.Length > 0 ? _ownJ : "null")
             + ",\"plantillaRival\":" + (_rivJ.Length > 0 ? _rivJ : "null")
             + ",\"evDer\":[" + ev + "],\"relato\":[" + rel + "],\"barraEstado\":" + J(_rsLog)
             + ",\"condDiag\":" + J(_condDiag);
    }

    // ---------------- Webhook de Discord ----------------

    // Mensaje pendiente para el webhook
    private class DMsg { public Ev? ev; public string text = ""; }
    /// <summary>
    /// Messages waiting for the webhook thread; _msgId is also guarded by _dqLk because that thread
    /// writes it.
    /// </summary>
    private static readonly Queue<DMsg> _dq = new();
    private static readonly Dictionary<Ev, string> _msgId = new();   // id del mensaje ya publicado
    private static readonly Dictionary<Ev, string> _msgTxt = new();  // último texto enviado (para no repetir)
    private static readonly object _dqLk = new();
    private static Thread? _dThread;
    private static string _hook = "";
    private static float _hookAt = -100f;
    /// <summary>
    /// Events already handled by DiscordTick; Reconciliar removes a goal from here to have it sent
    /// again with the corrected text.
    /// </summary>
    private static readonly HashSet<Ev> _posted = new();
    private static string _homeName = "", _awayName = "";
    private static int _scL, _scV;
    private static bool _finalSent, _htSent;
    private static float _offSince = -1;
    private static double _maxMin = -1;

    // URL del webhook desde discord_webhook.txt (se relee cada 30 s)
    private static string Hook()
    {
        // Re-read at most every 30 s; any content not starting with a Discord webhook URL prefix
        // turns posting off.
        if (Time.unscaledTime - _hookAt > 30f)
        {
            _hookAt = Time.unscaledTime;
            try
            {
                var f = Path.Combine(_traceDir ?? "", "discord_webhook.txt");
                _hook = File.Exists(f) ? File.ReadAllText(f).Trim() : "";
                if (!_hook.StartsWith("https://discord.com/api/webhooks/") && !_hook.StartsWith("https://discordapp.com/api/webhooks/")) _hook = "";
            }
            catch { _hook = ""; }
        }
        return _hook;
    }

    /// <summary>
    /// Does nothing without a webhook; otherwise queues the message and starts the sender thread on
    /// first use.
    /// </summary>
    private static void Discord(string msg, Ev? ev = null)
    {
        if (Hook() == "") return;
        lock (_dqLk) _dq.Enqueue(new DMsg { ev = ev, text = msg });
        if (_dThread == null)
        {
            _dThread = new Thread(DiscordLoop) { IsBackground = true, Name = "ML-Discord" };
            _dThread.Start();
        }
    }

    /// <summary>
    /// Sends one queued message at a time, at least 1.2 s apart, checking every 0.5 s when idle. An
    /// event that already has a message id is edited with PATCH; otherwise the message is posted
    /// with wait=true, so the reply carries the new id. A failed send is logged and the message
    /// dropped.
    /// </summary>
    private static void DiscordLoop()
    {
        while (true)
        {
            DMsg? m = null;
            lock (_dqLk) { if (_dq.Count > 0) m = _dq.Dequeue(); }
            if (m == null) { Thread.Sleep(500); continue; }
            try
            {
                string? id = null;
                if (m.ev != null) lock (_dqLk) _msgId.TryGetValue(m.ev, out id);
                bool edit = !string.IsNullOrEmpty(id);
                var rq = (HttpWebRequest)WebRequest.Create(edit ? _hook + "/messages/" + id : _hook + "?wait=true");
                rq.Method = edit ? "PATCH" : "POST";
                rq.ContentType = "application/json";
                rq.UserAgent = "MelbeNorMOD";
                // An empty parse list in allowed_mentions keeps names in the text from pinging
                // anyone.
                var b = Encoding.UTF8.GetBytes("{\"content\":" + J(m.text) + ",\"allowed_mentions\":{\"parse\":[]}}");
                rq.ContentLength = b.Length;
                using (var s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
                using (var r = (HttpWebResponse)rq.GetResponse())
                using (var rd = new StreamReader(r.GetResponseStream()))
                {
                    string resp = rd.ReadToEnd();
                    if (!edit && m.ev != null)
                    {
                        // The first "id" in the reply is stored as the message to edit for this
                        // event.
                        var mm = Regex.Match(resp, "\"id\"\\s*:\\s*\"(\\d+)\"");
                        if (mm.Success) lock (_dqLk) _msgId[m.ev] = mm.Groups[1].Value;
                    }
                }
                if (edit) Log.LogInfo("discord: mensaje corregido");
            }
            catch (Exception e) { Log.LogWarning($"discord: {e.Message}"); }
            Thread.Sleep(1200);
        }
    }

    // Un gol con goleador oficial corrige (o crea) el gol de la barra más cercano en minuto
    private static void Reconciliar(string min, string lado, string p1, string p2, string iconos)
    {
        if (string.IsNullOrEmpty(p1) || iconos.IndexOf("goal", StringComparison.OrdinalIgnoreCase) < 0) return;
        if (iconos.Contains("own")) return;
        // Added time counts on: "90+3'" is the 93rd minute, as the scoreboard clock shows it.
        var ad = Regex.Match(min, @"(\d+)'?\+(\d+)");
        int m = ad.Success ? int.Parse(ad.Groups[1].Value) + int.Parse(ad.Groups[2].Value) : RelMin(min + "|");
        // When neither added-time nor plain apostrophe form parses, the first digits in the text
        // are taken as the minute.
        if (m < 0) { var mm = Regex.Match(min, @"\d+"); if (mm.Success) m = int.Parse(mm.Value); }
        Ev? hit = null; int dist = 3;
        foreach (var e in _evd)
        {
            // A goal already named by another official incident is not taken again.
            if (e.tipo != "gol" || e.lado != lado || (e.oficial && e.jug != p1)) continue;
            int em = RelMin(e.min + "|");
            // Match the closest scoreboard goal on the same side within two minutes of the incident.
            if (em >= 0 && m >= 0 && Math.Abs(em - m) < dist) { hit = e; dist = Math.Abs(em - m); }
        }
        string asis = p2 != "" ? "Asist. " + p2 : "";
        // With no scoreboard goal near, an official goal is added unless the same scorer and
        // minute is already there.
        if (hit == null)
        {
            foreach (var e in _evd)
                if (e.tipo == "gol" && e.lado == lado && e.oficial && e.jug == p1 && e.min == min) return;
            _evd.Add(new Ev { min = min, lado = lado, tipo = "gol", jug = p1, txt = asis, at = Time.unscaledTime, oficial = true });
            return;
        }
        // Nothing changes when the same official scorer and assist are already set.
        if (hit.oficial && hit.jug == p1 && hit.txt == asis) return;
        bool cambia = hit.jug != p1 || hit.txt != asis;
        hit.jug = p1; hit.txt = asis; hit.oficial = true;
        // Removing a posted goal from _posted makes DiscordTick build its text again on the next
        // tick and edit the existing message.
        if (cambia && _posted.Contains(hit))
        {
            _posted.Remove(hit);
            Log.LogInfo($"encuentros: corrijo gol {min} -> {p1} / {p2}");
        }
    }

    /// <summary>
    /// Discord bold markup, for example "**Home 2-1 Away**".
    /// </summary>
    private static string Marcador()
    {
        return "**" + _homeName + " " + _scL + "-" + _scV + " " + _awayName + "**";
    }

    // Nombres completos de los clubes: textos que empiezan por la abreviatura
    private static void NombresLargos(List<string> textos, string hs, string aw)
    {
        if (string.IsNullOrEmpty(hs) || string.IsNullOrEmpty(aw)) return;
        if (hs != _cortoL || aw != _cortoV)
        {
            _cortoL = hs; _cortoV = aw;
            _largoL = _largoV = "";
        }
        foreach (var t in textos)
        {
            if (t.Length <= 3 || t.Length > 40 || t.Contains(":") || char.IsDigit(t[0])) continue;
            string p = t.Substring(0, 3).ToUpperInvariant();
            if (p == hs.ToUpperInvariant() && p != aw.ToUpperInvariant() && _largoL == "") _largoL = t;
            else if (p == aw.ToUpperInvariant() && p != hs.ToUpperInvariant() && _largoV == "") _largoV = t;
        }
    }

    /// <summary>
    /// While live, stores names, score and the highest minute, and sends each goal and red card
    /// once; half time is sent once when the clock disappears between 45' and 85'. The final is
    /// sent once after 85', when the clock disappears while live or the match has been off screen
    /// for more than 10 s.
    /// </summary>
    private static void DiscordTick(bool live, string homeFull, string awayFull, int gl, int gv, double minute)
    {
        float now = Time.unscaledTime;
        if (live)
        {
            _homeName = homeFull; _awayName = awayFull; _scL = gl; _scV = gv;
            _maxMin = Math.Max(_maxMin, minute); _offSince = -1;
            // Goles y rojas, una vez cada uno; el gol sin goleador espera 45 s, como en VivoJson
            foreach (var e in _evd)
            {
                if ((e.tipo != "gol" && e.tipo != "roja") || _posted.Contains(e)) continue;
                // A goal without a scorer is held for 45 s so ResolverGol or Reconciliar can name
                // it; after that it is sent without one.
                if (e.tipo == "gol" && e.jug == "" && now - e.at < 45f) continue;
                string lado = LadoDe(e);
                if (lado == "") continue;
                string club = lado == "L" ? _homeName : _awayName, jug = e.jug == "?" ? "" : e.jug;
                string txt = e.tipo == "gol"
                    ? $"⚽ {e.min} {club}: gol{(jug != "" ? " de " + jug : "")}{(e.txt != "" ? " (" + e.txt + ")" : "")}. {Marcador()}"
                    : $"🟥 {e.min} {club}: roja a {jug}";
                _posted.Add(e);
                // Un texto ya enviado no se repite; uno nuevo del mismo evento corrige su mensaje
                if (_msgTxt.TryGetValue(e, out var ya) && ya == txt) continue;
                _msgTxt[e] = txt;
                Discord(txt, e);
            }
            // Descanso: sin reloj con el partido en pantalla, entre el 45' y el 85'
            if (!_htSent && minute < 0 && _maxMin >= 45 && _maxMin < 85) { _htSent = true; Discord("⏸️ Descanso. " + Marcador()); }
        }
        else if (_offSince < 0) _offSince = now;
        // Final: pasado el 85', sin reloj o con el partido fuera de pantalla más de 10 s
        if (!_finalSent && _maxMin >= 85 && ((live && minute < 0) || (!live && _offSince >= 0 && now - _offSince > 10f)))
        {
            _finalSent = true;
            Discord("🏁 Final. " + Marcador());
        }
    }

    /// <summary>
    /// Clears the per-match sent state, message ids and half-time and final flags, so the next
    /// match can send them again.
    /// </summary>
    private static void ResetDiscord()
    {
        _posted.Clear();
        lock (_dqLk) _msgId.Clear();
        _msgTxt.Clear();
        _maxMin = -1;
        _finalSent = false;
        _htSent = false;
    }

    // ---------------- Publicación en directo ----------------

    private const string VivoUrl = "https://live-results.example/api_vivo.php";
    private static string _largoL = "", _largoV = "";   // nombres completos de los clubes
    private static string _cortoL = "", _cortoV = "";        // abreviaturas con las que se casaron
    /// <summary>
    /// Single slot: a newer payload replaces one not yet sent.
    /// </summary>
    private static string? _vivoPend;
    private static readonly object _vivoLk = new();
    private static Thread? _vivoThread;
    private static float _vivoAt = -100;
    private static string _vivoUlt = "";       // para no repetir la misma petición
    private static string _vivoEstado = "";    // para loguear solo los cambios de estado
    /// <summary>
    /// Time until which VivoTick sends nothing after a rejection.
    /// </summary>
    private static float _vivoPausa;
    private static string _vivoH = "", _vivoA = "";
    private static bool _vivoFinSent;
    private static bool _vivoLive;             // hubo señal de partido en directo
    /// <summary>
    /// Highest minute seen; the final is sent only if it reached 85.
    /// </summary>
    private static double _vivoMax = -1;       // minuto más alto visto
    private static int _vivoGl, _vivoGv;
    private static float _vivoOff = -1;        // desde cuándo desapareció la señal
    private static bool _vivoPublico;          // el servidor deja publicar este partido
    private static string _clave = "";         // clave de publicación (clave.txt)
    private static float _claveAt = -100;
    private static string _competicion = "";

    // Clave de publicación desde clave.txt (32 hexadecimales, se relee cada 20 s)
    private static string Clave()
    {
        // Re-read at most every 20 s, trimmed and lowercased; anything other than exactly 32 hex
        // digits gives "", which turns the live posting off.
        if (Time.unscaledTime - _claveAt > 20f)
        {
            _claveAt = Time.unscaledTime;
            try
            {
                var f = Path.Combine(_traceDir ?? "", "clave.txt");
                var k = File.Exists(f) ? File.ReadAllText(f).Trim().ToLowerInvariant() : "";
                _clave = Regex.IsMatch(k, "^[a-f0-9]{32}$") ? k : "";
            }
            catch { _clave = ""; }
        }
        return _clave;
    }

    private static void Competicion(List<string> textosPagina, string nombrePagina)
    {
        // Only a page whose name starts with LatestScores sets the name, taken from its first text
        // when that is longer than 2 characters.
        if (nombrePagina != null && nombrePagina.StartsWith("LatestScores") && textosPagina.Count > 0 && textosPagina[0].Length > 2)
            _competicion = textosPagina[0];
    }

    private static string LadoDe(Ev e)
    {
        // Scoreboard and incident events carry L or V; bar events carry M or R, so their side
        // comes from the player's formation side, or "" if unknown.
        if (e.lado == "L" || e.lado == "V") return e.lado;
        return _formNoms.TryGetValue(e.jug ?? "", out var l) ? l : "";
    }

    /// <summary>
    /// Lists goals and red cards with a known side. An unnamed goal is held for 45 s, like in
    /// DiscordTick, and sent with an empty player after that; "Asist. X" becomes just "X".
    /// </summary>
    private static string VivoJson(string local, string visit, int gl, int gv, string min, bool fin)
    {
        var sb = new StringBuilder(); int n = 0;
        foreach (var e in _evd)
        {
            if (e.tipo != "gol" && e.tipo != "roja") continue;
            if (e.tipo == "gol" && e.jug == "" && Time.unscaledTime - e.at < 45f) continue;   // gol aún sin goleador
            string lado = LadoDe(e);
            if (lado == "") continue;
            string asis = e.txt != null && e.txt.StartsWith("Asist. ") ? e.txt.Substring(7) : "";
            if (n++ > 0) sb.Append(',');
            sb.Append("{\"min\":").Append(J(e.min)).Append(",\"lado\":").Append(J(lado)).Append(",\"tipo\":").Append(J(e.tipo))
              .Append(",\"jugador\":").Append(J(e.jug == "?" ? "" : e.jug)).Append(",\"asist\":").Append(J(asis)).Append('}');
        }
        return "{\"clave\":" + J(_clave) + ",\"local\":" + J(local) + ",\"visitante\":" + J(visit)
             + ",\"competicion\":" + J(_competicion) + ",\"localCorto\":" + J(_hs ?? "") + ",\"visitanteCorto\":" + J(_as ?? "")
             + ",\"minuto\":" + J(min) + ",\"gl\":" + gl + ",\"gv\":" + gv + ",\"fin\":" + (fin ? "true" : "false")
             + ",\"eventos\":[" + sb + "]}";
    }

    /// <summary>
    /// Only the newest payload matters, so it overwrites any one not yet sent and the sender thread
    /// is started on first use.
    /// </summary>
    private static void VivoEnviar(string json)
    {
        lock (_vivoLk) _vivoPend = json;
        if (_vivoThread == null)
        {
            _vivoThread = new Thread(VivoLoop) { IsBackground = true, Name = "ML-Vivo" };
            _vivoThread.Start();
        }
    }

    /// <summary>
    /// Sends the slot's payload with a 15 s timeout and sorts the reply into a state. An error
    /// reply that has a body is parsed like a success; a failure without one sets sin_conexion,
    /// puts the payload back unless a newer one is waiting, and waits 4 s more. Every pass waits
    /// 1.5 s.
    /// </summary>
    private static void VivoLoop()
    {
        while (true)
        {
            string? js;
            lock (_vivoLk) { js = _vivoPend; _vivoPend = null; }
            if (js == null) { Thread.Sleep(400); continue; }
            try
            {
                var rq = (HttpWebRequest)WebRequest.Create(VivoUrl);
                rq.Method = "POST";
                rq.ContentType = "application/json";
                rq.UserAgent = "MelbeNorMOD";
                rq.Timeout = 15000;
                rq.KeepAlive = false;
                var b = Encoding.UTF8.GetBytes(js);
                rq.ContentLength = b.Length;
                using (var s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
                string resp;
                try
                {
                    using var r = (HttpWebResponse)rq.GetResponse();
                    using var rd = new StreamReader(r.GetResponseStream());
                    resp = rd.ReadToEnd();
                }
                catch (WebException we)
                {
                    if (we.Response == null) throw;
                    using var rd = new StreamReader(we.Response.GetResponseStream());
                    resp = rd.ReadToEnd();
                }
                var mm = Regex.Match(resp, "\"motivo\":\"([a-z_]+)\"");
                // "publicando" when the body has "publicado":true; otherwise the "motivo" value,
                // then clave_invalida, then "error".
                string estado = resp.Contains("\"publicado\":true") ? "publicando"
                              : mm.Success ? mm.Groups[1].Value
                              : resp.Contains("clave_invalida") ? "clave_invalida" : "error";
                // Stays true until ResetVivo, which lets VivoFinal send the result.
                if (estado == "publicando") _vivoPublico = true;
                if (estado != _vivoEstado) Log.LogInfo($"vivo: {estado} {(resp.Length > 160 ? resp.Substring(0, 160) : resp)}");
                _vivoEstado = estado;
            }
            catch (Exception e)
            {
                _vivoEstado = "sin_conexion";
                Log.LogWarning($"vivo: {e.Message}");
                lock (_vivoLk) { if (_vivoPend == null) _vivoPend = js; }
                Thread.Sleep(4000);
            }
            Thread.Sleep(1500);
        }
    }

    private static void VivoTick(bool live, string homeFull, string awayFull, int gl, int gv, double minute)
    {
        if (!VivoActivo()) return;
        float now = Time.unscaledTime;
        // El servidor rechazó la última petición: 60 s de pausa
        if (_vivoEstado != "" && _vivoEstado != "publicando" && _vivoEstado != "sin_conexion")
        {
            _vivoPausa = now + 60f; _vivoEstado = "";
        }
        if (live)
        {
            _vivoLive = true; _vivoOff = -1;
            // Si las insignias solo dieron las abreviaturas, los nombres largos de NombresLargos
            _vivoH = homeFull == _cortoL && _largoL != "" ? _largoL : homeFull;
            _vivoA = awayFull == _cortoV && _largoV != "" ? _largoV : awayFull;
            _vivoGl = gl; _vivoGv = gv; _vivoMax = Math.Max(_vivoMax, minute);
            // At most one send every 10 s, none during a pause, and none when the payload equals
            // the last one sent.
            if (now - _vivoAt < 10f || now < _vivoPausa) return;
            var js = VivoJson(_vivoH, _vivoA, gl, gv, MinTxt(minute), false);
            if (js == _vivoUlt) return;
            _vivoAt = now; _vivoUlt = js;
            VivoEnviar(js);
        }
        else if (_vivoLive)
        {
            // The final goes out once the match has been off screen for more than 30 s.
            if (_vivoOff < 0) _vivoOff = now;
            else if (now - _vivoOff > 30f) VivoFinal();
        }
    }

    // Resultado final, si el partido se publicó y llegó al menos al 85'
    private static void VivoFinal()
    {
        // Needs a match seen live, a server that accepted it, a minute of 85 or more, a valid key
        // and no final already sent.
        if (_vivoLive && !_vivoFinSent && _vivoPublico && _vivoMax >= 85 && Clave() != "")
        {
            _vivoFinSent = true;
            VivoEnviar(VivoJson(_vivoH, _vivoA, _vivoGl, _vivoGv, "", true));
            Log.LogInfo($"vivo: final enviado {_vivoGl}-{_vivoGv}");
        }
    }

    private static void ResetVivo()
    {
        // Sends the old match's final before its state is cleared, so the result is not lost when
        // a new match starts.
        VivoFinal();
        _vivoPublico = false;
        _vivoLive = false;
        // With the final just queued, the new match waits 10 s so its first payload doesn't replace it.
        _vivoAt = _vivoFinSent ? Time.unscaledTime : -100f;
        _vivoFinSent = false;
        _vivoMax = -1;
        _vivoEstado = "";
        _vivoUlt = "";
        _competicion = "";
    }

    private static bool VivoActivo() { return Clave() != ""; }
}
