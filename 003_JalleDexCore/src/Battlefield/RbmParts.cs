using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The parts of Realistic Battle Mod (RBM): their assemblies, Harmony ids, and the patches and game members this mod has to know about.
///
/// <para>Read from the assembly, not parsed from a manifest.</para>
/// </summary>
public static class RbmParts
{
    public const string AiHarmonyId = "com.rbmai";
    public const string StanceHarmonyId = "com.rbmstance";
    public const string AiAssembly = "RBMAI";
    public const string StanceAssembly = "RBMStance";
    /// <summary>
    /// The main assembly has no row in BattleCode, so OwnerOfAssembly gives null for it and
    /// RunningIn never lists it.
    /// </summary>
    public const string MainAssembly = "RBM";

    /// <summary>The full name of RBM's AI patch logic type in its main assembly.</summary>
    public const string AiPatchLogic = "RBM.RBMAIPatchLogic";

    /// <summary>RBM's patch on the game's siege morale logic.</summary>
    public const string SiegeMoralePatch = "RBMAI.SiegePatches+AgentMoraleInteractionLogicPatch";

    /// <summary>
    /// This is the prefix method on SiegeMoralePatch. The '+' in that type name is the CLR's
    /// separator for a nested type.
    /// </summary>
    public const string SiegeMoralePrefix = "PrefixAfterStart";

    /// <summary>The game's own morale interaction logic.</summary>
    public const string MoraleLogic = "TaleWorlds.MountAndBlade.Source.Missions.Handlers.Logic.AgentMoraleInteractionLogic";

    /// <summary>The morale method RBM rewrites on a fall.</summary>
    public const string MoraleOnAFall = "ApplyMoraleEffectOnAgentIncapacitated";

    /// <summary>RBM's combat assembly.</summary>
    public const string CombatAssembly = "RBMCombat";

    /// <summary>The Harmony id RBM's combat part patches under.</summary>
    public const string CombatHarmonyId = "com.rbmcombat";

    /// <summary>The Harmony id the part in <paramref name="assembly"/> patches under, or null for an assembly that is not one of them.</summary>
    public static string? OwnerOfAssembly(string assembly)
    {
        // Matching is exact and case-sensitive.
        foreach (var (part, owner) in BattleCode)
        {
            if (string.Equals(assembly, part, StringComparison.Ordinal))
            {
                return owner;
            }
        }

        return null;
    }

    /// <summary>
    /// Which RBM parts are patched in right now, given the Harmony owners patched now: combat, stance and AI, in that order.
    /// </summary>
    public static IReadOnlyList<string> RunningIn(IEnumerable<string> ownersPatchedNow)
    {
        // A null sequence is read as no owners. Repeated owners count once.
        var saw = new HashSet<string>(ownersPatchedNow ?? Array.Empty<string>(), StringComparer.Ordinal);
        var counts = new List<string>();
        // The loop follows BattleCode, not the input, so the result is always combat, stance, AI,
        // whatever order the owners came in.
        foreach (var (assembly, owner) in BattleCode)
        {
            if (saw.Contains(owner))
            {
                counts.Add(assembly);
            }
        }

        return counts;
    }

    /// <summary>
    /// This order is the order RunningIn reports. Each assembly is paired with the Harmony id it
    /// patches under.
    /// </summary>
    private static readonly (string assembly, string owner)[] BattleCode =
    [
        (CombatAssembly, CombatHarmonyId),
        (StanceAssembly, StanceHarmonyId),
        (AiAssembly, AiHarmonyId),
    ];

    /// <summary>What a part is called in a player's words, so a reason names the thing he turned off rather than the file it shipped in.</summary>
    public static string Words(string assembly) => assembly switch
    {
        CombatAssembly => "combat rules",
        StanceAssembly => "posture and stamina",
        AiAssembly => "AI",
        _ => assembly,
    };

    /// <summary>Which part a mission logic belongs to, or none: named by assembly AND full name, because the AI patch logic
    /// can also ship in RBM's main assembly.</summary>
    public static RbmPart OfMissionLogic(string assembly, string fullName)
    {
        // For the AI and stance assemblies the assembly name alone decides. A logic in the combat
        // assembly is None.
        if (string.Equals(assembly, AiAssembly, StringComparison.Ordinal))
        {
            return RbmPart.Ai;
        }

        if (string.Equals(assembly, StanceAssembly, StringComparison.Ordinal))
        {
            return RbmPart.Stance;
        }

        // Only in the main assembly does the full name matter. Any other type there is None.
        return string.Equals(assembly, MainAssembly, StringComparison.Ordinal)
               && string.Equals(fullName, AiPatchLogic, StringComparison.Ordinal)
                   ? RbmPart.Ai
                   : RbmPart.None;
    }
}
