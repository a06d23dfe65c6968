namespace JalleDex.Core.Mapping;

/// <summary>
/// How a realm's culture is dressed: the troop-pack culture that answers for it (null when none), the Bannerlord
/// culture, whether pack or mapping knew it, the culture it fights as, where a pack remaps it, and its region.
/// </summary>
public sealed record SideCulture(
    string? PackId,
    string Bannerlord,
    bool Matched,
    string? FightsAs,
    string? RemapTo,
    string? Region = null);

/// <summary>A clan's own troops: champions and guards by the prowess or level they start at, and regiments by type.</summary>
public sealed record ClanTroops(
    IReadOnlyDictionary<int, string> Champions,
    IReadOnlyDictionary<int, string> Guard,
    IReadOnlyDictionary<string, string>? Regiments);
