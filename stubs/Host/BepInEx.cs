// Stand-in de BepInEx (cargador de plugins del juego): el atributo del plugin, la base de plugins
// IL2CPP y el registro. No carga nada: quien hace de juego crea el plugin y llama a Load().
using System;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _src;
        public ManualLogSource(string src) { _src = src; }
        private void W(string lvl, object m) { Console.WriteLine($"[{lvl,-7}:{_src}] {m}"); }
        public void LogInfo(object m) => W("Info", m);
        public void LogWarning(object m) => W("Warning", m);
        public void LogError(object m) => W("Error", m);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new(name);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public abstract void Load();
        // El componente queda registrado como objeto de la escena: el motor llama a su Update
        public T AddComponent<T>() where T : MonoBehaviour, new() => new T();
    }
}
