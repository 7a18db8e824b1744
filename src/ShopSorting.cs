using System.Buffers.Binary;

namespace NivalisUnofficialPatch;

// One entry of the shop's sort list: the native ordering value and its direction.
internal readonly record struct ShopSortOption(int Ordering, bool Descending);

// The element storage of InventoryItemFilteringUi.sortingValues: records of 8 bytes,
// the ordering as a 32-bit value at 0 and the descending flag as one byte at 4.
internal static class ShopSortBuffer
{
    internal const int RecordSize = 8;

    internal static IEnumerable<ShopSortOption> Read(ReadOnlySpan<byte> data, int length)
    {
        var options = new List<ShopSortOption>(length);
        for (int i = 0; i < length; i++) options.Add(ReadAt(data, length, i));
        return options;
    }

    internal static ShopSortOption ReadAt(ReadOnlySpan<byte> data, int length, int index)
    {
        if ((uint)index >= (uint)length || data.Length < length * RecordSize)
            throw new IndexOutOfRangeException("Shop sort entry is outside its storage.");
        ReadOnlySpan<byte> record = data.Slice(index * RecordSize, RecordSize);
        return new ShopSortOption(BinaryPrimitives.ReadInt32LittleEndian(record), record[4] != 0);
    }

    internal static void Write(Span<byte> data, ShopSortOption[] options)
    {
        if (data.Length < options.Length * RecordSize)
            throw new IndexOutOfRangeException("Shop sort storage is smaller than its entries.");
        for (int i = 0; i < options.Length; i++)
        {
            Span<byte> record = data.Slice(i * RecordSize, RecordSize);
            record.Clear();
            BinaryPrimitives.WriteInt32LittleEndian(record, options[i].Ordering);
            record[4] = options[i].Descending ? (byte)1 : (byte)0;
        }
    }
}

internal static class ShopOrdering
{
    // Price order; equal prices keep their native order, in either direction.
    internal static int Compare(int priceA, int nativeA, int priceB, int nativeB, bool descending)
    {
        int price = descending ? priceB.CompareTo(priceA) : priceA.CompareTo(priceB);
        return price != 0 ? price : nativeA.CompareTo(nativeB);
    }
}
