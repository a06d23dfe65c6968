using System;
using System.Collections.Generic;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Mapping;

/// <summary>
/// Which realm banner each CK3 side fights under, keyed by the title's code.
///
/// Nothing here is guessed: a side with no matching title has no realm
/// banner.
/// </summary>
public sealed class RealmBannerCatalog
{
    /// <summary>
    /// The key under which lowborn sides are looked up.
    /// </summary>
    public const string LowbornKey = "lowborn";

    /// <summary>
    /// Keys compare ordinally, so title codes are case-sensitive.
    /// </summary>
    private readonly IReadOnlyDictionary<string, RequestRealmBanner> _byTitle;

    public RealmBannerCatalog(IReadOnlyDictionary<string, string> byTitle)
    {
        if (byTitle == null)
        {
            throw new ArgumentNullException(nameof(byTitle));
        }
        var copy = new Dictionary<string, RequestRealmBanner>(StringComparer.Ordinal);
        // The entries are copied into a new map, so adding or removing entries in the caller's
        // dictionary later does not change this catalog. Plain string codes become faction
        // banners.
        foreach (KeyValuePair<string, string> entry in byTitle)
        {
            copy[entry.Key] = new RequestRealmBanner(entry.Value, RealmBannerSource.Faction, null);
        }
        _byTitle = copy;
    }

    /// <summary>A catalog from entries that say what each one is.</summary>
    public RealmBannerCatalog(
        IReadOnlyDictionary<string, RequestRealmBanner> byTitle)
    {
        if (byTitle == null)
        {
            throw new ArgumentNullException(nameof(byTitle));
        }
        var copy = new Dictionary<string, RequestRealmBanner>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, RequestRealmBanner> entry in byTitle)
        {
            copy[entry.Key] = entry.Value;
        }
        _byTitle = copy;
    }

    /// <summary>
    /// Counts every entry, including ones with a blank code or a None source that Contains rejects.
    /// </summary>
    public int Count => _byTitle.Count;

    /// <summary>
    /// This catalog over a fallback: this catalog's entries win where both
    /// hold the same title.
    /// </summary>
    public RealmBannerCatalog WithFallback(RealmBannerCatalog fallback)
    {
        if (fallback == null)
        {
            throw new ArgumentNullException(nameof(fallback));
        }
        var copy = new Dictionary<string, RequestRealmBanner>(StringComparer.Ordinal);
        // The fallback goes in first so this catalog's entries overwrite it. An entry here with a
        // blank code or a None source still replaces the fallback's entry, and that title then
        // resolves to nothing.
        foreach (KeyValuePair<string, RequestRealmBanner> entry in fallback._byTitle)
        {
            copy[entry.Key] = entry.Value;
        }
        foreach (KeyValuePair<string, RequestRealmBanner> entry in _byTitle)
        {
            copy[entry.Key] = entry.Value;
        }
        return new RealmBannerCatalog(copy);
    }

    public bool Contains(string titleKey)
    {
        // Entries with a blank code or an Unknown source count as absent.
        return !string.IsNullOrWhiteSpace(titleKey)
               && _byTitle.TryGetValue(titleKey, out var banner)
               && !string.IsNullOrWhiteSpace(banner.Code)
               && banner.Source != RealmBannerSource.Unknown;
    }

    public RequestRealmBanner? ForTitle(string titleKey)
    {
        // The indexer is reached only after Contains has found the key.
        return Contains(titleKey) ? _byTitle[titleKey] : null;
    }

    /// <summary>The banner a resolved realm fights under, if any.</summary>
    public RequestRealmBanner? Resolve(SideRealmName? realm)
    {
        // These checks match Contains. The null-forgiving operator holds because a null realm
        // fails the first test.
        if (string.IsNullOrWhiteSpace(realm?.TitleKey)
            || !_byTitle.TryGetValue(realm!.TitleKey, out var banner)
            || string.IsNullOrWhiteSpace(banner.Code)
            || banner.Source == RealmBannerSource.Unknown)
        {
            return null;
        }
        return banner;
    }

    /// <summary>Holds nothing, so every side falls to the fallback.</summary>
    public static RealmBannerCatalog Empty { get; } =
        new RealmBannerCatalog(new Dictionary<string, string>(StringComparer.Ordinal));
}
