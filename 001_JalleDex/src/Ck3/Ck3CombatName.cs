namespace JalleDex.Ck3;

/// <summary>CK3's own name for one combat, as its battle-name function gave it.</summary>
public sealed record Ck3CombatNameReading(int Combat, long Address, string Name)
{
    /// <summary>The name, when it was read for this battle; null for any other.</summary>
    public string? For(ICk3Memory memory, LiveBattle live) =>
        live is not null && live.Id == Combat && live.Address == Address ? Name : null;
}

/// <summary>
/// Has CK3 name a combat with its own battle-name function, called in CK3. The function is an RVA
/// into one specific executable, so a build without one charted gets no name and the reason.
/// </summary>
public static class Ck3CombatName
{
    /// <summary>The battle-name function of each build, by the build's tables; none is charted yet.</summary>
    private static readonly IReadOnlyDictionary<string, long> Functions = new Dictionary<string, long>(StringComparer.Ordinal);

    public static Ck3CombatNameReading? Read(Ck3WriteAuthority authority, ICk3Memory memory, LiveBattle battle, ref string? reason)
    {
        if (authority is null) throw new ArgumentNullException(nameof(authority));
        if (memory is null) throw new ArgumentNullException(nameof(memory));
        if (battle is null) throw new ArgumentNullException(nameof(battle));
        if (!authority.MayModify(out var refused)) { reason = refused; return null; }
        if (!Functions.ContainsKey(authority.Layout.Tables ?? string.Empty))
        {
            reason = $"CK3 {authority.Layout.Build}'s battle-name function is not in JalleDex's tables";
            return null;
        }
        reason = $"CK3 {authority.Layout.Build}'s battle-name function could not be called";
        return null;
    }
}
