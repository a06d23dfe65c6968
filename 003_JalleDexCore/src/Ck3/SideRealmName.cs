namespace JalleDex.Core.Ck3;

/// <summary>
/// A faction's realm or kingdom name, where that name came from, and, when
/// known, the title key and tier it belongs to.
/// </summary>
public sealed record SideRealmName(
    string Name,
    RealmNameSource Source,
    string? TitleKey = null,
    RealmTier? Tier = null);
