using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Whether the garrison keeps the gate it occupies, by a chance in whole percent.
/// </summary>
public static class KeepCapture
{
    public const int Always = 100;
    public const int Never = 0;

    /// <summary>The step between chance settings.</summary>
    public const int Step = 5;

    /// <summary>
    /// The chance from the launch request, or <see cref="Always"/> when none is given.
    /// </summary>
    public static int ChanceOf(RequestSource source) => Clamp(source?.KeepCaptureChance ?? Always);

    /// <summary>The chance as whole percent, never outside 0-100.</summary>
    public static int Clamp(int chance) => Math.Max(Never, Math.Min(Always, chance));

    /// <summary>
    /// A stable percentile, 0-99, from the battle and hero ids.
    /// </summary>
    public static int Roll(string battleId, string heroId)
        => (int)(Ck3.ChampionFateModel.Hash(string.Format(CultureInfo.InvariantCulture, "keep-capture/v1:{0}:{1}", battleId ?? string.Empty, heroId ?? string.Empty)) % 100u);

    public static bool Taken(string battleId, string heroId, int chance)
    {
        int clamped = Clamp(chance);
        // A chance of 100 is taken without rolling, 0 never is; otherwise a roll of 0-99 under the
        // chance wins, so 30 succeeds on 30 of the 100 rolls. Null ids roll as empty, and editing
        // the key text in Roll changes every outcome.
        return clamped >= Always || clamped > 0 && Roll(battleId, heroId) < clamped;
    }
}

/// <summary>
/// One unit of the garrison: its level and whether it fights at range.
/// </summary>
public sealed record KeepTroop(int Level, bool IsRanged);

/// <summary>
/// One unit a side takes: its men, how many come from the field and how many from the reserve.
/// </summary>
public sealed record KeepPick(
    string Id,
    bool IsHero,
    int Men,
    int FromField,
    int FromReserve,
    bool IsRanged);

/// <summary>
/// What the defenders and attackers take, and the most men each side may keep.
/// </summary>
public sealed record KeepMuster(
    IReadOnlyList<KeepPick> Defenders,
    IReadOnlyList<KeepPick> Attackers,
    string Why,
    int DefendersMost = 27,
    int AttackersMost = 19)
{
    /// <summary>
    /// Totals count Men only; FromField and FromReserve are not added, and neither total is checked
    /// against the side's most here.
    /// </summary>
    public int DefenderMen => Defenders.Sum(p => p.Men);
    public int AttackerMen => Attackers.Sum(p => p.Men);
}

/// <summary>
/// Whether the battle that was launched is this ride, why, and the heroes it involves.
/// </summary>
public sealed record KeepVerdict(
    bool Follows,
    string Why,
    RequestHero Leader,
    RequestHero PlayerBody,
    Ck3.SideRole PlayerSide = Ck3.SideRole.Attacker,
    RequestHero Stormer = null)
{
    /// <summary>
    /// A refusal carries no heroes; PlayerSide stays Attacker and Stormer null.
    /// </summary>
    internal static KeepVerdict No(string why) => new KeepVerdict(false, why, null, null);
}
