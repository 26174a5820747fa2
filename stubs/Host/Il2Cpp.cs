// Stand-in de Il2CppInterop y de Il2CppSystem: aquí los objetos son de .NET, así que TryCast es
// un cast normal y el tipo IL2CPP es el tipo .NET.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppCast
    {
        public static T? TryCast<T>(this object o) where T : class => o as T;
        public static Type GetIl2CppType(this object o) => o.GetType();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List(IEnumerable<T> items) : base(items) { }
    }
}
