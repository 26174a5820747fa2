// Stand-in de los tipos de interfaz del juego que usa el plugin: el botón SIButton y los dos mapas
// (pases y posiciones medias) con sus puntos por jugador. Solo datos: no dibujan nada.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace SI.Bindable
{
    public class SIButton : VisualElement
    {
        private readonly Action _a;
        public SIButton(Action a) { _a = a; }
        public void Submit() { _a(); }
    }
}

namespace FM.UI
{
    public class PassData { public int ReceiverIndex { get; set; } public float ArrowScale { get; set; } }
    public class PlayerDataPoint
    {
        public Vector2 Position { get; set; }
        public bool Visible { get; set; }
        public VisualElement? VisualElement { get; set; }
        public List<PassData> Passes { get; } = new();
        public float IconScale { get; set; }
    }
    public class FMPassMapPanel : VisualElement { public List<PlayerDataPoint> m_playerDataPoints { get; } = new(); }
    public class FMAveragePositionsMap : VisualElement { public List<PlayerDataPoint> m_playerDataPoints { get; } = new(); }
}
