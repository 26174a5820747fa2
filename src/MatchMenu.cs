using System;
using UnityEngine;

namespace MatchTablets;

// Menús de equipo de los controles del partido: pulsa el botón del menú propio o rival y la opción
// pedida (1 mapa de pases, 2 posiciones medias, 3 formación)
public static class MatchMenu
{
    private static float _until = -1f;

    // La tarjeta elegida tarda alrededor de un segundo en abrirse
    public static bool Busy => Time.unscaledTime < _until;

    public static void Choose(bool own, int index)
    {
        var root = LiveFeed.Root() ?? throw new InvalidOperationException("sin interfaz");
        var btn = LiveFeed.FindName(root, own ? "mc-menu-own" : "mc-menu-rival");
        if (btn == null || !LiveFeed.Shown(btn) || !LiveFeed.Pulsar(btn)) throw new InvalidOperationException($"no está el menú {(own ? "propio" : "rival")}");
        var items = LiveFeed.FindName(root, "MenuItems");
        if (items == null || index < 0 || index >= items.childCount || !LiveFeed.Pulsar(items[index])) throw new InvalidOperationException($"no está la opción {index} del menú");
        _until = Time.unscaledTime + 1f;
    }
}
