/*
 * Names the game members that JalleDex reaches into and turns the caller's record of which ones
 * were found into a compatibility verdict. Each entry in All pairs a member-name constant with its
 * declaring type, whether it is required, and what goes wrong without it. Required is filtered
 * from All once, when the class is first used. Verdict takes a map from member name to whether
 * that member resolved. It splits the absent entries into fatal and degraded lists, and it builds
 * a refusal message only when a required member is absent.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Compat;

/// <summary>
/// The single list of every Bannerlord member JalleDex reaches into.
/// </summary>
public static class BannerlordMembers
{
    /// <summary>
    /// Each constant is the exact member name used in All, and Verdict looks up each entry by this
    /// string in its resolved map. Changing a value therefore changes both what is looked up and
    /// which key the caller must supply.
    /// </summary>
    public const string CombatantSide = "<Side>k__BackingField";
    public const string InitialiseFromTroop = "InitializeHeroBasicCharacterOnAfterLoad";
    public const string BasicName = "_basicName";
    public const string IsBasicHero = "_isBasicHero";
    public const string CharacterSkills = "DefaultCharacterSkills";
    public const string CharacterEquipment = "_equipmentRoster";
    public const string DefaultFormationClass = "DefaultFormationClass";
    public const string IsRanged = "_isRanged";
    public const string IsMounted = "_isMounted";
    public const string BodyPropertyRange = "BodyPropertyRange";
    public const string FormationBehaviours = "_behaviors";
    public const string SpawnLogicBattleSize = "_battleSize";
    public const string SpawnLogicSideContexts = "_battleSideSpawnContexts";
    public const string SideContextReservedTroops = "_reservedTroops";
    public const string TeamAiCurrentTactic = "_currentTactic";
    public const string AssaultWallsState = "_behaviorState";
    public const string BattleMusicState = "_battleState";

    /// <summary>
    /// The 17 entries all have distinct Member names, which matters because Verdict keys only on
    /// Member and not on DeclaringType. Two entries sharing a name would share one resolution
    /// result. Only the combatant side entry is Required, and every other entry is Optional.
    /// </summary>
    public static IReadOnlyList<BannerlordMember> All { get; } =
    [
        new(
            DeclaringType: "TaleWorlds.Core.BasicCharacterObject",
            Member: CharacterEquipment,
            Need: MemberNeed.Optional,
            Consequence: "royal weapons keep the ordinary culture kit because its equipment cannot be copied safely"),
        new(
            DeclaringType: "TaleWorlds.MountAndBlade.CustomBattleCombatant",
            Member: CombatantSide,
            Need: MemberNeed.Required,
            Consequence: "both sides would be staged as the same side, because a combatant built outside the game keeps the enum's zero value when nothing sets it — so the battle fought would not be the battle CK3 asked for"),
        new(
            DeclaringType: "TaleWorlds.Core.BasicCharacterObject",
            Member: InitialiseFromTroop,
            Need: MemberNeed.Optional,
            Consequence: "troops keep Bannerlord's own names instead of CK3's, and named characters fall back to a stock commander"),
        new(
            DeclaringType: "TaleWorlds.Core.BasicCharacterObject",
            Member: BasicName,
            Need: MemberNeed.Optional,
            Consequence: "troops keep Bannerlord's own names — a bondi reads 'Sturgian Spearman'"),
        new(
            DeclaringType: "TaleWorlds.Core.BasicCharacterObject",
            Member: IsBasicHero,
            Need: MemberNeed.Optional,
            Consequence: "CK3's own commanders cannot lead, so a stock Bannerlord lord stands in"),
        new(
            DeclaringType: "TaleWorlds.Core.BasicCharacterObject",
            Member: CharacterSkills,
            Need: MemberNeed.Optional,
            Consequence: "named characters keep only their pack troop's broad skill tier instead of gaining combat ability from every point of CK3 prowess"),
        new(
            DeclaringType: "TaleWorlds.Core.BasicCharacterObject",
            Member: DefaultFormationClass,
            Need: MemberNeed.Optional,
            Consequence: "every CK3 regiment sharing a troop type arrives as one undifferentiated block that cannot be ordered apart, and the first wave fills up with whichever regiment is biggest instead of matching the army CK3 sent"),
        new(
            DeclaringType: "TaleWorlds.Core.BasicCharacterObject",
            Member: IsRanged,
            Need: MemberNeed.Optional,
            Consequence: "archers are not recognised as archers, so anything the engine or a mod decides from what a man is carrying reads every troop as a plain footman"),
        new(
            DeclaringType: "TaleWorlds.Core.BasicCharacterObject",
            Member: IsMounted,
            Need: MemberNeed.Optional,
            Consequence: "cavalry are not recognised as cavalry, so the spawn budget reserves one slot for a rider who then arrives with a horse"),
        new(
            DeclaringType: "TaleWorlds.Core.BasicCharacterObject",
            Member: BodyPropertyRange,
            Need: MemberNeed.Optional,
            Consequence: "a woman CK3 sent takes her face and build from the man's troop she was modelled on — she is still a woman, and she still looks like her template"),
        new(
            DeclaringType: "TaleWorlds.MountAndBlade.FormationAI",
            Member: FormationBehaviours,
            Need: MemberNeed.Optional,
            Consequence: "the regiments Bannerlord's own battle plan does not command fall back to holding and charging instead of fighting alongside the group it does"),
        new(
            DeclaringType: "TaleWorlds.MountAndBlade.DefaultBattleMissionAgentSpawnLogic",
            Member: SpawnLogicBattleSize,
            Need: MemberNeed.Optional,
            Consequence: "the opening wave is Bannerlord's own 1,000 at most, whatever Soldiers on the field at once says, and the game's battle-size option is raised to its maximum for it"),
        new(
            DeclaringType: "TaleWorlds.MountAndBlade.DefaultBattleMissionAgentSpawnLogic",
            Member: SpawnLogicSideContexts,
            Need: MemberNeed.Optional,
            Consequence: "the opening wave cannot be reserved against the engine's real capacity, so it stays at Bannerlord's own 1,000 at most rather than risk more horses than the engine holds"),
        new(
            DeclaringType: "TaleWorlds.MountAndBlade.TeamAIComponent",
            Member: TeamAiCurrentTactic,
            Need: MemberNeed.Optional,
            Consequence: "an AI army's regiments outside Bannerlord's battle plan keep the charge it gives every group before the battle, and go in on their own instead of with the plan's groups"),
        new(
            DeclaringType: "TaleWorlds.MountAndBlade.BehaviorAssaultWalls",
            Member: AssaultWallsState,
            Need: MemberNeed.Optional,
            Consequence: "the siege gate watch in the debug log cannot say which step of its assault a group by the gate is at; it still names what the group is doing and its order"),
        new(
            DeclaringType: "TaleWorlds.MountAndBlade.View.MissionViews.Sound.MusicBattleMissionView",
            Member: BattleMusicState,
            Need: MemberNeed.Optional,
            Consequence: "the intro's Bannerlord theme fades 12 s into the fight even when the game's own battle music has already begun, and then that battle has no music until it ends"),
        new(
            DeclaringType: "TaleWorlds.MountAndBlade.MissionBattleSideSpawnContext",
            Member: SideContextReservedTroops,
            Need: MemberNeed.Optional,
            Consequence: "every batch of the opening wave is priced by going back over all the men already set aside for it, rather than over that batch alone, so the pause before a large battle grows with the square of how many men stand on the field"),
    ];

    /// <summary>
    /// Static initialisers run in textual order, so this must stay below All. If it were moved
    /// above All, it would filter a list that has not been assigned yet, and the type would fail to
    /// initialise.
    /// </summary>
    public static IReadOnlyList<BannerlordMember> Required { get; } =
        All.Where(m => m.Need == MemberNeed.Required).ToList();

    /// <summary>
    /// Decides whether this build can stage at all, and produces the one statement to log if not.
    /// The version is Bannerlord's own, which is what lets a support note tell a stale build apart from
    /// a game update that a refreshed build already covers.
    /// </summary>
    public static CompatibilityVerdict Verdict(
        IReadOnlyDictionary<string, bool> resolved,
        string bannerlordVersion)
    {
        // A null or blank version becomes "an unknown build". This text is used in the message and
        // stored in the verdict, so neither is ever blank.
        string version = string.IsNullOrWhiteSpace(bannerlordVersion) ? "an unknown build" : bannerlordVersion;
        // An entry counts as missing when the map is null, when its name is absent, or when its
        // value is false. So a null map marks all 17 missing and always yields a fatal verdict.
        List<BannerlordMember> missing = All
            .Where(member => resolved is null || !resolved.TryGetValue(member.Member, out bool fine) || !fine)
            .ToList();
        // Fatal and degraded together cover exactly the missing entries, because the enum's two
        // values used here partition them.
        List<BannerlordMember> fatal = missing
            .Where(m => m.Need == MemberNeed.Required)
            .ToList();
        // Degraded members do not block staging; they only travel in the verdict so their
        // consequences can be reported. For example, if the map marks only "_isRanged" false,
        // fatal is empty, reason is null and degraded holds that one entry.
        List<BannerlordMember> degraded = missing
            .Where(m => m.Need == MemberNeed.Optional)
            .ToList();

        // A null reason means staging may go ahead. When members are fatal, the message lists them
        // as Type.Member, then their consequences joined into one sentence. The ". " after the
        // join supplies the full stop, because consequence texts carry none of their own.
        string? reason = fatal.Count == 0
            ? null
            : $"This build of Bannerlord ({version}) does not have " +
              $"{Join(fatal.Select(m => $"{m.DeclaringType}.{m.Member}"))}, which JalleDex needs in order to " +
              $"stage a battle correctly. {Join(fatal.Select(m => m.Consequence))}. Nothing has been staged.";

        // The verdict carries the reason, both lists and the normalised version. Callers can then
        // log degraded consequences even when the reason is null.
        return new CompatibilityVerdict(reason, fatal, degraded, version);
    }

    /// <summary>
    /// Builds an English list with "and" before the last item and no serial comma. For example,
    /// ["a", "b", "c"] becomes "a, b and c" and ["a", "b"] becomes "a and b".
    /// </summary>
    private static string Join(IEnumerable<string> parts)
    {
        // The parts are materialised once so they can be counted and indexed without enumerating
        // the source again.
        List<string> list = parts.ToList();
        // An empty sequence yields an empty string. Verdict only calls this when fatal is
        // non-empty, so that case does not reach the message.
        return list.Count switch
        {
            0 => string.Empty,
            1 => list[0],
            _ => string.Join(", ", list.Take(list.Count - 1)) + " and " + list[list.Count - 1],
        };
    }
}
