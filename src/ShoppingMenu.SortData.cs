using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Nivalis.UI;

namespace NivalisUnofficialPatch;

internal static partial class ShoppingMenu
{
    // The element storage of a native sort list, the 8-byte SortingPair records ShopSortBuffer reads and writes.
    private static Span<byte> SortData(Il2CppStructArray<InventoryItemFilteringUi.SortingPair> values) =>
        MemoryMarshal.AsBytes(values.AsSpan());
}
