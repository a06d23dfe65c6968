using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace JalleDex.Core.Ck3;

/// Shield colours. A `null` channel is one the design did not name.
public sealed record LiveCoatOfArmsColors(
    LiveColor? Color1,
    LiveColor? Color2,
    LiveColor? Color3);

/// One charge: a texture, its channels, and every copy of it on the shield. More than one
/// instance is one charge drawn more than once.
public sealed record LiveCoatOfArmsEmblem(
    string Texture,
    LiveCoatOfArmsColors Colors,
    IReadOnlyList<LiveCoatOfArmsInstance> Instances);

// LiveCoatOfArmsInstance is built from LiveCoatOfArmsInstance.cs.

/// The brush of a coat of arms: the pattern everything is coloured by, the colours, and the
/// charges in the order they are listed. The design is read out of CK3's files; nothing here is
/// drawn.
public sealed record LiveCoatOfArms(
    string Pattern,
    LiveCoatOfArmsColors Colors,
    IReadOnlyList<LiveCoatOfArmsEmblem> Emblems)
{
    /// A design that names no pattern is drawn on the game's own field.
    public bool HasImplicitField =>
        string.IsNullOrWhiteSpace(Pattern);

    /// A design is drawable if it names a pattern or has something on it.
    public bool IsUsable => !HasImplicitField || Emblems.Count > 0;

    /// Everything in the design that decides how it is drawn, spelled exactly - a value's identity,
    /// not its nearest short print - for the cache.
    public string Fingerprint()
    {
        var text = new StringBuilder();
        // Appending a null Pattern adds nothing, so null and empty patterns fingerprint alike.
        text.Append(Pattern);
        Append(text, Colors);
        foreach (var emblem in Emblems)
        {
            text.Append('|').Append(emblem.Texture);
            Append(text, emblem.Colors);
            // Instances are taken in list order; the same copies listed in another order give a
            // different fingerprint.
            foreach (var instance in emblem.Instances)
            {
                text.Append('@').Append(Exact(instance.X)).Append(',').Append(Exact(instance.Y)).Append(',')
                    .Append(Exact(instance.ScaleX)).Append(',').Append(Exact(instance.ScaleY)).Append(',')
                    .Append(Exact(instance.Rotation));
            }
        }

        return text.ToString();
    }

    private static void Append(StringBuilder text, LiveCoatOfArmsColors colors)
    {
        foreach (var channel in new[] { colors.Color1, colors.Color2, colors.Color3 })
        {
            // An unnamed channel prints "-" so it cannot match a colour; (255, 0, 0) followed by
            // two unnamed channels gives ":255.0.0:-:-".
            text.Append(':').Append(channel is { } c ? $"{c.R}.{c.G}.{c.B}" : "-");
        }
    }

    /// <summary>
    /// "R" gives text that reads back as the same double, so values differing in the last bit still
    /// differ here; invariant culture keeps '.' as the decimal mark, apart from the ',' separator.
    /// </summary>
    private static string Exact(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
