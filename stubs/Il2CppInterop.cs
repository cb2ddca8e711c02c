// Stand-in for Il2CppInterop and the game's Il2CppSystem (its own mscorlib): the interop base with
// its checked cast, the conversion of System delegates to interop delegate classes, and the
// Il2CppSystem types that MatchTablets uses.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        /// <summary>Checked cast: null when the object is not a T.</summary>
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(System.Delegate method) where T : Il2CppSystem.Delegate, new() => new T { Method = method };
    }
}

namespace Il2CppSystem
{
    /// <summary>The base of the engine's and the game's types.</summary>
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    /// <summary>An interop delegate: a class that holds the System delegate it was made from.</summary>
    public class Delegate : Object
    {
        internal System.Delegate Method;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object
    {
        private readonly System.Collections.Generic.List<T> _items;
        public List() { _items = new System.Collections.Generic.List<T>(); }
        public List(System.Collections.Generic.IEnumerable<T> items) { _items = new System.Collections.Generic.List<T>(items); }
        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) => _items.Add(item);
        public void Insert(int index, T item) => _items.Insert(index, item);
    }
}
