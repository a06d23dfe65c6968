using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>One look of a pack's list: a run of tiers and their plans.</summary>
/// <remarks>
/// <para>
/// Only the inclusive end limits which tiers a look answers for. A look with no <c>to</c>
/// carries its plans across every tier above its last stated one.
/// </para>
/// <para>
/// A plan names cultures, by role, for the tier it is stated at.
/// </para>
/// </remarks>
internal sealed record FlavourLookSource(
    string Id, int? From, int? To, string Family,
    string[] Cultures, string[] Heritages, string[] Troops, string[] Anyones,
    Dictionary<string, Dictionary<string, string[]>> Tiers)
{
    /// <summary>The plan a look states for a tier, written with its nearest tier below.</summary>
    /// <remarks>
    /// A look says what changes, so a tier that states nothing is the same as the one
    /// beneath it. A tier above the look's end, or below its first stated tier, has no plan.
    /// </remarks>
    public Dictionary<string, string[]>? At(int tier)
    {
        var nested = Tiers;
        // An end below the tier gives no plan before any key is read. Otherwise the nearest stated
        // tier at or below wins. With tiers 2 and 5, tier 4 gets tier 2's plan and tier 7 gets
        // tier 5's unless the end is below 7. Tier 1 gets null.
        return To is { } end && tier > end ? null : Descending().FirstOrDefault();

        IEnumerable<Dictionary<string, string[]>> Descending()
        {
            // Keys are parsed as invariant integers on every call. A key that is not a number
            // throws here, not when the list loads.
            var tiers = nested.Select(pair => (Tier: int.Parse(pair.Key, System.Globalization.CultureInfo.InvariantCulture), Plan: pair.Value));
            return tiers.Where(pair => pair.Tier <= tier).OrderByDescending(pair => pair.Tier).Select(pair => pair.Plan);
        }
    }
}

/// <summary>A pack's list: the module it is applied to, its prefix, its donors and its looks.</summary>
internal sealed record FlavourPackSource(
    string Module, string Prefix, string[] Donors, FlavourLookSource[] Looks);

/// <summary>The culture small-looks this tool can apply, read once from the list it ships with.</summary>
internal static class FlavourLooks
{
    /// <summary>The list, exactly as it was shipped, for the <c>flavour</c> command to write back out.</summary>
    public static byte[] Bytes => Source.Value;

    /// <summary>
    /// A pack's own text in the list, by its module, or empty when the list carries none.
    /// </summary>
    public static string TextOf(string moduleId) =>
        PackTexts.Value.TryGetValue(moduleId, out var text) ? text : string.Empty;

    internal static IReadOnlyDictionary<string, string> PackTextsOf(byte[] list)
    {
        using var parsed = JsonDocument.Parse(list);
        var texts = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // Modules match case-insensitively, and a later pack with the same module replaces an
        // earlier one. Line endings become LF, so a pack's text does not depend on the list's line
        // endings.
        foreach (var pack in parsed.RootElement.GetProperty("packs").EnumerateArray())
            texts[pack.GetProperty("module").GetString() ?? string.Empty] =
                pack.GetRawText().Replace("\r\n", "\n");
        return texts;
    }

    /// <summary>The packs the list carries, one per module.</summary>
    public static IReadOnlyList<FlavourPackSource> All => Packs.Value;

    /// <summary>The pack a module is applied through, or <c>null</c> when the list does not carry one.</summary>
    public static FlavourPackSource? For(string moduleId) =>
        Packs.Value.FirstOrDefault(pack => string.Equals(pack.Module, moduleId, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The resource is read once, on first use. With the default Lazy mode, an exception from a
    /// missing resource is cached and thrown again on each later access.
    /// </summary>
    private static readonly System.Lazy<byte[]> Source = new(() =>
    {
        using var stream = typeof(FlavourLooks).Assembly
                .GetManifestResourceStream("JalleDex.CultureFlavour.json")
            ?? throw new InvalidOperationException("The culture flavour list is missing from this build.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    });

    private static readonly System.Lazy<IReadOnlyList<FlavourPackSource>> Packs = new(() =>
    {
        // Case-insensitive names let the list's lower-case keys bind to these records. Only
        // version 1 is accepted.
        var document = JsonSerializer.Deserialize<Root>(Source.Value, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (document is null || document.Version != 1)
            throw new InvalidOperationException("The culture flavour list of this build cannot be read.");
        return document.Packs;
    });

    private static readonly System.Lazy<IReadOnlyDictionary<string, string>> PackTexts =
        new(() => PackTextsOf(Source.Value));

    private sealed record Root(int Version, FlavourPackSource[] Packs);
}
