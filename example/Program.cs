// Ejemplo: hace de juego. Monta la pantalla de partido de prueba, carga el plugin como BepInEx
// (el Load de la clase con [BepInPlugin]) y juega a ritmo real un partido corto, un minuto de
// partido por segundo; al final cierra la pantalla y sigue sirviendo hasta Ctrl+C.
using System.Diagnostics;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using StandIn;

var p = new MatchScreen("Real Norte", "Atlético Sur",
    new[] { "Vidal", "Rojas", "Pardo", "Soler", "Ibarra", "Ruiz", "Mora", "Campos", "Gómez", "Herrera", "Lozano" },
    new[] { "Duarte", "Lima", "Prieto", "Vega", "Ochoa", "Costa", "Ferrer", "Quintana", "Rivas", "Salas", "Toledo" });
// Finds every type in the plugin assembly marked [BepInPlugin], creates it with its parameterless
// constructor and calls Load before the match starts.
foreach (var t in typeof(MatchTablets.LiveFeed).Assembly.GetTypes())
    if (t.IsDefined(typeof(BepInPlugin), false)) ((BasePlugin)Activator.CreateInstance(t)!).Load();
Console.WriteLine("Panel en vivo: http://127.0.0.1:8765/  (datos en /data; Ctrl+C para salir)");

var reloj = Stopwatch.StartNew(); double antes = 0;
// Blocks until the stopwatch reaches s seconds and runs a frame about every 40 ms, passing the
// real time since the previous frame, so the deltas add up to wall time. If s is already past, it
// returns with no frame.
void Hasta(double s)
{
    while (reloj.Elapsed.TotalSeconds < s)
    {
        Thread.Sleep(40);
        var t = reloj.Elapsed.TotalSeconds; Engine.Frame((float)(t - antes)); antes = t;
    }
}

// Keys are match minutes, and each entry runs when its minute starts. Minute 46 is played in both
// halves, so an entry there would run twice.
var guion = new Dictionary<int, Action>
{
    [12] = () => p.Relato("Ruiz conduce y abre a la banda para Gómez."),
    [13] = () => { p.Relato("¡GOL! Gómez la manda al fondo de las mallas."); p.Gol(true); },
    [14] = () => p.Incidencia("13'", true, "Gómez", "Ruiz"),
    [30] = () => { p.Tarjeta(true, 4); p.Relato("Tarjeta amarilla para Ibarra por una entrada tardía."); },
    [45] = () => p.Descuento("+2"),
    [60] = () => { p.Cambio(true, 9, "Navarro"); p.Relato("Cambio en el Real Norte: entra Navarro por Herrera."); p.Banquillo("Navarro entra por Herrera"); },
    [70] = () => p.Relato("Lima se interna y cede atrás para Costa."),
    [71] = () => { p.Relato("¡Gol de Costa! Remate cruzado, imposible para Vidal."); p.Gol(false); },
    [72] = () => p.Incidencia("71'", false, "Costa", "Lima"),
    [80] = () => { p.Cambio(false, 10, "Bravo"); p.Relato("Cambio en el Atlético Sur: entra Bravo."); },
    [90] = () => p.Descuento("+3"),
};

// t0 is the planned wall-clock second of the next step; adding to it rather than to the current
// time keeps a late frame from shifting the rest of the match.
double t0 = 0;
void Parte(int desde, int hasta)
{
    for (int m = desde; m < hasta; m++)
    {
        if (guion.TryGetValue(m, out var a)) a();
        // Worked values at m = 12: possession 55%/45%, shots 1/1, passes 60/48.
        p.Stat("Posesión", 50 + m % 7 + "%", 50 - m % 7 + "%");
        p.Stat("Tiros", (m / 8).ToString(), (m / 11).ToString());
        p.Stat("Pases completados", (m * 5).ToString(), (m * 4).ToString());
        // Ten clock updates per minute, 6 game seconds and 0.1 real seconds apart, so one match
        // minute takes one real second.
        for (int s = 0; s < 60; s += 6) { p.Reloj($"{m:00}:{s:00}"); Hasta(t0 += 0.1); }
    }
}

Hasta(t0 = 2);
Parte(0, 47);
// An empty clock and empty added time mark the break between the halves.
p.Reloj(""); p.Descuento(""); Console.WriteLine("Descanso");
Hasta(t0 += 10);
Parte(46, 93);
p.Reloj(""); p.Descuento(""); Console.WriteLine("Final del partido");
Hasta(t0 += 15);
p.Cerrar(); Console.WriteLine("Pantalla de partido cerrada");
while (true) Hasta(t0 += 1);
