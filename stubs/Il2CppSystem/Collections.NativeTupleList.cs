// Stand-in for the native layout of Il2CppSystem.Collections.Generic.List<ValueTuple<int,int,int,int>> that
// HaulInventoryPayload (greenhouse workers) reads and writes: list block +16 _items (array), +24 _size (int32),
// +28 _version (int32); array block +0 class, +24 length (int64), elements at +32 with a 16-byte stride (Item1..Item4
// at 16 + 4i of a boxed tuple, i.e. 4i within an element). For these lists the native block is kept in step with the
// managed items: written when the list is made and by WriteNative, read back by ReadNative.
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace Il2CppSystem.Collections.Generic
{
    public partial class List<T>
    {
        private static readonly bool nativeRows = typeof(T) == typeof(ValueTuple<int, int, int, int>);
        private static bool registered;

        protected override int NativeSize => 32;

        partial void OnCreated();
        partial void OnCreated() { if (nativeRows) WriteNative(); }

        /// <summary>Copies the managed items into the native block (a fresh items array of the list's capacity).</summary>
        internal void WriteNative()
        {
            if (!nativeRows) return;
            Register();
            var capacity = Math.Max(items.Capacity, items.Count);
            var array = IntPtr.Zero;
            if (capacity > 0)
            {
                array = Marshal.AllocHGlobal(32 + capacity * 16);
                unsafe { new Span<byte>((void*)array, 32 + capacity * 16).Clear(); }
                Marshal.WriteIntPtr(array, Il2CppClassPointers.For(typeof(T[])));
                Marshal.WriteInt64(array, 24, capacity);
                for (var i = 0; i < items.Count; i++)
                {
                    var row = (ValueTuple<int, int, int, int>)(object)items[i];
                    Marshal.WriteInt32(array, 32 + i * 16, row.Item1); Marshal.WriteInt32(array, 36 + i * 16, row.Item2);
                    Marshal.WriteInt32(array, 40 + i * 16, row.Item3); Marshal.WriteInt32(array, 44 + i * 16, row.Item4);
                }
            }
            Marshal.WriteIntPtr(Pointer, 16, array);
            Marshal.WriteInt32(Pointer, 24, items.Count);
            Marshal.WriteInt32(Pointer, 28, Marshal.ReadInt32(Pointer, 28) + 1);
        }

        /// <summary>Replaces the managed items with what the native block holds.</summary>
        internal void ReadNative()
        {
            if (!nativeRows) return;
            var array = Marshal.ReadIntPtr(Pointer, 16);
            var count = Marshal.ReadInt32(Pointer, 24);
            items.Clear();
            for (var i = 0; i < count && array != IntPtr.Zero; i++)
                items.Add((T)(object)new ValueTuple<int, int, int, int>(Marshal.ReadInt32(array, 32 + i * 16), Marshal.ReadInt32(array, 36 + i * 16),
                    Marshal.ReadInt32(array, 40 + i * 16), Marshal.ReadInt32(array, 44 + i * 16)));
        }

        private static void Register()
        {
            if (registered) return;
            registered = true;
            IL2CPP.RegisterField(typeof(List<T>), "_items", 16);
            IL2CPP.RegisterField(typeof(List<T>), "_size", 24);
            IL2CPP.RegisterField(typeof(List<T>), "_version", 28);
            for (var i = 0; i < 4; i++) IL2CPP.RegisterField(typeof(T), "Item" + (i + 1), (uint)(16 + 4 * i));
            IL2CPP.RegisterElementSize(typeof(T[]), 16);
        }
    }
}
