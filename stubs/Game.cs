// Stand-in for the game's own types that MatchTablets uses, named from their callers: SI.Core's
// values and records, SI.Bindable's controls and bindings, FM.UI's team reference. The bindings
// are a tree of named nodes with a value each, which the host fills; values that hang off an
// object (a team's Name) have a tree of their own per object.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using SI.Core;
using UnityEngine.UIElements;

namespace SI.Core
{
    public class TypedValue : Il2CppSystem.Object
    {
        protected object m_value;
        public static TypedValue Create<T>(T value) => new TypedValue { m_value = value };
        public static TypedValue CreateCopyFrom(TypedValue value) => (TypedValue)value.MemberwiseClone();
        public static TypedValue GetReferenceTypedValue() => new ReferenceTypedValue();
        public T Get<T>() => (T)m_value;
        public void SetValue(Il2CppSystem.Object value) => m_value = value;
        /// <summary>The value's type, '=' and the value.</summary>
        public override string ToString() => (m_value == null ? "null" : m_value.GetType().Name) + "=" + m_value;
    }

    public class ReferenceTypedValue : TypedValue
    {
        public Il2CppSystem.Object Value => m_value as Il2CppSystem.Object;
        /// <summary>A reference prints its own type and the referenced one, with no '='.</summary>
        public override string ToString() => GetType().FullName + ", " + (Value == null ? "null" : Value.GetType().FullName);
    }

    /// <summary>Fields keyed by uint.</summary>
    public class Record : Il2CppSystem.Object
    {
        private readonly Dictionary<uint, TypedValue> m_fields = new Dictionary<uint, TypedValue>();
        public bool ContainsKey(uint key) => m_fields.ContainsKey(key);
        public TypedValue this[uint key] { get => m_fields[key]; set => m_fields[key] = value; }
    }

    /// <summary>A record made at run time.</summary>
    public class DynamicReference : Record { }

    public static class Util
    {
        public static ReadOnlySpan<char> ToSpan(string path) => path.AsSpan();
    }
}

namespace FM.UI
{
    public class TeamReference : Il2CppSystem.Object
    {
        public int m_index;
    }
}

namespace SI.Bindable
{
    public class SIButton : Button
    {
        /// <summary>Presses the button: the handlers of a click run.</summary>
        public void Submit() => clickable.Invoke();
    }

    public class SIDropdown : VisualElement
    {
        public Bindings m_bindingSubsystem;
        public Bindings.Key m_selectionValueBindingKey;
        public Il2CppSystem.Collections.Generic.List<TypedValue> m_choices;

        /// <summary>Stores the choices; never inlined, so that a Harmony patch sees every call.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetChoices(Il2CppSystem.Collections.Generic.List<TypedValue> choices) => m_choices = choices;
    }

    public class Bindings : Il2CppSystem.Object
    {
        public struct Key { internal int m_id; }

        public sealed class Node : Il2CppSystem.Object
        {
            public Node m_parent, m_firstChild, m_nextSibling;
            public string m_name;
            public Key m_key;
            internal TypedValue m_value;
            internal readonly List<ValueChangedCallback> m_callbacks = new List<ValueChangedCallback>();
        }

        public sealed class ValueChangedCallback : Il2CppSystem.Delegate
        {
            public void Invoke(Key key, TypedValue value) => ((Action<Key, TypedValue>)Method)(key, value);
            public static implicit operator ValueChangedCallback(Action<Key, TypedValue> method)
                => DelegateSupport.ConvertDelegate<ValueChangedCallback>(method);
        }

        private readonly List<Node> _nodes = new List<Node>();
        private readonly Dictionary<Il2CppSystem.Object, Key> _owners = new Dictionary<Il2CppSystem.Object, Key>();

        /// <summary>Makes the root node, whose key is the default one.</summary>
        public Bindings() { Make(null, ""); }

        public Node GetNode(ref Key key) => _nodes[key.m_id];
        public TypedValue Get(ref Key key) => _nodes[key.m_id].m_value;

        /// <summary>Host side: the node at a dotted path below a node, made where missing.</summary>
        public Key Path(Key from, string path) => Follow(_nodes[from.m_id], path, true).m_key;

        /// <summary>Host side: the node at a dotted path among the values that hang off an object.</summary>
        public Key Path(Il2CppSystem.Object owner, string path)
        {
            if (!_owners.TryGetValue(owner, out var key)) _owners[owner] = key = Make(null, "").m_key;
            return Path(key, path);
        }

        /// <summary>Host side: sets a value and calls the callbacks bound to it.</summary>
        public void Set(Key key, TypedValue value)
        {
            var n = _nodes[key.m_id];
            n.m_value = value;
            foreach (var cb in n.m_callbacks.ToArray()) cb.Invoke(key, value);
        }

        internal Node Follow(Node from, string path, bool make)
        {
            foreach (string part in path.Split('.'))
            {
                var c = from.m_firstChild;
                while (c != null && c.m_name != part) c = c.m_nextSibling;
                if (c == null && !make) return null;
                from = c ?? Make(from, part);
            }
            return from;
        }

        private Node Make(Node parent, string name)
        {
            var n = new Node { m_parent = parent, m_name = name, m_key = new Key { m_id = _nodes.Count } };
            _nodes.Add(n);
            if (parent != null) { n.m_nextSibling = parent.m_firstChild; parent.m_firstChild = n; }
            return n;
        }
    }

    public static class BindingUtils
    {
        /// <summary>Binds to the node at a dotted path below the scope; false when it is not there.</summary>
        public static bool TryBindWithinScope(Bindings bindings, ref Bindings.Key scope, ref ReadOnlySpan<char> path,
            object owner, Bindings.ValueChangedCallback callback, ref Bindings.Key key)
        {
            var n = bindings.Follow(bindings.GetNode(ref scope), path.ToString(), false);
            if (n == null) return false;
            n.m_callbacks.Add(callback);
            key = n.m_key;
            return true;
        }

        /// <summary>Asks for the value at a path off the object that source references.</summary>
        public static Bindings.Key Request(Bindings bindings, Bindings.Key scope, TypedValue source, string path,
            object owner, Bindings.ValueChangedCallback callback)
        {
            var target = source.TryCast<ReferenceTypedValue>()?.Value ?? throw new ArgumentException("not a reference", nameof(source));
            var key = bindings.Path(target, path);
            bindings.GetNode(ref key).m_callbacks.Add(callback);
            return key;
        }
    }
}
