/*
 * Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime) and the IL2CPP copy of the base
 * class library (Il2CppSystem). Objects here are managed: Pointer is a fake address, unique and
 * stable per object; struct arrays alone hold real native memory laid out like an IL2CPP array.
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

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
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

    /// <summary>Native memory as IL2CPP lays out an array: four pointer-sized header words
    /// (class, monitor, bounds, length), then the elements.</summary>
    public unsafe class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        private static readonly int Header = 4 * IntPtr.Size;

        public Il2CppStructArray(long length) : base(Marshal.AllocHGlobal(Header + (int)length * sizeof(T)))
        {
            new Span<byte>((void*)Pointer, Header + (int)length * sizeof(T)).Clear();
            ((IntPtr*)Pointer)[3] = (IntPtr)length;
        }

        public Il2CppStructArray(T[] items) : this(items.Length) => items.CopyTo(Span);

        ~Il2CppStructArray() => Marshal.FreeHGlobal(Pointer);

        private Span<T> Span => new((byte*)Pointer + Header, Length);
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

        public Il2CppReferenceArray(T[] items) : base(IntPtr.Zero) => this.items = items;
        public Il2CppReferenceArray(long length) : this(new T[length]) { }

        public override int Length => items.Length;
        public override T this[int index] { get => items[index]; set => items[index] = value; }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => new(items);
    }
}
