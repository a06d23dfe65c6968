/*
 * Reads Bannerlord's banner icon XML into three id-keyed maps of backgrounds, icons and palette
 * colours. It checks the file's structure and each required attribute, and stops at the first
 * problem with a message that carries the XML line number when one is known. TryLoadFromInstall
 * only builds the path; TryLoad does all the parsing. TryWithIcons returns a new catalog with
 * extra icons added and leaves the current one unchanged. TryNearestColor maps an arbitrary RGB
 * value onto the closest palette swatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Orchestration;

/// <summary>
/// A Bannerlord banner icon: its material and its slot in the material's atlas.
/// </summary>
public readonly record struct BannerlordBannerIcon(
    int Id,
    string MaterialName,
    int TextureIndex);

/// <summary>
/// A colour from Bannerlord's official banner palette.
/// </summary>
public readonly record struct BannerlordBannerColor(
    int Id,
    uint Argb,
    BannerlordRgb Rgb);

/// <summary>
/// Bannerlord's own backgrounds, icons, and palette as read from its
/// banner icon catalogue.
/// </summary>
public sealed class BannerlordBannerCatalog
{
    /// <summary>
    /// This path is relative to the game's install root; TryLoadFromInstall joins it onto that root
    /// with Path.Combine.
    /// </summary>
    public static readonly string NativeRelativePath = Path.Combine(
        "Modules",
        "Native",
        "ModuleData",
        "banner_icons.xml");

    /// <summary>
    /// The constructor is private, so instances come only from TryLoad or TryWithIcons, which have
    /// already checked the contents. The dictionaries are stored as given and are not copied here.
    /// </summary>
    private BannerlordBannerCatalog(
        Dictionary<int, BannerlordBannerBackground> backgrounds,
        Dictionary<int, BannerlordBannerIcon> icons,
        Dictionary<int, BannerlordBannerColor> colors)
    {
        Backgrounds = backgrounds;
        Icons = icons;
        Colors = colors;
    }

    /// <summary>
    /// Each key is the catalogue id, and each stored value carries that same id.
    /// </summary>
    public IReadOnlyDictionary<int, BannerlordBannerBackground> Backgrounds { get; }
    public IReadOnlyDictionary<int, BannerlordBannerIcon> Icons { get; }
    public IReadOnlyDictionary<int, BannerlordBannerColor> Colors { get; }

    /// <summary>
    /// Returns this catalog plus the given icons. An icon whose id is already
    /// present must match the installed one exactly.
    /// </summary>
    public BannerlordBannerCatalog WithIcons(
        IEnumerable<BannerlordBannerIcon> additionalIcons)
    {
        // When TryWithIcons returns true, merged is never null, so the null-forgiving operator
        // below holds.
        if (!TryWithIcons(additionalIcons, out var merged, out var problem))
            throw new ArgumentException(problem, nameof(additionalIcons));
        return merged!;
    }

    public bool TryWithIcons(
        IEnumerable<BannerlordBannerIcon> additionalIcons,
        out BannerlordBannerCatalog? merged,
        out string problem)
    {
        merged = null;
        if (additionalIcons is null)
        {
            problem = "the additional Bannerlord icon collection is unavailable";
            return false;
        }

        // The current icons are copied so that a rejected batch leaves this catalog untouched.
        // Icons added earlier in the same batch also take part in the conflict check, so a
        // repeated id within one batch must match exactly as well.
        var icons = Icons.ToDictionary(pair => pair.Key, pair => pair.Value);
        foreach (var icon in additionalIcons)
        {
            // This is the same 0 to 15 atlas slot range that TryLoad enforces on texture_index in
            // the file.
            if (icon.Id < 0
                || string.IsNullOrWhiteSpace(icon.MaterialName)
                || icon.TextureIndex is < 0 or > 15)
            {
                problem = $"generated Bannerlord icon {icon.Id} has an invalid material or atlas slot";
                return false;
            }

            // Trimming happens before the comparison, so id 7 with material " m " and slot 3
            // matches an installed id 7 "m" slot 3. Installed names were already trimmed by
            // TryRequiredText.
            var normalized = icon with { MaterialName = icon.MaterialName.Trim() };
            if (icons.TryGetValue(icon.Id, out var existing))
            {
                // Record struct equality compares Id, MaterialName (ordinal and case-sensitive)
                // and TextureIndex, so an identical icon is skipped rather than reported as a
                // conflict.
                if (existing == normalized)
                    continue;
                problem = $"generated Bannerlord icon id {icon.Id} conflicts with installed " +
                    $"material '{existing.MaterialName}' slot {existing.TextureIndex}";
                return false;
            }

            icons.Add(icon.Id, normalized);
        }

        // Backgrounds and colours are copied too, so the new catalog shares no dictionary with
        // this one.
        merged = new BannerlordBannerCatalog(
            Backgrounds.ToDictionary(pair => pair.Key, pair => pair.Value),
            icons,
            Colors.ToDictionary(pair => pair.Key, pair => pair.Value));
        problem = string.Empty;
        return true;
    }

    public static bool TryLoadFromInstall(
        string bannerlordInstallRoot,
        out BannerlordBannerCatalog? catalog,
        out string problem)
    {
        if (string.IsNullOrWhiteSpace(bannerlordInstallRoot))
        {
            catalog = null;
            problem = "the Bannerlord install root is empty";
            return false;
        }

        // Only the install root is checked here; whether the joined file exists is left to
        // TryLoad.
        return TryLoad(
            Path.Combine(bannerlordInstallRoot, NativeRelativePath),
            out catalog,
            out problem);
    }

    public static bool TryLoad(
        string bannerIconsPath,
        out BannerlordBannerCatalog? catalog,
        out string problem)
    {
        // The catalog stays null on every failure path below.
        catalog = null;
        if (string.IsNullOrWhiteSpace(bannerIconsPath))
        {
            problem = "the banner icon catalogue path is empty";
            return false;
        }

        XDocument document;
        try
        {
            // SetLineInfo is what lets At add line numbers to messages. Only the exception types
            // listed in the filter are turned into a false return; any other exception propagates.
            document = XDocument.Load(
                bannerIconsPath,
                LoadOptions.SetLineInfo);
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or XmlException
                or ArgumentException
                or NotSupportedException)
        {
            problem = "Bannerlord's banner icon catalogue could not be read (" +
                exception.Message + ")";
            return false;
        }

        // The search covers every descendant, not just the document root, so the element may be
        // nested. Zero or several matches are rejected.
        var roots = Named(document, "BannerIconData").ToList();
        if (roots.Count != 1)
        {
            problem = "the banner icon catalogue must contain exactly one BannerIconData element";
            return false;
        }

        var root = roots[0];
        var backgrounds = new Dictionary<int, BannerlordBannerBackground>();
        var icons = new Dictionary<int, BannerlordBannerIcon>();

        foreach (var group in ChildrenNamed(root, "BannerIconGroup"))
        {
            // The name must be present but is not used. The checks short-circuit, so problem holds
            // the message from the first check that failed.
            if (!TryRequiredInt(group, "id", out var groupId, out problem) ||
                !TryRequiredText(group, "name", out _, out problem) ||
                !TryRequiredBool(group, "is_pattern", out var isPattern, out problem))
                return false;

            var groupBackgrounds = ChildrenNamed(group, "Background").ToList();
            var groupIcons = ChildrenNamed(group, "Icon").ToList();

            // Pattern groups may hold only Background children and other groups only Icon
            // children. Children with any other name are ignored.
            if (isPattern && groupIcons.Count != 0)
            {
                problem = $"pattern banner group {groupId} contains an emblem{At(groupIcons[0])}";
                return false;
            }

            if (!isPattern && groupBackgrounds.Count != 0)
            {
                problem = $"non-pattern banner group {groupId} contains a background{At(groupBackgrounds[0])}";
                return false;
            }

            foreach (var background in groupBackgrounds)
            {
                if (!TryRequiredInt(background, "id", out var id, out problem) ||
                    !TryRequiredText(background, "mesh_name", out var mesh, out problem))
                    return false;

                // One dictionary spans all groups, so background ids must be unique across the
                // whole file, not just within one group.
                if (!backgrounds.TryAdd(
                        id,
                        new BannerlordBannerBackground(id, mesh)))
                {
                    problem = $"the banner icon catalogue repeats background id {id}" + At(background);
                    return false;
                }
            }

            foreach (var icon in groupIcons)
            {
                if (!TryRequiredInt(icon, "id", out var id, out problem) ||
                    !TryRequiredText(icon, "material_name", out var material, out problem) ||
                    !TryRequiredInt(icon, "texture_index", out var textureIndex, out problem))
                    return false;

                if (textureIndex is < 0 or > 15)
                {
                    problem = $"banner icon {id} has texture_index {textureIndex}; Bannerlord permits 0 through 15" + At(icon);
                    return false;
                }

                if (!icons.TryAdd(
                        id,
                        new BannerlordBannerIcon(id, material, textureIndex)))
                {
                    problem = $"the banner icon catalogue repeats icon id {id}" + At(icon);
                    return false;
                }
            }
        }

        // Every BannerColors child of the root contributes, and colour ids must be unique across
        // all of those sets.
        var colors = new Dictionary<int, BannerlordBannerColor>();
        foreach (var colorSet in ChildrenNamed(root, "BannerColors"))
        {
            foreach (var color in ChildrenNamed(colorSet, "Color"))
            {
                if (!TryRequiredInt(color, "id", out var id, out problem) ||
                    !TryRequiredText(color, "hex", out var hex, out problem) ||
                    !TryArgb(hex, out var argb))
                {
                    // TryRequiredInt and TryRequiredText set problem to empty on success. An empty
                    // problem therefore means only TryArgb failed; otherwise the helper's more
                    // specific message is kept.
                    if (string.IsNullOrEmpty(problem))
                        problem = "the banner colour has an invalid hex value" + At(color);
                    return false;
                }

                // Red, green and blue come from bits 16–23, 8–15 and 0–7, and alpha is dropped.
                // For example, 0xFF336699 gives (0x33, 0x66, 0x99).
                var rgb = new BannerlordRgb(
                    (byte)((argb >> 16) & 0xffu),
                    (byte)((argb >> 8) & 0xffu),
                    (byte)(argb & 0xffu));
                if (!colors.TryAdd(
                        id,
                        new BannerlordBannerColor(id, argb, rgb)))
                {
                    problem = $"the banner icon catalogue repeats colour id {id}" + At(color);
                    return false;
                }
            }
        }

        // A file that parses cleanly but lacks any one of the three kinds is still rejected.
        if (backgrounds.Count == 0 || icons.Count == 0 || colors.Count == 0)
        {
            problem = "the banner icon catalogue does not contain backgrounds, icons, and colours";
            return false;
        }

        catalog = new BannerlordBannerCatalog(
            backgrounds,
            icons,
            colors);
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Chooses the nearest Bannerlord swatch from normalized source RGB.
    /// Ties resolve by Bannerlord's catalogue id.
    /// </summary>
    public bool TryNearestColor(BannerlordRgb source, out BannerlordBannerColor nearest)
    {
        nearest = default;
        var hasBest = false;
        var bestDistance = long.MaxValue;
        foreach (var color in Colors.Values)
        {
            // The distance is squared Euclidean distance in RGB. For source (10,20,30) and swatch
            // (12,18,30), it is 4+4+0 = 8.
            var dr = color.Rgb.Red - source.Red;
            var dg = color.Rgb.Green - source.Green;
            var db = color.Rgb.Blue - source.Blue;
            var distance = (long)dr * dr + (long)dg * dg + (long)db * db;
            // The first colour is always accepted. On equal distance the lower id wins, so the
            // result does not depend on dictionary enumeration order.
            if (!hasBest || distance < bestDistance ||
                (distance == bestDistance && color.Id < nearest.Id))
            {
                hasBest = true;
                nearest = color;
                bestDistance = distance;
            }
        }

        // This returns false only when Colors is empty, which TryLoad never allows.
        return hasBest;
    }

    /// <summary>
    /// Only local names are compared, so elements in an XML namespace still match.
    /// </summary>
    private static IEnumerable<XElement> Named(XDocument document, string localName) =>
        document.Descendants()
            .Where(element => string.Equals(
                element.Name.LocalName,
                localName,
                StringComparison.Ordinal));

    private static IEnumerable<XElement> ChildrenNamed(XElement parent, string localName) =>
        parent.Elements()
            .Where(element => string.Equals(
                element.Name.LocalName,
                localName,
                StringComparison.Ordinal));

    private static bool TryRequiredInt(
        XElement element,
        string attributeName,
        out int value,
        out string problem)
    {
        // A missing attribute gives a null string, which fails to parse. Non-integers and negative
        // values are rejected as well. NumberStyles.Integer allows surrounding whitespace and a
        // leading sign.
        if (!int.TryParse(
                element.Attribute(attributeName)?.Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out value) ||
            value < 0)
        {
            problem = $"the {element.Name.LocalName} has an invalid {attributeName}{At(element)}";
            return false;
        }

        problem = string.Empty;
        return true;
    }

    private static bool TryRequiredText(
        XElement element,
        string attributeName,
        out string value,
        out string problem)
    {
        // A missing or whitespace-only attribute both become empty and are reported the same way.
        value = element.Attribute(attributeName)?.Value.Trim() ?? string.Empty;
        if (value.Length == 0)
        {
            problem = $"the {element.Name.LocalName} has no {attributeName}{At(element)}";
            return false;
        }

        problem = string.Empty;
        return true;
    }

    private static bool TryRequiredBool(
        XElement element,
        string attributeName,
        out bool value,
        out string problem)
    {
        // bool.TryParse accepts "true" or "false" in any case, with surrounding whitespace; values
        // such as "1" or "yes" are rejected.
        if (!bool.TryParse(element.Attribute(attributeName)?.Value, out value))
        {
            problem = $"the {element.Name.LocalName} has an invalid {attributeName}{At(element)}";
            return false;
        }

        problem = string.Empty;
        return true;
    }

    private static bool TryArgb(string text, out uint argb)
    {
        argb = 0;
        var value = text.Trim();
        // At most one prefix is removed; any text left after it must be pure hex digits.
        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            value = value[2..];
        else if (value.StartsWith('#'))
            value = value[1..];

        // Six hex digits are taken as opaque RGB.
        if (value.Length == 6)
            value = "ff" + value;
        // For example, "#336699" becomes "ff336699" and parses to 0xFF336699. Any length other
        // than 6 or 8 digits, such as 3-digit shorthand, fails.
        return value.Length == 8 &&
            uint.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out argb);
    }

    private static string At(XElement element)
    {
        IXmlLineInfo line = element;
        return line.HasLineInfo() ? $" at line {line.LineNumber}" : string.Empty;
    }
}
