namespace JalleDex.Orchestration.RbmCulturePacks;

/// <summary>
/// One item the RBM scale covers: the culture slot it occupies, its armor values,
/// and its material.
/// </summary>
public sealed record RbmGarment(
    string Slot, IReadOnlyDictionary<string, int> Armor, string Material);

/// <summary>
/// One shield: its Bannerlord hit points, its hit points, and its profile numbers.
/// </summary>
public sealed record RbmShield(
    int BannerlordHitPoints, int HitPoints,
    IReadOnlyDictionary<string, string> Numbers);
