/*
 * Writes little-endian values and raw native memory into a caller-supplied span, advancing Length
 * after each write; Written returns the bytes written so far. Every pointer is written as 8 bytes
 * ahead of its contents, so a zero pointer leaves only that 8-byte marker. Writing past the end of
 * the span throws from Slice.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace NivalisUnofficialPatch;

internal ref struct SnapshotWriter
{
    private Span<byte> buffer;

    internal int Length { get; private set; }

    internal ReadOnlySpan<byte> Written => buffer[..Length];

    internal SnapshotWriter(Span<byte> buffer)
    {
        this.buffer = buffer;
        Length = 0;
    }

    internal void Value(int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(Length, 4), value);
        Length += 4;
    }

    internal void Value(nint value)
    {
        BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(Length, 8), (long)value);
        Length += 8;
    }

    /// <summary>
    /// Copies length bytes starting offset bytes past instance; the pointer itself is written
    /// first.
    /// </summary>
    internal unsafe void Fields(nint instance, int offset, int length)
    {
        Value(instance);

        if (instance == 0)
        {
            return;
        }

        var source = new ReadOnlySpan<byte>((byte*)(instance + offset), length);
        source.CopyTo(buffer.Slice(Length));
        Length += length;
    }

    /// <summary>
    /// Reads a length from offset 0x18 and accepts only 0 to 16 elements of 40 bytes each, copied
    /// from offset 0x20. Example: length 3 writes 8 + 4 + 8 (the pointer again via Fields) + 120 =
    /// 140 bytes.
    /// </summary>
    internal void TargetArray(nint array)
    {
        Value(array);

        if (array == 0)
        {
            return;
        }

        int length = Marshal.ReadInt32(array, 0x18);
        if (length < 0 || length > 16)
        {
            throw new InvalidOperationException("Unexpected volumetric target array length.");
        }

        Value(length);
        Fields(array, 0x20, checked(length * 40));
    }
}
