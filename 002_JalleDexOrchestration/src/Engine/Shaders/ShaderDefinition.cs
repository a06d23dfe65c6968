/*
 * Describes a shader with its variants and options, mapping an option name to its bit in a 64-bit
 * mask and a variant name to a hash mixed with Guid32.
 */
using System.Text;

namespace JalleDex.Orchestration.Engine.Shaders;

public sealed record ShaderDefinition(
    string Name,
    uint Guid32,
    IReadOnlyDictionary<string, string> Variants,
    IReadOnlyList<string> Options,
    uint SystemMask,
    int Type,
    uint Flags = 0)
{
    public ulong Bit(string option)
    {
        // Only the first 64 options can have bits; an unknown or later option returns 0, and with
        // duplicate names the first one wins.
        for (var i = 0; i < Options.Count && i < 64; i++)
        {
            if (string.Equals(Options[i], option, StringComparison.Ordinal))
            {
                return 1UL << i;
            }
        }

        return 0;
    }

    // djb2 as the game uses it.
    public uint HashOf(string variant)
    {
        var checksum = 5381U;
        foreach (var character in Encoding.UTF8.GetBytes(variant))
        {
            // Each UTF-8 byte is sign-extended, so a byte of 0x80 or more adds a negative amount;
            // for example 0xC3 adds 0xFFFFFFC3, with wrapping modulo 2^32.
            checksum = unchecked(checksum * 33 + (uint)(sbyte)character);
        }

        return checksum ^ Guid32;
    }
}
