using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace MatchTablets;

// Arranque: BepInEx carga el plugin, que abre el panel y engancha el bucle del juego
[BepInPlugin("matchtablets.livefeed", "MLLive", "1.0.0")]
public class Plugin : BasePlugin
{
    public override void Load()
    {
        LiveFeed.Start();
        AddComponent<Latido>();
    }
}

// Cada cuadro oculta lo que toca; cada 0,5 s lee la pantalla
public class Latido : MonoBehaviour
{
    private float _t = -1f;

    private void Update()
    {
        LiveFeed.Frame();
        LiveFeed.FrameBar();
        if (Time.unscaledTime - _t < 0.5f) return;
        _t = Time.unscaledTime;
        LiveFeed.Tick();
    }
}
