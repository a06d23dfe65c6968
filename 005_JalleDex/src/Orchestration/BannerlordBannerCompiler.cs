/*
 * Checks an ordered list of banner layers against the installed Bannerlord catalogue and turns it
 * into a dot-joined code of ten integers per layer, which BannerCode.TryCanonicalize then
 * rewrites. Layer zero must use a background mesh and every later layer an icon mesh. Every
 * layer's two colours must be in the palette and its sizes must be positive. The first failing
 * check ends the call with a message and an empty code.
 */
using System.Globalization;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// <summary>Encodes ten-value banner layers into Bannerlord's dot-separated banner code grammar.</summary>
public static class BannerlordBannerCompiler
{
    /// <summary>Bannerlord's hard layer cap, including the mandatory background.</summary>
    public const int MaximumLayers = 33;

    /// <summary>Serializes the ordered layer list: mesh, color, color two, size X, size Y, X position, Y position, stroke, mirror, rotation.</summary>
    public static bool TrySerialize(BannerlordBannerCatalog catalog, IReadOnlyList<BannerlordBannerLayer> layers,
                                    out string code, out string problem)
    {
        // The code starts empty, so every early return hands back an empty string, and each path
        // sets problem.
        code = string.Empty;
        if (catalog == null)
        {
            problem = "Bannerlord's banner catalogue is unavailable";
            return false;
        }
        // Layer zero is always treated as the background, so a list of one layer fails just as a
        // null list does.
        if (layers == null || layers.Count < 2)
        {
            problem = "a generated banner needs a background and at least one emblem layer";
            return false;
        }
        // The cap counts the background too, so at most 32 emblem layers fit.
        if (layers.Count > MaximumLayers)
        {
            problem = $"the generated banner has {layers.Count} layers; Bannerlord permits at most {MaximumLayers}";
            return false;
        }
        var fields = new List<string>(layers.Count * 10);
        for (var index = 0; index < layers.Count; index++)
        {
            var layer = layers[index];
            // Colours are checked before the mesh, so a layer with both faults reports its colour.
            if (!catalog.Colors.ContainsKey(layer.ColorId) || !catalog.Colors.ContainsKey(layer.ColorId2))
            {
                problem = $"banner layer {index + 1} uses a colour absent from the installed catalogue";
                return false;
            }
            // The background and emblem id spaces are checked separately. A background id placed
            // on a later layer fails unless the same id also exists among the icons.
            if (index == 0)
            {
                if (!catalog.Backgrounds.ContainsKey(layer.MeshId))
                {
                    problem = $"background {layer.MeshId} is absent from the installed catalogue";
                    return false;
                }
            }
            else if (!catalog.Icons.ContainsKey(layer.MeshId))
            {
                problem = $"emblem {layer.MeshId} on layer {index + 1} is absent from the installed catalogue";
                return false;
            }
            // Only sizes are range-checked here; positions and rotation pass through as given,
            // negatives included.
            if (layer.SizeX <= 0 || layer.SizeY <= 0)
            {
                problem = $"banner layer {index + 1} has an empty size";
                return false;
            }
            Add(fields, layer.MeshId);
            Add(fields, layer.ColorId);
            Add(fields, layer.ColorId2);
            Add(fields, layer.SizeX);
            Add(fields, layer.SizeY);
            Add(fields, layer.PositionX);
            Add(fields, layer.PositionY);
            Add(fields, layer.DrawStroke == true ? 1 : 0);
            Add(fields, layer.Mirror == true ? 1 : 0);
            Add(fields, layer.Rotation);
        }
        // On failure the code is reset to empty, whatever the canonicalizer wrote, while its
        // problem text is kept.
        if (!BannerCode.TryCanonicalize(string.Join('.', fields), out code, out problem))
        {
            code = string.Empty;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Invariant formatting keeps each field a plain integer with a '-' sign, so no locale
    /// separator can mix with the dots.
    /// </summary>
    private static void Add(List<string> fields, int value) => fields.Add(value.ToString(CultureInfo.InvariantCulture));
}
