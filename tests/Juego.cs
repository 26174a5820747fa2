// Hace de juego para las pruebas: HOME con Documents/, el plugin cargado una vez por su Load, la
// pantalla de partido de prueba y cuadros tan rápidos como se quiera. El panel se pide por HTTP.
using System.Text.Json;
using MatchTablets;
using StandIn;
using UnityEngine.UIElements;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Juego
{
    public static readonly string Traza;
    public static readonly string[] Propios = { "Vidal", "Rojas", "Pardo", "Soler", "Ibarra", "Ruiz", "Mora", "Campos", "Gómez", "Herrera", "Lozano" };
    public static readonly string[] Rivales = { "Duarte", "Lima", "Prieto", "Vega", "Ochoa", "Costa", "Ferrer", "Quintana", "Rivas", "Salas", "Toledo" };
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:8765") };
    private static MatchScreen? _p;

    static Juego()
    {
        var home = Directory.CreateTempSubdirectory("mllive").FullName;
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
        Environment.SetEnvironmentVariable("HOME", home);
        Traza = Path.Combine(home, "Documents", "Sports Interactive", "Football Manager 27", "ML_Live");
        Directory.CreateDirectory(Traza);
        new Plugin().Load();
    }

    public static void Cuadros(double s) { for (double t = 0; t < s; t += 0.1) Engine.Frame(0.1f); }

    // Partido nuevo en pantalla; el botón de estadísticas solo si se pide (el plugin lo prueba pocas veces)
    public static MatchScreen Partido(string local, string visitante, bool stats = false, bool controles = false)
    {
        Cerrar();
        _p = new MatchScreen(local, visitante, Propios, Rivales);
        if (!stats) _p.Buscar("stats-button")!.style.display = DisplayStyle.None;
        _p.Controles(controles);
        return _p;
    }

    public static void Cerrar() { _p?.Cerrar(); _p = null; }

    // Como un navegador, mientras el juego sigue corriendo
    public static (int code, string body) Get(string path)
    {
        var t = Http.GetAsync(path);
        while (!t.Wait(5)) Engine.Frame(0.1f);
        return ((int)t.Result.StatusCode, t.Result.Content.ReadAsStringAsync().Result);
    }

    public static JsonElement Data() => JsonDocument.Parse(Get("/data").body).RootElement;
    public static string S(this JsonElement e, string k) => e.GetProperty(k).ToString();
}
