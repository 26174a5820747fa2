// Stand-in de UnityEngine: objetos de escena con registro, MonoBehaviour y un reloj que solo avanza
// cuando StandIn.Engine ejecuta un cuadro. No hay motor, ni render, ni física.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Escena = new();
        public string name { get; set; } = "";
        public Object() { lock (Escena) Escena.Add(this); }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            lock (Escena) return Escena.FindAll(o => o is T).ConvertAll(o => (T)o).ToArray();
        }
        public static void Destroy(Object o) { lock (Escena) Escena.Remove(o); }
    }

    public class MonoBehaviour : Object { }
    public class Sprite : Object { }
    public class Texture2D : Object { }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public struct Rect
    {
        public float width, height;
        public Rect(float w, float h) { width = w; height = h; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00})");
    }
}

namespace StandIn
{
    // El bucle del juego: cada cuadro avanza el reloj y llama a Update de cada MonoBehaviour
    public static class Engine
    {
        public static void Frame(float dt)
        {
            UnityEngine.Time.unscaledTime += dt;
            foreach (var m in UnityEngine.Object.FindObjectsOfType<UnityEngine.MonoBehaviour>())
                m.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(m, null);
        }
    }
}
