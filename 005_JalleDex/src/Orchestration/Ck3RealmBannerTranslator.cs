/*
 * Turns a resolved CK3 coat of arms into a serialized Bannerlord banner code by one of two routes.
 * The stock route maps each CK3 texture to an installed Bannerlord background or emblem. The
 * generated route stacks heraldry-pack masks over a solid field. The main TryTranslate overload
 * takes the generated route only when a heraldry pack is supplied, covers every layer and augments
 * the catalogue; otherwise it takes the stock route. Both routes map every CK3 colour to its
 * nearest Bannerlord palette id, pad a field-only banner with a fixed emblem, and finish in
 * BannerlordBannerCompiler.TrySerialize.
 */
using JalleDex.Ck3;

namespace JalleDex.Orchestration;

/// <summary>
/// Converts an already resolved CK3 coat of arms into Bannerlord banner layers, using the
/// stock atlas vocabulary or, when complete, generated heraldry masks. Colours are mapped
/// to the nearest Bannerlord palette entry.
/// </summary>
public static class Ck3RealmBannerTranslator
{
    /// <summary>
    /// Icon id appended as a second layer whenever a translation produces only the field; each path
    /// checks it exists in the catalogue before using it.
    /// </summary>
    internal const int MinimumEmblemIcon = 503;

    /// <summary>
    /// Stock-only entry point: the heraldry pack is never consulted.
    /// </summary>
    public static bool TryTranslate(
        Ck3ResolvedCoatOfArms source,
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        out string code,
        out string problem)
    {
        return TryTranslateStock(source, ck3, bannerlord, out code, out problem);
    }

    /// <summary>
    /// Same as the full overload but discards the approximation flag and the required fingerprint.
    /// </summary>
    public static bool TryTranslate(
        Ck3ResolvedCoatOfArms source,
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        Ck3HeraldryPackCatalog? heraldry,
        out string code,
        out string problem)
    {
        return TryTranslate(
            source,
            ck3,
            bannerlord,
            heraldry,
            out code,
            out problem,
            out _,
            out _);
    }

    /// <summary>
    /// Same as the full overload but discards the required heraldry fingerprint.
    /// </summary>
    public static bool TryTranslate(
        Ck3ResolvedCoatOfArms source,
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        Ck3HeraldryPackCatalog? heraldry,
        out string code,
        out string problem,
        out bool approximated)
    {
        return TryTranslate(
            source,
            ck3,
            bannerlord,
            heraldry,
            out code,
            out problem,
            out approximated,
            out _);
    }

    /// <summary>
    /// Chooses between the generated and stock translations and reports whether layers were dropped
    /// and which heraldry pack the code depends on.
    /// </summary>
    public static bool TryTranslate(
        Ck3ResolvedCoatOfArms source,
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        Ck3HeraldryPackCatalog? heraldry,
        out string code,
        out string problem,
        out bool approximated,
        out string? requiredHeraldryFingerprint)
    {
        // Both outputs are reset first, so every stock fallback reports no approximation and no
        // fingerprint.
        approximated = false;
        requiredHeraldryFingerprint = null;
        // A null pack or any layer lacking a mask goes straight to the stock route.
        if (heraldry is null || !HasCompleteGeneratedAssets(source, heraldry))
        {
            return TryTranslateStock(source, ck3, bannerlord, out code, out problem);
        }

        // The augmented catalogue holds the generated mask icons as well as the stock ones. If
        // augmenting fails, generatedProblem is dropped and the stock route is used instead.
        if (!heraldry.TryAugment(
            bannerlord,
            out BannerlordBannerCatalog generatedCatalogue,
            out string generatedProblem))
        {
            return TryTranslateStock(source, ck3, bannerlord, out code, out problem);
        }

        // The augmented catalogue is used for colour lookup, icon validation and serialization. A
        // failure here is returned directly rather than retried through the stock route.
        bool translated = TryTranslateGenerated(
            source,
            ck3,
            generatedCatalogue,
            heraldry,
            out code,
            out problem,
            out approximated);
        if (translated)
        {
            // Set only on success, so a caller gets a fingerprint only when the returned code uses
            // that pack's icons.
            requiredHeraldryFingerprint = heraldry.Manifest.SourceFingerprint;
        }

        return translated;
    }

    /// <summary>
    /// Maps each draw layer to a reviewed stock Bannerlord asset. A background-role layer becomes
    /// the single field, and every other layer becomes an emblem in draw order.
    /// </summary>
    private static bool TryTranslateStock(
        Ck3ResolvedCoatOfArms source,
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        out string code,
        out string problem)
    {
        // code stays empty on every failure path; problem is set by whichever check fails first.
        code = string.Empty;
        if (source is null)
        {
            problem = "CK3 did not resolve a coat of arms";
            return false;
        }

        if (ck3 is null)
        {
            problem = "CK3's coat-of-arms catalogue is unavailable";
            return false;
        }

        if (bannerlord is null)
        {
            problem = "Bannerlord's banner catalogue is unavailable";
            return false;
        }

        List<BannerlordBannerLayer> backgrounds = [];
        BannerlordBannerLayer? field = null;
        // One unmappable or uninstalled texture aborts the whole translation; nothing is skipped.
        foreach (var layer in source.DrawLayers)
        {
            if (!Ck3BannerTextureSemantics.TryResolve(layer.Texture, out var semantic))
            {
                problem = $"CK3 texture '{layer.Texture}' has no stock Bannerlord equivalent";
                return false;
            }

            if (!semantic.TryValidateInstalledResource(bannerlord, out string resourceProblem))
            {
                problem =
                    $"CK3 texture '{layer.Texture}' cannot use its reviewed stock resource " +
                    $"({resourceProblem})";
                return false;
            }

            if (!TryColors(
                layer.Colors,
                ck3,
                bannerlord,
                out int firstColor,
                out int secondColor,
                out problem))
            {
                return false;
            }

            // Each background-role layer replaces any earlier field, so only the last one
            // survives.
            if (semantic.Role == BannerlordBannerAssetRole.Background)
            {
                // A coloured emblem whose texture maps to a background is accepted only when it
                // covers the whole field unrotated, because a Bannerlord background cannot be
                // moved or scaled.
                if (layer.Kind == Ck3CoatOfArmsLayerKind.ColoredEmblem && !IsWholeField(layer.Transform))
                {
                    problem = $"CK3 field texture '{layer.Texture}' is transformed and cannot be represented by a Bannerlord background";
                    return false;
                }

                // ThreeColor textures use the first colour for both slots, while others use the
                // second: for a two-colour layer with red and blue, Background receives red and
                // blue.
                int outerColor = semantic.Family == Ck3BannerTextureFamily.ThreeColor ? firstColor : secondColor;
                field = BannerlordBannerGeometry.Background(
                    semantic.BannerlordId,
                    firstColor,
                    outerColor,
                    drawStroke: true);
            }
            else
            {
                // An emblem-role texture must come from a coloured emblem layer, not a CK3
                // background.
                if (layer.Kind != Ck3CoatOfArmsLayerKind.ColoredEmblem)
                {
                    problem = $"CK3 background '{layer.Texture}' mapped to an emblem instead of a field";
                    return false;
                }

                // Solid and TwoColor emblems get the first colour in both slots; other families
                // get the second colour as their second slot.
                if (!BannerlordBannerGeometry.TryEmblemFromNormalized(
                    semantic.BannerlordId,
                    firstColor,
                    semantic.Family is Ck3BannerTextureFamily.Solid or Ck3BannerTextureFamily.TwoColor
                        ? firstColor
                        : secondColor,
                    layer.Transform.X,
                    layer.Transform.Y,
                    layer.Transform.ScaleX,
                    layer.Transform.ScaleY,
                    layer.Transform.Rotation,
                    out BannerlordBannerLayer emblem,
                    out problem))
                {
                    // The geometry error is wrapped with the texture name so the caller can see
                    // which layer failed.
                    problem = $"CK3 texture '{layer.Texture}' has an unusable transform ({problem})";
                    return false;
                }

                backgrounds.Add(emblem);
            }
        }

        // Fails when no layer mapped to a background, even if emblems were found.
        if (field is not BannerlordBannerLayer fieldLayer)
        {
            problem = "CK3's coat of arms did not contain a supported field pattern";
            return false;
        }

        // The existing stock layer-0-to-1 wear bug needs a second proven icon.
        backgrounds.Insert(0, fieldLayer);
        // At this point the count is 1 only when the field is the sole layer.
        if (backgrounds.Count == 1)
        {
            if (!bannerlord.Icons.ContainsKey(MinimumEmblemIcon))
            {
                problem = $"Bannerlord's minimum fallback emblem {MinimumEmblemIcon} is not installed";
                return false;
            }

            // The padding emblem takes the field's second colour id in both colour slots.
            backgrounds.Add(new BannerlordBannerLayer(
                MinimumEmblemIcon,
                fieldLayer.ColorId2,
                fieldLayer.ColorId2,
                1,
                1,
                0,
                0,
                false,
                false,
                0));
        }

        // The field is at index 0, followed by the emblems in their CK3 draw order.
        return BannerlordBannerCompiler.TrySerialize(
            bannerlord,
            backgrounds,
            out code,
            out problem);
    }

    /// <summary>
    /// Builds the banner from generated masks: a solid field, two full-size pattern masks for
    /// non-solid fields, then a base silhouette and an optional colour-3 detail per emblem. It
    /// trims to the Bannerlord layer limit at the end.
    /// </summary>
    private static bool TryTranslateGenerated(
        Ck3ResolvedCoatOfArms source,
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        Ck3HeraldryPackCatalog heraldry,
        out string code,
        out string problem,
        out bool approximated)
    {
        code = string.Empty;
        approximated = false;
        // source is not null-checked here because HasCompleteGeneratedAssets already rejects a
        // null source before this method is reached.
        if (ck3 is null)
        {
            problem = "CK3's coat-of-arms catalogue is unavailable";
            return false;
        }

        if (bannerlord is null)
        {
            problem = "Bannerlord's banner catalogue is unavailable";
            return false;
        }

        // Only the first layer may be a background; every later layer must be a coloured emblem.
        if (source.DrawLayers.Count == 0 ||
            source.DrawLayers[0].Kind != Ck3CoatOfArmsLayerKind.Background)
        {
            problem = "CK3's coat of arms did not begin with a field pattern";
            return false;
        }

        // The field is always drawn with the stock solid texture, resolved by its CK3 name. It
        // must map to the Background role and be installed in the augmented catalogue.
        if (!Ck3BannerTextureSemantics.TryResolve(
                "pattern_solid.dds",
                out Ck3BannerTextureSemantic solidField) ||
            solidField.Role != BannerlordBannerAssetRole.Background)
        {
            problem = "Bannerlord's reviewed solid field is unavailable";
            return false;
        }

        if (!solidField.TryValidateInstalledResource(bannerlord, out string solidFieldProblem))
        {
            problem = "Bannerlord's reviewed solid field is unavailable" +
                $" ({solidFieldProblem})";
            return false;
        }

        // Three colours are needed because pattern masks carry colour 2 and colour 3 in separate
        // channels.
        Ck3CoatOfArmsLayer baseField = source.DrawLayers[0];
        if (!TryColors(
            baseField.Colors,
            ck3,
            bannerlord,
            out int fieldColor,
            out int fieldColor2,
            out int fieldColor3,
            out problem))
        {
            return false;
        }

        // Field entries are never removed by ReduceToBannerlordLimit, so their infinite visibility
        // values only keep the record complete.
        List<GeneratedLayer> candidates =
        [
            // A reviewed two-shade field gives any transparent CK3 divisions the stock
            // tertiary value. Generated patterns then overwrite the divisions they own.
            new(
                BannerlordBannerGeometry.Background(
                    solidField.BannerlordId,
                    fieldColor,
                    fieldColor,
                    drawStroke: true),
                GeneratedLayerKind.Field,
                double.PositiveInfinity,
                double.PositiveInfinity)
        ];

        // Solid remains the stock two-shade structure above; it does not manufacture an
        // unnecessary tri-tone mask.
        if (!IsSolidPattern(baseField.Texture))
        {
            // The green-channel mask is added before the blue-channel one. If the first fails, the
            // second is not tried and problem comes from the first.
            if (!TryAddFullFieldMask(
                    heraldry,
                    bannerlord,
                    baseField.Texture,
                    Ck3HeraldryMaskChannel.PatternGreenChannelColor2,
                    fieldColor2,
                    candidates,
                    out problem) ||
                !TryAddFullFieldMask(
                    heraldry,
                    bannerlord,
                    baseField.Texture,
                    Ck3HeraldryMaskChannel.PatternBlueChannelColor3,
                    fieldColor3,
                    candidates,
                    out problem))
            {
                return false;
            }
        }

        // Each remaining layer becomes at least one mask, placed after the field and pattern
        // entries in CK3 draw order.
        foreach (Ck3CoatOfArmsLayer emblem in source.DrawLayers.Skip(1))
        {
            if (emblem.Kind != Ck3CoatOfArmsLayerKind.ColoredEmblem)
            {
                problem = $"CK3 layer '{emblem.Texture}' is not a colored emblem";
                return false;
            }

            if (!TryColors(
                emblem.Colors,
                ck3,
                bannerlord,
                out int color1,
                out int color2,
                out int color3,
                out problem))
            {
                return false;
            }

            // The base silhouette carries colours 1 and 2 and draws a stroke.
            if (!heraldry.TryGetMask(
                    Ck3HeraldryAssetKind.ColoredEmblem,
                    emblem.Texture,
                    Ck3HeraldryMaskChannel.ColoredEmblemColor1And2,
                    out Ck3HeraldryPackMask baseMask) ||
                !TryAddEmblemMask(
                    bannerlord,
                    baseMask,
                    emblem,
                    color1,
                    color2,
                    drawStroke: true,
                    GeneratedLayerKind.BaseSilhouette,
                    candidates,
                    out problem))
            {
                return false;
            }

            // The colour-3 detail is skipped only when all three colours resolve to the same
            // palette id. For example, red, red, gold adds a detail, while red, red, red does not.
            if (color1 != color2 || color2 != color3)
            {
                if (!heraldry.TryGetMask(
                        Ck3HeraldryAssetKind.ColoredEmblem,
                        emblem.Texture,
                        Ck3HeraldryMaskChannel.ColoredEmblemRedChannelColor3,
                        out Ck3HeraldryPackMask detailMask) ||
                    !TryAddEmblemMask(
                        bannerlord,
                        detailMask,
                        emblem,
                        color3,
                        color3,
                        drawStroke: false,
                        GeneratedLayerKind.Color3Detail,
                        candidates,
                        out problem))
                {
                    return false;
                }
            }
        }

        // A count of 1 means a solid field with no emblems.
        if (candidates.Count == 1)
        {
            if (!bannerlord.Icons.ContainsKey(MinimumEmblemIcon))
            {
                problem = $"Bannerlord's minimum fallback emblem {MinimumEmblemIcon} is not installed";
                return false;
            }

            candidates.Add(new GeneratedLayer(
                new BannerlordBannerLayer(
                    MinimumEmblemIcon,
                    fieldColor,
                    fieldColor,
                    1,
                    1,
                    0,
                    0,
                    false,
                    false,
                    0),
                GeneratedLayerKind.BaseSilhouette,
                1d,
                1d));
        }

        // approximated is true only when emblem masks had to be dropped to fit.
        IReadOnlyList<BannerlordBannerLayer> selected = ReduceToBannerlordLimit(
            candidates,
            out approximated);
        return BannerlordBannerCompiler.TrySerialize(
            bannerlord,
            selected,
            out code,
            out problem);
    }

    /// <summary>
    /// Reports whether the pack holds every mask the generated route will ask for. Background
    /// layers need a solid texture or both pattern channel masks; every other layer needs both
    /// coloured-emblem masks. Null or empty input returns false.
    /// </summary>
    private static bool HasCompleteGeneratedAssets(
        Ck3ResolvedCoatOfArms source,
        Ck3HeraldryPackCatalog heraldry)
    {
        if (source is null || source.DrawLayers.Count == 0)
        {
            return false;
        }

        foreach (Ck3CoatOfArmsLayer layer in source.DrawLayers)
        {
            if (layer.Kind == Ck3CoatOfArmsLayerKind.Background)
            {
                if (IsSolidPattern(layer.Texture) ||
                    (heraldry.TryGetMask(Ck3HeraldryAssetKind.Pattern, layer.Texture,
                         Ck3HeraldryMaskChannel.PatternGreenChannelColor2, out _) &&
                     heraldry.TryGetMask(Ck3HeraldryAssetKind.Pattern, layer.Texture,
                         Ck3HeraldryMaskChannel.PatternBlueChannelColor3, out _)))
                {
                    continue;
                }

                return false;
            }

            if (!heraldry.TryGetMask(
                    Ck3HeraldryAssetKind.ColoredEmblem,
                    layer.Texture,
                    Ck3HeraldryMaskChannel.ColoredEmblemColor1And2,
                    out _) ||
                !heraldry.TryGetMask(
                    Ck3HeraldryAssetKind.ColoredEmblem,
                    layer.Texture,
                    Ck3HeraldryMaskChannel.ColoredEmblemRedChannelColor3,
                    out _))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds one pattern channel as a full-field layer. It builds a placeholder background layer
    /// centred at (0.5, 0.5) with scale 1 and no rotation, so TryAddEmblemMask can place it; its
    /// null colours are never read there.
    /// </summary>
    private static bool TryAddFullFieldMask(
        Ck3HeraldryPackCatalog heraldry,
        BannerlordBannerCatalog bannerlord,
        string texture,
        Ck3HeraldryMaskChannel channel,
        int color,
        List<GeneratedLayer> layers,
        out string problem)
    {
        if (!heraldry.TryGetMask(Ck3HeraldryAssetKind.Pattern, texture, channel, out Ck3HeraldryPackMask mask))
        {
            problem = $"generated CK3 pattern mask {channel} for '{texture}' is unavailable";
            return false;
        }

        var layer = new Ck3CoatOfArmsLayer(
            Ck3CoatOfArmsLayerKind.Background,
            texture,
            new Ck3CoatOfArmsColors(null, null, null),
            new Ck3CoatOfArmsInstance(.5d, .5d, 1d, 1d, 0d));
        return TryAddEmblemMask(
            bannerlord,
            mask,
            layer,
            color,
            color,
            drawStroke: false,
            GeneratedLayerKind.Pattern,
            layers,
            out problem);
    }

    /// <summary>
    /// Checks that the mask's icon is still at the same material and texture index in the
    /// catalogue, then converts the CK3 transform into a Bannerlord layer. It records the layer
    /// with its visibility so it can be ranked for removal.
    /// </summary>
    private static bool TryAddEmblemMask(
        BannerlordBannerCatalog bannerlord,
        Ck3HeraldryPackMask mask,
        Ck3CoatOfArmsLayer source,
        int color1,
        int color2,
        bool drawStroke,
        GeneratedLayerKind kind,
        List<GeneratedLayer> layers,
        out string problem)
    {
        // A mismatch on either atlas field means the pack was allocated against a different atlas
        // layout, so the icon would draw the wrong image.
        if (!bannerlord.Icons.TryGetValue(mask.IconId, out BannerlordBannerIcon icon) ||
            !string.Equals(icon.MaterialName, mask.MaterialName, StringComparison.Ordinal) ||
            icon.TextureIndex != mask.TextureIndex)
        {
            problem = $"generated CK3 icon {mask.IconId} is absent or has a stale atlas allocation";
            return false;
        }

        if (!BannerlordBannerGeometry.TryEmblemFromNormalized(
            mask.IconId,
            color1,
            color2,
            source.Transform.X,
            source.Transform.Y,
            source.Transform.ScaleX,
            source.Transform.ScaleY,
            source.Transform.Rotation,
            out BannerlordBannerLayer layer,
            out problem,
            drawStroke: drawStroke))
        {
            problem = $"CK3 texture '{source.Texture}' has an unusable transform ({problem})";
            return false;
        }

        (double visibleFraction, double visibleArea) = VisibleArea(source.Transform);

        // Visibility is computed from the CK3 transform, not the Bannerlord layer, and is used
        // only for ranking in ReduceToBannerlordLimit.
        layers.Add(new GeneratedLayer(
            layer,
            kind,
            visibleFraction,
            visibleArea));
        return true;
    }

    /// <summary>
    /// Caps the layer list at 33 by dropping removable entries. With 36 candidates, removable is 3.
    /// Only BaseSilhouette and Color3Detail entries can be dropped, so a list with too few of them
    /// is returned above 33 for the serializer to judge.
    /// </summary>
    private static IReadOnlyList<BannerlordBannerLayer> ReduceToBannerlordLimit(
        IReadOnlyList<GeneratedLayer> source,
        out bool approximated)
    {
        int removable = source.Count - 33;
        if (removable <= 0)
        {
            approximated = false;
            // Under the limit, layers keep their order and approximated is false.
            return [.. source.Select(static candidate => candidate.Layer)];
        }

        // Emblem masks are dropped, colour-3 details before base silhouettes, and within
        // each the least visible first.
        HashSet<int> discarded = [.. source
            .Select(static (candidate, index) => new { candidate, index })
            .Where(item => item.candidate.Kind is GeneratedLayerKind.BaseSilhouette or GeneratedLayerKind.Color3Detail)
            .OrderBy(item => item.candidate.Kind == GeneratedLayerKind.Color3Detail ? 0 : 1)
            .ThenBy(item => item.candidate.VisibleFraction)
            .ThenBy(item => item.candidate.VisibleArea)
            .ThenBy(item => item.index)
            .Take(removable)
            .Select(item => item.index)];

        // The original indices drive the filter, so surviving layers keep their draw order.
        approximated = discarded.Count > 0;
        return [.. source
            .Where((_, index) => !discarded.Contains(index))
            .Select(static candidate => candidate.Layer)];
    }

    /// <summary>
    /// Estimates how much of a layer lies inside the unit field. It uses the unrotated box, clipped
    /// to 0..1 on both axes. For X=0.9, ScaleX=0.4, Y=0.5, ScaleY=0.2: the box spans 0.7–1.0 by
    /// 0.4–0.6, giving a visible area of 0.06 against 0.08, a fraction of 0.75.
    /// </summary>
    private static (double Fraction, double Area) VisibleArea(Ck3CoatOfArmsInstance transform)
    {
        double width = Math.Abs(transform.ScaleX);
        double height = Math.Abs(transform.ScaleY);
        double area = width * height;
        // Zero, negative-only or non-finite sizes give (0, 0), which ranks such a layer first for
        // removal.
        if (!double.IsFinite(area) || area <= 0d)
        {
            return (0d, 0d);
        }

        double left = Math.Max(0d, transform.X - width / 2d);
        double right = Math.Min(1d, transform.X + width / 2d);
        double bottom = Math.Max(0d, transform.Y - height / 2d);
        double top = Math.Min(1d, transform.Y + height / 2d);
        double visibleArea = Math.Max(0d, right - left) * Math.Max(0d, top - bottom);
        return (Math.Clamp(visibleArea / area, 0d, 1d), visibleArea);
    }

    /// <summary>
    /// Resolves colours 1 and 2. A blank Color2 reuses colour 1's palette id rather than failing.
    /// </summary>
    private static bool TryColors(
        Ck3CoatOfArmsColors colors,
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        out int color1,
        out int color2,
        out string problem)
    {
        color1 = 0;
        color2 = 0;
        if (!TryColor(colors.Color1, ck3, bannerlord, out color1, out problem))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(colors.Color2))
        {
            color2 = color1;
            return true;
        }

        return TryColor(colors.Color2, ck3, bannerlord, out color2, out problem);
    }

    /// <summary>
    /// Adds colour 3 on top of the two-colour lookup. A blank Color3 falls back to colour 1, not
    /// colour 2: ("red", "blue", blank) gives red for colour 3.
    /// </summary>
    private static bool TryColors(
        Ck3CoatOfArmsColors colors,
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        out int color1,
        out int color2,
        out int color3,
        out string problem)
    {
        color3 = 0;
        if (!TryColors(colors, ck3, bannerlord, out color1, out color2, out problem))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(colors.Color3))
        {
            color3 = color1;
            return true;
        }

        return TryColor(colors.Color3, ck3, bannerlord, out color3, out problem);
    }

    /// <summary>
    /// Accepts either an inline colour literal or a name from the CK3 catalogue, converts it to RGB
    /// and picks the nearest Bannerlord palette entry.
    /// </summary>
    private static bool TryColor(
        string key,
        Ck3CoatOfArmsCatalog ck3,
        BannerlordBannerCatalog bannerlord,
        out int bannerlordId,
        out string problem)
    {
        bannerlordId = 0;
        Ck3CoatOfArmsColor color;
        // The literal form is tried first, so a literal is never looked up as a name.
        if (Ck3CoatOfArmsColorLiteral.TryDecode(key, out Ck3CoatOfArmsColor inlineColor))
        {
            color = inlineColor;
        }
        else if (string.IsNullOrWhiteSpace(key) || !ck3.Colors.TryGetValue(key, out color))
        {
            // A null key is shown as "(missing)" in the message.
            problem = $"CK3 named colour '{key ?? "(missing)"}' was not loaded";
            return false;
        }

        if (!TryRgb(color, out BannerlordRgb rgb, out problem))
        {
            return false;
        }

        // The nearest-colour search fails only when the palette has no entries.
        if (!bannerlord.TryNearestColor(rgb, out BannerlordBannerColor nearest))
        {
            problem = "Bannerlord's banner palette is empty";
            return false;
        }

        bannerlordId = nearest.Id;
        return true;
    }

    /// <summary>
    /// Converts a CK3 colour in the rgb, hsv or hsv360 space to 8-bit RGB. Only the first three
    /// channels are read; extra channels are ignored.
    /// </summary>
    internal static bool TryRgb(
        Ck3CoatOfArmsColor color,
        out BannerlordRgb rgb,
        out string problem)
    {
        rgb = default;
        if (color.Channels.Count < 3)
        {
            problem = $"CK3 named colour '{color.Key}' has fewer than three channels";
            return false;
        }

        double a = color.Channels[0];
        double b = color.Channels[1];
        double c = color.Channels[2];
        // RGB channels must each lie between 0 and 255 and are rounded half away from zero, so
        // 127.5 becomes 128.
        if (string.Equals(color.Space, "rgb", StringComparison.OrdinalIgnoreCase))
        {
            if (!double.IsFinite(a) || !double.IsFinite(b) || !double.IsFinite(c) ||
                a < 0d || a > 255d || b < 0d || b > 255d || c < 0d || c > 255d)
            {
                problem = $"CK3 named colour '{color.Key}' has values outside RGB range";
                return false;
            }

            rgb = new BannerlordRgb(RgbByte(a), RgbByte(b), RgbByte(c));
            problem = string.Empty;
            return true;
        }

        // hsv360 is rescaled to the 0..1 hsv form. For example, (180, 100, 50) becomes (0.5, 1,
        // 0.5).
        if (string.Equals(color.Space, "hsv360", StringComparison.OrdinalIgnoreCase))
        {
            a /= 360d;
            b /= 100d;
            c /= 100d;
        }
        else if (!string.Equals(color.Space, "hsv", StringComparison.OrdinalIgnoreCase))
        {
            problem = $"CK3 named colour '{color.Key}' uses unsupported '{color.Space}' values";
            return false;
        }

        // Saturation and value must lie in 0..1. Hue is not range-checked because the next step
        // wraps it: 1.25 becomes 0.25 and -0.25 becomes 0.75.
        if (!double.IsFinite(a) || !double.IsFinite(b) || !double.IsFinite(c) ||
            b < 0d || b > 1d || c < 0d || c > 1d)
        {
            problem = $"CK3 named colour '{color.Key}' has values outside HSV range";
            return false;
        }

        a -= Math.Floor(a);
        // This is the standard HSV-to-RGB sector method. For hue 0.5, saturation 1 and value 0.5:
        // chroma is 0.5, section is 3 and x is 0.5, which selects (0, 0.5, 0.5).
        double chroma = c * b;
        double section = a * 6d;
        double x = chroma * (1d - Math.Abs((section % 2d) - 1d));
        (double r, double g, double bl) = section switch
        {
            < 1d => (chroma, x, 0d),
            < 2d => (x, chroma, 0d),
            < 3d => (0d, chroma, x),
            < 4d => (0d, x, chroma),
            < 5d => (x, 0d, chroma),
            _ => (chroma, 0d, x)
        };
        // Adding value minus chroma lifts every channel to the right brightness. In the example
        // delta is 0, so Byte gives (0, 128, 128).
        double delta = c - chroma;
        rgb = new BannerlordRgb(
            Byte(r + delta),
            Byte(g + delta),
            Byte(bl + delta));
        problem = string.Empty;
        return true;
    }

    /// <summary>
    /// Clamps to 0..1 before scaling, so rounding drift cannot overflow the byte.
    /// </summary>
    private static byte Byte(double value)
    {
        return (byte)Math.Round(
            Math.Clamp(value, 0d, 1d) * 255d,
            MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// No clamp is needed because TryRgb has already checked the 0..255 range.
    /// </summary>
    private static byte RgbByte(double value)
    {
        return (byte)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The whole field means centred, full-size and unrotated, within Near's tolerance.
    /// </summary>
    private static bool IsWholeField(Ck3CoatOfArmsInstance transform)
    {
        return Near(transform.X, .5d) &&
               Near(transform.Y, .5d) &&
               Near(transform.ScaleX, 1d) &&
               Near(transform.ScaleY, 1d) &&
               Near(transform.Rotation, 0d);
    }

    /// <summary>
    /// A texture that cannot be resolved counts as not solid, so it needs generated pattern masks.
    /// </summary>
    private static bool IsSolidPattern(string texture)
    {
        return Ck3BannerTextureSemantics.TryResolve(texture, out Ck3BannerTextureSemantic semantic) &&
            semantic.Family == Ck3BannerTextureFamily.Solid;
    }

    private static bool Near(double left, double right)
    {
        // Absolute tolerance of one millionth, applied the same way to positions, scales and
        // rotation.
        return Math.Abs(left - right) < 0.000001d;
    }

    /// <summary>
    /// Only BaseSilhouette and Color3Detail entries can be dropped by ReduceToBannerlordLimit;
    /// Field and Pattern entries always remain.
    /// </summary>
    private enum GeneratedLayerKind
    {
        Field = 0,
        Pattern = 1,
        BaseSilhouette = 2,
        Color3Detail = 3
    }

    /// <summary>
    /// Pairs a Bannerlord layer with its kind and the visible fraction and area used to rank it for
    /// removal.
    /// </summary>
    private sealed record GeneratedLayer(
        BannerlordBannerLayer Layer,
        GeneratedLayerKind Kind,
        double VisibleFraction,
        double VisibleArea);
}
