using System.Runtime.InteropServices;

namespace NivalisUnofficialPatch.Core;

// Rows of four int32 values (a native ValueTuple<int,int,int,int>) laid out at 16-byte stride.
internal static class InventoryPayload
{
    internal const int Limit = 65536;

    internal static void Validate(nint data, int count, long capacity)
    {
        if (count < 0 || count > Limit || capacity < 0 || count > capacity || data == 0 && count > 0)
            throw new InvalidDataException("Invalid native inventory payload.");
    }

    internal static List<int[]> Read(nint data, int count, long capacity)
    {
        Validate(data, count, capacity);
        var rows = new List<int[]>(count);
        for (var i = 0; i < count; i++)
            rows.Add([Marshal.ReadInt32(data, i * 16), Marshal.ReadInt32(data, i * 16 + 4), Marshal.ReadInt32(data, i * 16 + 8), Marshal.ReadInt32(data, i * 16 + 12)]);
        return rows;
    }

    internal static void Write(nint data, IReadOnlyList<int[]> rows, long capacity)
    {
        Validate(data, rows.Count, capacity);
        if (rows.Any(row => row is not { Length: 4 })) throw new InvalidDataException("Invalid native inventory tuple.");
        for (var i = 0; i < rows.Count; i++)
            for (var j = 0; j < 4; j++) Marshal.WriteInt32(data, i * 16 + j * 4, rows[i][j]);
    }
}
