// Stand-in for Il2CppInterop.Runtime's object wrapper (Il2CppObjectBase), its object pool and the injection attributes.
// Every wrapper owns a zeroed native block (its Pointer): offset 0 holds the class pointer of its .NET type;
// a subclass that needs a larger block overrides NativeSize.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> live = new();
        private IntPtr pointer;

        public Il2CppObjectBase() { }
        public Il2CppObjectBase(IntPtr pointer) { if (pointer != IntPtr.Zero) Adopt(pointer); }

        /// <summary>Size in bytes of this object's native block (at least 16: class pointer and monitor).</summary>
        protected virtual int NativeSize => 16;

        public IntPtr Pointer
        {
            get
            {
                if (pointer == IntPtr.Zero)
                {
                    var size = Math.Max(16, NativeSize);
                    var block = Marshal.AllocHGlobal(size);
                    unsafe { new Span<byte>((void*)block, size).Clear(); }
                    Marshal.WriteIntPtr(block, Il2CppClassPointers.For(GetType()));
                    Adopt(block);
                }
                return pointer;
            }
        }

        /// <summary>A memberwise copy of a wrapper drops the original's block and gets its own.</summary>
        internal void ForgetPointer() => pointer = IntPtr.Zero;

        private void Adopt(IntPtr block)
        {
            pointer = block;
            lock (live) if (!live.TryGetValue(block, out var owner) || !owner.TryGetTarget(out _)) live[block] = new WeakReference<Il2CppObjectBase>(this);
        }

        /// <summary>The wrapper that owns this native block, if it is alive.</summary>
        public static Il2CppObjectBase FromPointer(IntPtr block)
        {
            lock (live) return block != IntPtr.Zero && live.TryGetValue(block, out var weak) && weak.TryGetTarget(out var target) ? target : null;
        }

        public bool WasCollected => false;

        /// <summary>Instantiate: the copy's native block starts as a copy of the original's (class pointer aside).</summary>
        internal void CopyNativeFrom(Il2CppObjectBase original)
        {
            if (original.pointer == IntPtr.Zero) return;
            var size = Math.Max(16, original.NativeSize);
            unsafe { new Span<byte>((void*)original.pointer, size).Slice(8).CopyTo(new Span<byte>((void*)Pointer, size).Slice(8)); }
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T ?? Il2CppInterfaceCast.Wrap<T>(this);

        public T Cast<T>() where T : Il2CppObjectBase =>
            TryCast<T>() ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
    }

    /// <summary>Casts to an interop type the object isn't (an Il2CppSystem interface wrapper): builds the wrapper over the same Pointer.</summary>
    internal static class Il2CppInterfaceCast
    {
        internal static T Wrap<T>(Il2CppObjectBase source) where T : Il2CppObjectBase
        {
            if (!typeof(T).IsInterfaceWrapper()) return null;
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            return ctor == null ? null : (T)ctor.Invoke(new object[] { source.Pointer });
        }

        private static bool IsInterfaceWrapper(this Type type) => type.GetCustomAttributes(typeof(Il2CppInterfaceAttribute), true).Length > 0;
    }

    /// <summary>Marks a stand-in class that wraps an IL2CPP interface (Cast builds it over another object's Pointer).</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class Il2CppInterfaceAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime.Runtime
{
    public static partial class Il2CppObjectPool
    {
        public static T Get<T>(IntPtr pointer) where T : InteropTypes.Il2CppObjectBase => InteropTypes.Il2CppObjectBase.FromPointer(pointer) as T;
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed partial class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppInterop.Runtime
{
    /// <summary>One native class block per .NET type; the class pointer stored at offset 0 of each object's block.</summary>
    public static partial class Il2CppClassPointers
    {
        private static readonly Dictionary<Type, IntPtr> byType = new();
        private static readonly Dictionary<IntPtr, Type> byPointer = new();

        public static IntPtr For(Type type)
        {
            lock (byType)
            {
                if (byType.TryGetValue(type, out var existing)) return existing;
                var block = Marshal.AllocHGlobal(256);
                unsafe { new Span<byte>((void*)block, 256).Clear(); }
                byType[type] = block; byPointer[block] = type;
                return block;
            }
        }

        public static Type TypeOf(IntPtr classPointer) { lock (byType) return byPointer.TryGetValue(classPointer, out var type) ? type : null; }
    }

    public static partial class Il2CppClassPointerStore<T>
    {
        public static IntPtr NativeClassPtr => Il2CppClassPointers.For(typeof(T));
    }
}
