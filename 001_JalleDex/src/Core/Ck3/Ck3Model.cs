using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Ck3;

public sealed record Ck3Regiment(
    string RawBaseType,
    Ck3UnitBaseType BaseType,
    int Current,
    int Max,
    string? TypeKey = null,
    string? DisplayName = null);

// Per-realm contribution to a combat side's numbers.
// CultureKey is the culture key for this realm's men, when known.
public sealed record Ck3LevySource(SideRealmName Realm, int Men, string? CultureKey = null);

// An army view: aggregate `Size`, the declared regiment count and the regiments.
// Levies are whatever part of `Size` the regiments' current strength does not cover.
public sealed record Ck3Army(int Size, int DeclaredRegimentCount, IReadOnlyList<Ck3Regiment> Regiments)
{
    /// <summary>
    /// Sums current strength, not Max; with no regiments this is 0, so all of Size counts as
    /// levies.
    /// </summary>
    public int MenAtArms => Regiments.Sum(r => r.Current);
    /// <summary>
    /// Not clamped, so it goes negative when regiments exceed Size. Size 1000 with regiments 300
    /// and 200 gives 500.
    /// </summary>
    public int Levies => Size - MenAtArms;
}
