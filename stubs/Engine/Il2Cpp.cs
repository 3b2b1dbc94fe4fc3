/*
 * Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime) and the IL2CPP copy of the base
 * class library (Il2CppSystem). Objects here are managed: Pointer is a fake address, unique and
 * stable per object; struct arrays alone point at real memory, laid out like an IL2CPP array.
 */
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        private static long next = 0x10000;

        public IntPtr Pointer { get; }

        protected Il2CppObjectBase() : this(IntPtr.Zero) { }

        protected Il2CppObjectBase(IntPtr pointer) =>
            Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Add(ref next, 16);

        /// <summary>
        /// A plain managed as-cast, so it returns this same object, or null when the managed type
        /// does not fit; the real TryCast checks the object's IL2CPP class and returns a T wrapper
        /// over the same pointer.
        /// </summary>
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => new(GetType());
    }

    public class Delegate : Object
    {
        /// <summary>The managed delegate this one calls.</summary>
        public System.Delegate? Managed { get; set; }
    }

    public class MulticastDelegate : Delegate { }

    public class Type : Object
    {
        public Type(System.Type type) => Managed = type;
        public System.Type Managed { get; }
        public string Name => Managed.Name;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected Il2CppArrayBase(IntPtr pointer) : base(pointer) { }

        public abstract int Length { get; }
        public abstract T this[int index] { get; set; }

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Length; i++) yield return this[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Unmoving memory laid out as IL2CPP lays out an array: four pointer-sized header
    /// words (class, monitor, bounds, length), then the elements. It lives as long as this object.</summary>
    public unsafe class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        private static readonly int Header = 4 * IntPtr.Size;
        private readonly byte[] memory;

        public Il2CppStructArray(long length) : this(GC.AllocateArray<byte>(Header + (int)length * sizeof(T), pinned: true)) =>
            ((IntPtr*)Pointer)[3] = (IntPtr)length;

        private Il2CppStructArray(byte[] memory) : base(Marshal.UnsafeAddrOfPinnedArrayElement(memory, 0)) => this.memory = memory;

        public Il2CppStructArray(T[] items) : this(items.Length) => items.CopyTo(Span);

        internal Span<T> Span => new((byte*)Pointer + Header, Length);
        public override int Length => (int)((IntPtr*)Pointer)[3];
        public override T this[int index]
        {
            get => Span[index];
            set => Span[index] = value;
        }

        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        private readonly T[] items;

        /// <summary>
        /// Keeps the caller's array itself, so writes through the indexer change that array; the
        /// real constructor copies the elements into a newly allocated IL2CPP array.
        /// </summary>
        public Il2CppReferenceArray(T[] items) : base(IntPtr.Zero) => this.items = items;

        public override int Length => items.Length;
        public override T this[int index] { get => items[index]; set => items[index] = value; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in an IL2CPP delegate type, whose Invoke calls Managed.</summary>
        public static T? ConvertDelegate<T>(Delegate @delegate) where T : Il2CppSystem.Delegate, new() =>
            new T { Managed = @delegate };
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Class)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// The body is empty in this stub, so nothing is registered; the real method registers the
        /// managed class with the IL2CPP runtime so IL2CPP can create and call it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>Only here so the namespace the plug-in opens exists; nothing in it is called.</summary>
    public static class Il2CppObjectPool { }
}

namespace Il2CppSystem.Collections.Generic
{
    using System.Collections;
    using System.Collections.Generic;

    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new();

        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class KeyValuePair<TKey, TValue>
    {
        public KeyValuePair(TKey key, TValue value) { Key = key; Value = value; }
        public TKey Key { get; }
        public TValue Value { get; }
    }

    public class Dictionary<TKey, TValue> : Object where TKey : notnull
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> items = new();

        public int Count => items.Count;
        public TValue this[TKey key] { get => items[key]; set => items[key] = value; }
        public bool ContainsKey(TKey key) => items.ContainsKey(key);
        public bool Remove(TKey key) => items.Remove(key);
        public Enumerator GetEnumerator() => new(items.GetEnumerator());

        public class Enumerator
        {
            private System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator inner;

            internal Enumerator(System.Collections.Generic.Dictionary<TKey, TValue>.Enumerator inner) => this.inner = inner;

            public bool MoveNext() => inner.MoveNext();
            public KeyValuePair<TKey, TValue> Current => new(inner.Current.Key, inner.Current.Value);
        }
    }
}
