using System.Globalization;

namespace JalleDex.Ck3.Agent;

/// <summary>A place in CK3's code, by RVA, with the bytes expected there ("4C 8B 05 ...").</summary>
public sealed record Ck3CodeSite(long Rva, string Expect)
{
    /// <summary>The expected bytes, parsed from <see cref="Expect"/>.</summary>
    public byte[] Bytes { get; } = Expect.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
        .Select(hex => byte.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>"RVA BYTES", the RVA in decimal (or 0x hex), the bytes in hex pairs; null with the reason when it is not.</summary>
    public static Ck3CodeSite? Parse(string line, out string why)
    {
        var parts = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries);
        long rva = 0;
        bool rvaRead = parts.Length > 0 && (parts[0].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(parts[0].Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rva)
            : long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out rva));
        if (!rvaRead || rva <= 0 || parts.Length < 2)
        {
            why = $"'{line}' is not an RVA followed by its bytes";
            return null;
        }
        var bytes = parts[1].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (bytes.Any(b => b.Length != 2 || !byte.TryParse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)))
        {
            why = $"'{line}': the bytes are not hex pairs";
            return null;
        }
        why = string.Empty;
        return new Ck3CodeSite(rva, string.Join(" ", bytes));
    }
}
