// Stand-in for Il2CppInterop.Runtime's IL2CPP API surface: IL2CPP (the il2cpp_* exports, answered from a field/
// element-size table that stand-in types fill in for their native blocks), Il2CppType, ClassInjector, and the
// Il2Cpp array wrappers (thin wrappers over .NET arrays).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static partial class IL2CPP
    {
        private static readonly Dictionary<(IntPtr, string), IntPtr> fields = new();
        private static readonly Dictionary<IntPtr, uint> offsets = new();
        private static readonly Dictionary<IntPtr, int> elementSizes = new();

        /// <summary>Host side: declares that objects of <paramref name="type"/> keep field <paramref name="name"/> at <paramref name="offset"/> of their native block.</summary>
        public static void RegisterField(Type type, string name, uint offset)
        {
            lock (fields)
            {
                var key = (Il2CppClassPointers.For(type), name);
                if (!fields.TryGetValue(key, out var info)) fields[key] = info = Marshal.AllocHGlobal(8);
                offsets[info] = offset;
            }
        }
        /// <summary>Host side: declares the element size of a native array class.</summary>
        public static void RegisterElementSize(Type arrayType, int size) { lock (fields) elementSizes[Il2CppClassPointers.For(arrayType)] = size; }

        public static IntPtr il2cpp_class_get_field_from_name(IntPtr klass, string name) { lock (fields) return fields.TryGetValue((klass, name), out var f) ? f : IntPtr.Zero; }
        public static uint il2cpp_field_get_offset(IntPtr field) { lock (fields) return offsets.TryGetValue(field, out var o) ? o : 0; }
        public static IntPtr il2cpp_object_get_class(IntPtr obj) => obj == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(obj);
        public static int il2cpp_array_element_size(IntPtr klass) { lock (fields) return elementSizes.TryGetValue(klass, out var s) ? s : 0; }
        public static string il2cpp_class_get_name(IntPtr klass) => Il2CppClassPointers.TypeOf(klass)?.Name;
    }

    public static partial class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
        public static Il2CppSystem.Type From(Type type) => Il2CppSystem.Type.From(type);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static partial class ClassInjector
    {
        private static readonly HashSet<Type> registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));
        public static void RegisterTypeInIl2Cpp(Type type) { lock (registered) registered.Add(type); }
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => IsTypeRegisteredInIl2Cpp(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) { lock (registered) return registered.Contains(type); }
        /// <summary>The base wrapper allocates the object's native block itself, so this is Zero.</summary>
        public static IntPtr DerivedConstructorPointer<T>() => IntPtr.Zero;
        public static void DerivedConstructorBody(Il2CppObjectBase objectBase) { }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract partial class Il2CppArrayBase<T> : Il2CppObjectBase, IList<T>, IReadOnlyList<T>, UnityEngine.IInstantiateCopy
    {
        internal T[] items;
        protected Il2CppArrayBase(T[] items) { this.items = items ?? Array.Empty<T>(); }
        public int Length => items.Length;
        public int Count => items.Length;
        public bool IsReadOnly => false;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public bool Contains(T item) => Array.IndexOf(items, item) >= 0;
        public int IndexOf(T item) => Array.IndexOf(items, item);
        public void CopyTo(T[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        void ICollection<T>.Add(T item) => throw new NotSupportedException();
        void ICollection<T>.Clear() => throw new NotSupportedException();
        bool ICollection<T>.Remove(T item) => throw new NotSupportedException();
        void IList<T>.Insert(int index, T item) => throw new NotSupportedException();
        void IList<T>.RemoveAt(int index) => throw new NotSupportedException();
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.items;
        object UnityEngine.IInstantiateCopy.CopyForInstantiate(Func<object, object> remap)
        {
            var copy = (Il2CppArrayBase<T>)MemberwiseClone();
            copy.items = items.Select(i => (T)remap(i)).ToArray();
            copy.ForgetPointer();
            return copy;
        }
    }

    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] arr) : base(arr) { }
        public Il2CppReferenceArray(IntPtr pointer) : base((FromPointer(pointer) as Il2CppArrayBase<T>)?.items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new(arr);
    }

    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] arr) : base(arr) { }
        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new(arr);
    }

    public partial class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(new string[size]) { }
        public Il2CppStringArray(string[] arr) : base(arr) { }
        public static implicit operator Il2CppStringArray(string[] arr) => arr == null ? null : new(arr);
    }
}
