/*
 * Stand-in for Il2CppInterop and the game's Il2CppSystem types, which can't be had here: objects
 * with a native pointer and TryCast, Il2CppType.Of, and the generic Dictionary and List the game's
 * data is kept in.
 */
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x1000000;

        public Il2CppObjectBase() : this(new IntPtr(Interlocked.Increment(ref _nextPointer)))
        {
        }

        public Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        /// <summary>The native object's address; every object has its own.</summary>
        public IntPtr Pointer { get; }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Of(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object()
        {
        }

        public Object(System.IntPtr pointer) : base(pointer)
        {
        }
    }

    /// <summary>A native type; one instance per managed type.</summary>
    public sealed class Type : Object
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<System.Type, Type> Types = new();

        internal static Type Of(System.Type managed) => Types.GetOrAdd(managed, _ => new Type());
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class Dictionary<TKey, TValue> : Object
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);

        public bool Remove(TKey key) => _items.Remove(key);
    }

    public class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index] => _items[index];

        public void Add(T item) => _items.Add(item);

        public void RemoveAt(int index) => _items.RemoveAt(index);
    }
}
