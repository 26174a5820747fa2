// Stand-in de UnityEngine.UIElements (UI Toolkit): árbol de elementos con nombre y clases, estilo
// en línea y resuelto, tamaño en pantalla sin maquetación real, eventos y botones. No dibuja nada.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum PickingMode { Position, Ignore }
    public enum StyleKeyword { Undefined, Null }
    public enum EventModifiers { None }

    // Valor de estilo en línea: un valor, o una palabra clave que lo quita
    public struct StyleEnum<T> where T : struct
    {
        public bool has; public T value;
        public static implicit operator StyleEnum<T>(T v) => new() { has = true, value = v };
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new();
        public T Or(T def) => has ? value : def;
    }

    public struct Translate { public float x, y; public Translate(float x, float y) { this.x = x; this.y = y; } }
    public struct StyleTranslate
    {
        public bool has; public Translate value;
        public StyleTranslate(Translate t) { has = true; value = t; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new();
    }

    public class IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<float> opacity { get; set; }
        public StyleEnum<float> width { get; set; }
        public StyleEnum<float> height { get; set; }
        public StyleTranslate translate { get; set; }
    }

    public class VectorImage : Object { }
    public struct Background { public Sprite? sprite; public Texture2D? texture; public VectorImage? vectorImage; }

    // Sin hojas de estilo: lo resuelto es el valor en línea o el de por defecto
    public class IResolvedStyle
    {
        private readonly IStyle _s;
        internal IResolvedStyle(IStyle s) { _s = s; }
        public DisplayStyle display => _s.display.Or(DisplayStyle.Flex);
        public Visibility visibility => _s.visibility.Or(Visibility.Visible);
        public float opacity => _s.opacity.Or(1f);
        /// <summary>
        /// In this stub the background image is always empty. Unity resolves it from style sheets
        /// and inline style.
        /// </summary>
        public Background backgroundImage => default;
    }

    public interface IEventHandler { }
    public delegate void EventCallback<in T>(T evt);

    public abstract class EventBase { public IEventHandler? target { get; set; } }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Each call here creates a new event. Unity takes events from a pool and reuses them.
        /// </summary>
        public static T GetPooled() => new();
    }
    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        /// <summary>
        /// The modifiers argument is ignored, so the event carries no modifiers.
        /// </summary>
        public static T GetPooled(EventModifiers m) => new();
    }
    public class ClickEvent : EventBase<ClickEvent> { }
    public class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }

    public class VisualElement : IEventHandler
    {
        private readonly List<VisualElement> _hijos = new();
        private readonly List<string> _clases = new();
        private readonly List<(Type t, Delegate d)> _cbs = new();
        public string name { get; set; } = "";
        public VisualElement? parent { get; private set; }
        public IStyle style { get; } = new();
        public IResolvedStyle resolvedStyle => new(style);
        public PickingMode pickingMode { get; set; }
        public int childCount => _hijos.Count;
        public VisualElement this[int i] => _hijos[i];

        public void Add(VisualElement c) { Insert(_hijos.Count, c); }
        public void Insert(int i, VisualElement c) { c.RemoveFromHierarchy(); c.parent = this; _hijos.Insert(Math.Min(i, _hijos.Count), c); }
        public void RemoveFromHierarchy() { parent?._hijos.Remove(this); parent = null; }
        public void Clear() { foreach (var c in _hijos) c.parent = null; _hijos.Clear(); }

        public void AddToClassList(string c) { if (!_clases.Contains(c)) _clases.Add(c); }
        public bool ClassListContains(string c) => _clases.Contains(c);
        public IEnumerable<string> GetClasses() => _clases;

        // 0x0 si él o un ancestro no se muestra; si no, su ancho/alto en línea o el del padre
        public Rect worldBound
        {
            get
            {
                for (var p = this; p != null; p = p.parent) if (p.resolvedStyle.display == DisplayStyle.None) return default;
                float w = 0, h = 0;
                for (var p = this; p != null && w == 0; p = p.parent) w = p.style.width.Or(0);
                for (var p = this; p != null && h == 0; p = p.parent) h = p.style.height.Or(0);
                return new Rect(w, h);
            }
        }

        public void RegisterCallback<T>(EventCallback<T> cb) where T : EventBase<T>, new() { _cbs.Add((typeof(T), cb)); }
        public void SendEvent(EventBase e)
        {
            // Callbacks run immediately, only for the event's exact type, from this element up
            // through its ancestors. Unity queues the event on the element's panel and dispatches
            // it later.
            for (var p = this; p != null; p = p.parent)
                foreach (var (t, d) in p._cbs.ToArray()) if (t == e.GetType()) d.DynamicInvoke(e);
        }
    }

    public class TextElement : VisualElement { public string text { get; set; } = ""; }
    public class Label : TextElement { public Label(string text = "") { this.text = text; } }

    public class Clickable
    {
        private readonly Action _a;
        public Clickable(Action a) { _a = a; }
        public void SimulateSingleClick(EventBase evt, int delayMs = 0) { _a(); }
        public void Invoke(EventBase evt) { _a(); }
    }

    public class Button : TextElement
    {
        public Clickable clickable { get; }
        public Button(Action a) { clickable = new Clickable(a); }
    }

    // Documento de la interfaz: su raíz mide lo que la pantalla, 1920x1080
    public class UIDocument : MonoBehaviour
    {
        public VisualElement rootVisualElement { get; } = new();
        public float sortingOrder { get; set; }
        public UIDocument() { rootVisualElement.style.width = 1920f; rootVisualElement.style.height = 1080f; }
    }
}
