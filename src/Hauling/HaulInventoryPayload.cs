/*
 * Reads and builds the native lists of four-int tuples that inventory save data keeps per item
 * type. CheckedArray first confirms the native field offsets and element size it relies on, throws
 * InvalidDataException on any mismatch, and then hands the raw element pointer, count and capacity
 * to InventoryPayload. Read copies rows out of an existing list. Create allocates a list sized for
 * the rows, writes them into its array and then sets the list's size fields directly.
 * HaulInventoryQueries walks containers by native pointer identity and resale usability.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Nivalis.InventorySystem;
using NivalisUnofficialPatch.Core;
using Il2CppMscorlib = Il2CppSystem;

// Safe IL2CPP adapter for Nivalis inventory save payloads.
namespace NivalisUnofficialPatch.Hauling
{
    // IL2CPP collection marshalling for Nivalis item tuples.
    internal static class HaulInventoryPayload
    {
        private static nint CheckedArray(Il2CppMscorlib.Collections.Generic.List<Il2CppMscorlib.ValueTuple<int, int, int, int>> list,
            out int count, out long capacity)
        {
            var tuple = Il2CppClassPointerStore<Il2CppMscorlib.ValueTuple<int, int, int, int>>.NativeClassPtr;
            // Each tuple field ItemN must sit at 16 + 4·(N−1), which puts Item1 through Item4 at
            // offsets 16, 20, 24 and 28.
            for (var i = 0; i < 4; i++)
            {
                var field = IL2CPP.il2cpp_class_get_field_from_name(tuple, "Item" + (i + 1));
                if (field == 0 || (long)IL2CPP.il2cpp_field_get_offset(field) != 16 + i * 4)
                    throw new InvalidDataException("Unsupported native inventory tuple field layout.");
            }
            var pointer = list.Pointer;
            var @class = IL2CPP.il2cpp_object_get_class(pointer);
            foreach (var field in new[] { ("_items", 16u), ("_size", 24u), ("_version", 28u) })
            {
                var info = IL2CPP.il2cpp_class_get_field_from_name(@class, field.Item1);
                if (info == 0 || IL2CPP.il2cpp_field_get_offset(info) != field.Item2)
                    throw new InvalidDataException("Unsupported native inventory list layout.");
            }
            count = Marshal.ReadInt32(pointer, 24);
            var items = Marshal.ReadIntPtr(pointer, 16);
            // The array's length field at offset 24 gives the capacity; a list with no backing
            // array reports capacity 0 and a null data pointer.
            capacity = items != 0 ? Marshal.ReadInt64(items, 24) : 0;
            // Four ints make each element 16 bytes, and the elements start 32 bytes into the array
            // object.
            if (items != 0 &&
                IL2CPP.il2cpp_array_element_size(IL2CPP.il2cpp_object_get_class(items)) != 16)
                throw new InvalidDataException("Unsupported native inventory tuple stride.");
            var data = items != 0 ? items + 32 : 0;
            InventoryPayload.Validate(data, count, capacity);
            return data;
        }

        internal static List<int[]> Read(Il2CppMscorlib.Collections.Generic.List<Il2CppMscorlib.ValueTuple<int, int, int, int>> list)
        {
            var rows = InventoryPayload.Read(CheckedArray(list, out var count, out var capacity), count, capacity);
            // Keeps the managed list wrapper alive until the native reads through its raw pointer
            // have finished.
            GC.KeepAlive(list);
            return rows;
        }

        internal static Il2CppMscorlib.Collections.Generic.List<Il2CppMscorlib.ValueTuple<int, int, int, int>> Create(IReadOnlyList<int[]> rows)
        {
            if (rows.Count > InventoryPayload.Limit) throw new InvalidDataException("Inventory item limit exceeded.");
            var list = new Il2CppMscorlib.Collections.Generic.List<Il2CppMscorlib.ValueTuple<int, int, int, int>>(rows.Count);
            var data = CheckedArray(list, out var count, out var capacity);
            // A freshly constructed list must report zero items before rows are written into its
            // array.
            if (count != 0) throw new InvalidDataException("Native inventory list was not empty.");
            InventoryPayload.Write(data, rows, capacity);
            // The rows were written straight into the array, so _size at offset 24 must be set for
            // the list to expose them; _version at offset 28 is set to 1.
            Marshal.WriteInt32(list.Pointer, 24, rows.Count);
            Marshal.WriteInt32(list.Pointer, 28, 1);
            GC.KeepAlive(list);
            return list;
        }
    }
    /// <summary>Boundary-specific containment checks for native Nivalis collections.</summary>
    internal static class HaulInventoryQueries
    {
        internal static bool Contains(ItemContainer container, ItemInstanceData item)
        {
            // Items are matched by native object pointer, so two separate instances with equal
            // data are not treated as the same item.
            var needle = item.Pointer;
            for (var node = container._items.First; node != null; node = node.Next)
            {
                var data = node.Value._instanceData;
                for (var i = 0; i < data.Count; i++)
                    if (data[i].Pointer == needle) return true;
            }
            return false;
        }

        internal static int CountUsable(ItemContainer container, string itemGuid)
        {
            var count = 0;
            for (var node = container._items.First; node != null; node = node.Next)
            {
                var data = node.Value._instanceData;
                for (var i = 0; i < data.Count; i++)
                    if (data[i].Type.Guid == itemGuid && data[i].Data.UsableForResale) count++;
            }
            return count;
        }
    }
}
