using System.Buffers;
using System.Text;

namespace JalleDex.Ck3;

/// <summary>
/// Read CK3's inline UTF-8 strings: at +0x00 either a 16-byte inline buffer
/// (when the capacity is under 16) or a pointer to heap bytes; never
/// null-terminated. Length is at +0x10 and capacity at +0x18.
/// </summary>
public static class Ck3String
{
    public static string? Read(ICk3Memory process, long address)
    {
        // 32 bytes covers the whole header: the buffer or pointer at 0, the length at 16 and the
        // capacity at 24.
        byte[]? block = process.Read(address, 32);
        if (block == null) return null;
        long length = BitConverter.ToInt64(block, 16);
        long capacity = BitConverter.ToInt64(block, 24);
        // A length over 4096 or a capacity below the length is taken as not a string, and nothing
        // more is read.
        if (length is < 0 or > 4096 || capacity < length) return null;
        if (length == 0) return string.Empty;
        byte[]? bytes;
        // A capacity under 16 means the bytes are inline.
        if (capacity < 16)
        {
            // The length never exceeds the capacity, so it is at most 15 here and fits the 16-byte
            // inline buffer.
            bytes = new byte[length];
            Array.Copy(block, 0, bytes, 0, length);
        }
        else
        {
            long pointer = BitConverter.ToInt64(block, 0);
            // Pointers outside the user-mode range are refused before any read is made through
            // them.
            if (pointer is <= 0x10000 or >= 0x7FFFFFFFFFFF) return null;
            bytes = process.Read(pointer, (int)length);
        }
        return bytes == null ? null : Encoding.UTF8.GetString(bytes);
    }
}
