/*
 * Models coat-of-arms data as immutable records, with helpers that turn colors and list references
 * to and from prefixed strings. Color literals round-trip through Encode and TryDecode. List
 * references round-trip through Encode and TryGetListName. Unstated coat colors are filled from
 * the first non-blank emblem color, falling back to "white". Unstated emblem colors inherit the
 * coat's first color.
 */
namespace JalleDex.Ck3;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record Ck3CoatOfArmsColor(
    string Key,
    string Space,
    IReadOnlyList<double> Channels);

public static class Ck3CoatOfArmsColorLiteral
{
    private const string Prefix = "@ck3-color:";

    public static string Encode(string space, IReadOnlyList<double> channels)
    {
        if (string.IsNullOrWhiteSpace(space))
            throw new ArgumentException("A CK3 color literal needs a color space.", nameof(space));
        if (channels is null)
            throw new ArgumentNullException(nameof(channels));
        return Prefix
            + space.Trim().ToLowerInvariant()
            + ":"
            + string.Join(",", channels.Select(channel =>
                channel.ToString("R", System.Globalization.CultureInfo.InvariantCulture)));
    }

    public static bool TryDecode(string? encoded, out Ck3CoatOfArmsColor? color)
    {
        color = null;
        if (string.IsNullOrWhiteSpace(encoded)
            || !encoded.StartsWith(Prefix, StringComparison.Ordinal))
            return false;
        // The search starts after the prefix, so -1 (no colon) and an empty space both fail the
        // check that follows.
        var colon = encoded.IndexOf(':', Prefix.Length);
        if (colon <= Prefix.Length || colon == encoded.Length - 1)
            return false;
        // The space is taken as written, not lowercased as Encode does.
        var space = encoded[Prefix.Length..colon];
        var values = encoded[(colon + 1)..].Split(',');
        var channels = new double[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            // Empty segments such as in "1,,2" fail to parse, and NaN or infinity is rejected, so
            // one bad channel fails the whole literal.
            if (!double.TryParse(values[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value)
                || !double.IsFinite(value))
                return false;
            channels[i] = value;
        }
        // The key is the full encoded string, not only the channel part.
        color = new Ck3CoatOfArmsColor(encoded, space, channels);
        return true;
    }
}

public sealed record Ck3CoatOfArmsColors(
    string? Color1 = null,
    string? Color2 = null,
    string? Color3 = null);

public sealed record Ck3CoatOfArmsInstance(
    double X = 50,
    double Y = 50,
    double ScaleX = 50,
    double ScaleY = 50,
    double Rotation = 0);

public sealed record Ck3CoatOfArmsEmblem(
    string Texture,
    Ck3CoatOfArmsColors? Colors = null,
    IReadOnlyList<Ck3CoatOfArmsInstance>? Instances = null);

public static class Ck3CoatOfArmsListReference
{
    public const string Prefix = "list:";

    public static string Encode(string listName) => Prefix + listName;

    /// <summary>
    /// A bare "list:" has no name, so it returns false with an empty name.
    /// </summary>
    public static bool TryGetListName(string? textureOrReference, out string listName)
    {
        if (textureOrReference is not null
            && textureOrReference.StartsWith(Prefix, StringComparison.Ordinal)
            && textureOrReference.Length > Prefix.Length)
        {
            listName = textureOrReference[Prefix.Length..];
            return true;
        }
        listName = string.Empty;
        return false;
    }
}

// Ck3CoatOfArmsLayerKind: the copy in HeraldryActionManifest.cs is the one used.

public sealed record Ck3CoatOfArmsLayer(
    Ck3CoatOfArmsLayerKind Kind,
    string Texture,
    Ck3CoatOfArmsColors? Colors,
    Ck3CoatOfArmsInstance Transform);

public static class Ck3ImplicitField
{
    public const string Pattern = "pattern_solid.dds";

    public static Ck3CoatOfArmsColors Colors(Ck3CoatOfArmsColors stated,
                                             IEnumerable<Ck3CoatOfArmsEmblem> emblems)
    {
        // The null-coalescing operator skips only null, so a stated whitespace color is kept.
        // Otherwise emblems are scanned in order, each as Color1, Color2, Color3. For example, a
        // first emblem with only Color2 "red" gives "red".
        var color1 = stated.Color1
            ?? emblems.SelectMany(emblem =>
                    new[] { emblem.Colors?.Color1, emblem.Colors?.Color2, emblem.Colors?.Color3 })
                .FirstOrDefault(color => !string.IsNullOrWhiteSpace(color))
            ?? "white";
        // Color2 falls back to the chosen Color1, and Color3 is left as stated.
        return stated with { Color1 = color1, Color2 = stated.Color2 ?? color1 };
    }
}

public static class Ck3UnstatedColors
{
    public static Ck3CoatOfArmsColors Coat(Ck3CoatOfArmsColors stated,
                                           IEnumerable<Ck3CoatOfArmsEmblem> emblems)
    {
        // Because a stated Color1 returns early, Color2 is not filled in that case.
        if (stated.Color1 is not null) return stated;
        return Ck3ImplicitField.Colors(stated, emblems);
    }

    public static Ck3CoatOfArmsColors Emblem(Ck3CoatOfArmsColors emblem, Ck3CoatOfArmsColors coat)
    {
        if (emblem.Color1 is not null) return emblem;
        // Only Color1 is inherited, and it stays null when the coat's Color1 is null.
        return emblem with { Color1 = coat.Color1 };
    }
}
