// Stand-in for Il2CppInterop and the Il2CppSystem types the plug-in names: every wrapped object
// gets a unique Pointer, TryCast is a plain cast, and the collections wrap .NET's own, with
// _version moving on each change as the game's do.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer = 0x10000;

        public Il2CppObjectBase() : this(0) { }

        /// <summary>
        /// With no pointer given, the object gets the next value of a counter that starts at
        /// 0x10000 and steps by 16, so each is distinct, whereas Il2CppInterop's wrappers hold the
        /// address of a native object.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) =>
            Pointer = pointer != 0 ? pointer : (nint)Interlocked.Add(ref _lastPointer, 16);

        public IntPtr Pointer { get; }

        /// <summary>
        /// A plain managed cast here; Il2CppInterop's TryCast checks the native object's IL2CPP
        /// class instead.
        /// </summary>
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        private static readonly Dictionary<System.Type, Il2CppSystem.Type> Types = [];

        public static Il2CppSystem.Type Of<T>()
        {
            lock (Types)
            {
                if (!Types.TryGetValue(typeof(T), out var type)) Types[typeof(T)] = type = new Il2CppSystem.Type(typeof(T));
                return type;
            }
        }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>One instance per managed type, so it keys a dictionary by reference.</summary>
    public sealed class Type(System.Type type) : Object
    {
        public string FullName => type.FullName!;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public readonly record struct KeyValuePair<TKey, TValue>(TKey Key, TValue Value);

    public class Dictionary<TKey, TValue> : Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();
        public int _version;

        public int Count => _items.Count;

        public TValue this[TKey key]
        {
            get => _items[key];
            set { _items[key] = value; _version++; }
        }

        public void Add(TKey key, TValue value) { _items.Add(key, value); _version++; }
        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value!);

        public bool Remove(TKey key)
        {
            if (!_items.Remove(key)) return false;
            _version++;
            return true;
        }

        /// <summary>
        /// The walk runs over a copy taken here, so a Remove during it neither throws nor changes
        /// it; the game's Dictionary enumerator throws once the dictionary changes under it.
        /// </summary>
        public Enumerator GetEnumerator() => new(_items.ToList());

        public sealed class Enumerator(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<TKey, TValue>> items)
        {
            private int _at = -1;
            public KeyValuePair<TKey, TValue> Current => new(items[_at].Key, items[_at].Value);
            public bool MoveNext() => ++_at < items.Count;
        }
    }

    public class HashSet<T> : Object
    {
        private readonly System.Collections.Generic.HashSet<T> _items = [];

        public int Count => _items.Count;
        public bool Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public bool Contains(T item) => _items.Contains(item);
        public Enumerator GetEnumerator() => new(_items.ToList());

        public sealed class Enumerator(System.Collections.Generic.List<T> items)
        {
            private int _at = -1;
            public T Current => items[_at];
            public bool MoveNext() => ++_at < items.Count;
        }
    }

    public class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> _items = [];
        public int _version;

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set { _items[index] = value; _version++; }
        }

        public void Add(T item) { _items.Add(item); _version++; }
        public void RemoveAt(int index) { _items.RemoveAt(index); _version++; }
    }
}
