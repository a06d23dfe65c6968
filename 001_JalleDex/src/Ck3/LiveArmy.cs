/*
 * Holds a snapshot of one army read from the game: its regiments plus details about the owner and
 * commander, most of them optional with null, -1 or empty defaults. Computed properties filter the
 * regiment list by kind to total the men, and combine the commander handle, name and two flags to
 * decide whether a commander counts.
 */
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Ck3;

/// <summary>A unit's composition, read from the live game. All counts are men unless named Regiments.</summary>
public sealed record LiveArmy(
    int Handle,
    long Address,
    IReadOnlyList<LiveRegiment> Regiments,
    int OwnerHandle = -1,
    string? CultureKey = null,
    string? CultureName = null,
    int CommanderHandle = -1,
    string? CommanderName = null,
    int? CommanderProwess = null,
    string? OwnerName = null,
    bool? CommanderFemale = null,
    string? CommanderNickname = null,
    bool? OwnerFemale = null,
    string? OwnerNickname = null,
    string CommanderOf = "",
    string OwnerOf = "",
    string CommanderHonorific = "",
    string OwnerHonorific = "",
    bool? CommanderLanded = null,
    bool? OwnerLanded = null,
    string? CommanderHouse = null,
    string? OwnerHouse = null,
    string? CommanderDynasty = null,
    string? OwnerDynasty = null,
    string? CommanderNicknameKey = null,
    string? OwnerNicknameKey = null,
    string? CommanderCultureKey = null,
    string? OwnerCultureKey = null,
    int RegimentsGuessed = 0,
    int RegimentsReclassified = 0,
    int? CommanderMartial = null,
    bool Unnamed = true,
    int? CommanderWoundRank = null,
    IReadOnlyList<string>? CommanderMaimings = null,
    int CachedOwnerHandle = -1,
    string? CustomName = null,
    int RegimentsUnclassifiable = 0,
    bool LeadsTheSide = false,
    int LevySourcesUntraced = 0,
    string? OwnerGovernment = null,
    int? CommanderAge = null,
    IReadOnlyList<string>? CommanderTraits = null,
    string? ArmsKey = null,
    bool? Lowborn = null,
    RequestCharacterSheet? CommanderSheet = null,
    LiveRite? OwnerRite = null,
    LiveRite? CommanderRite = null)
{
    // Declared outside the positional parameters, so it is set only with an object initializer or
    // a with-expression and is left out of Deconstruct.
    public string? CommanderDynastyNameKey { get; init; }

    public string? OwnerDynastyNameKey { get; init; }

    // Stricter than HasNamedCommander: with Unnamed false and LeadsTheSide false this is false
    // even when both the handle and the name are set.
    public bool HasCommander => PackedHandle.IsPresent(CommanderHandle)
        && CommanderName != null && (Unnamed || LeadsTheSide);

    public bool HasNamedCommander => PackedHandle.IsPresent(CommanderHandle) && CommanderName != null;
    // Recomputed on each access; an empty regiment list gives 0.
    public int Levies => Regiments.Where(r => r.Kind == RegimentKind.Levy).Sum(r => r.Men);

    public int MenAtArms => Regiments.Where(r => r.Kind == RegimentKind.MenAtArms).Sum(r => r.Men);

    // A regiment whose kind is not Levy, MenAtArms or Champion is counted in none of these three
    // totals.
    public int Champions => Regiments.Where(r => r.Kind == RegimentKind.Champion).Sum(r => r.Men);
}
