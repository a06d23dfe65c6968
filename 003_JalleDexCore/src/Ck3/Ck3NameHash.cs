/*
 * Hashes a name to 32 bits: Of encodes it as UTF-8 and hands the bytes to Murmur3 with seed zero,
 * the 32-bit x86 MurmurHash3 built on Rotl.
 */
using System;

namespace JalleDex.Core.Ck3;

public static class Ck3NameHash
{
    public static uint Of(string name)
    {
        if (name == null)
            throw new ArgumentNullException(nameof(name));
        return Murmur3(System.Text.Encoding.UTF8.GetBytes(name), 0);
    }

    public static uint Murmur3(byte[] data, uint seed)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));
        uint h = seed;
        int blocks = data.Length / 4;
        for (int i = 0; i < blocks; i++) {
            uint k = BitConverter.ToUInt32(data, i * 4);
            k *= 0xCC9E2D51; k = Rotl(k, 15); k *= 0x1B873593;
            h ^= k; h = Rotl(h, 13); h = h * 5 + 0xE6546B64;
        }
        uint k1 = 0; int tail = blocks * 4;
        // The one to three bytes after the last whole block are mixed in. Each case falls through,
        // so a 3-byte tail takes bytes 2, 1 and 0.
        switch (data.Length & 3) {
            case 3: k1 ^= (uint)data[tail + 2] << 16; goto case 2;
            case 2: k1 ^= (uint)data[tail + 1] << 8; goto case 1;
            case 1:
                k1 ^= data[tail];
                k1 *= 0xCC9E2D51; k1 = Rotl(k1, 15); k1 *= 0x1B873593;
                h ^= k1; break;
        }
        // Mixing in the length keeps inputs that differ only by trailing zero bytes apart.
        h ^= (uint)data.Length;
        h ^= h >> 16; h *= 0x85EBCA6B; h ^= h >> 13; h *= 0xC2B2AE35; h ^= h >> 16;
        return h;
    }

    private static uint Rotl(uint x, int r) => (x << r) | (x >> (32 - r));
}
