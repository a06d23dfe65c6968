/*
 * Decides whether a hit on a friendly agent may do damage. The options hold two switches, both off
 * by default: one for player-controlled attackers and one for every other attacker. The caller
 * fills a FriendlyFireHitContext with the facts of the hit. ShouldEnableDamage allows the damage
 * only when the matching switch and every condition in the context agree.
 */
namespace JalleDex.Core.Combat;

public sealed class FriendlyFirePolicyOptions
{
    public FriendlyFirePolicyOptions(bool enabled = false, bool aiEnabled = false)
    {
        Enabled = enabled;
        AiEnabled = aiEnabled;
    }

    public static FriendlyFirePolicyOptions ConservativeDefaults { get; } =
        new FriendlyFirePolicyOptions();

    public bool Enabled { get; }

    public bool AiEnabled { get; }
}

public readonly struct FriendlyFireHitContext
{
    public FriendlyFireHitContext(
        bool isCustomGame,
        bool isNetworkSession,
        bool missionAllowsFriendlyFire,
        bool isPlayerControlledAttacker,
        bool attackerIsHuman,
        bool victimIsHuman,
        bool isSameAgent,
        bool isFriendly)
    {
        IsCustomGame = isCustomGame;
        IsNetworkSession = isNetworkSession;
        MissionAllowsFriendlyFire = missionAllowsFriendlyFire;
        IsPlayerControlledAttacker = isPlayerControlledAttacker;
        AttackerIsHuman = attackerIsHuman;
        VictimIsHuman = victimIsHuman;
        IsSameAgent = isSameAgent;
        IsFriendly = isFriendly;
    }

    public bool IsCustomGame { get; }

    public bool IsNetworkSession { get; }

    public bool MissionAllowsFriendlyFire { get; }

    public bool IsPlayerControlledAttacker { get; }

    public bool AttackerIsHuman { get; }

    public bool VictimIsHuman { get; }

    public bool IsSameAgent { get; }

    public bool IsFriendly { get; }
}

public static class FriendlyFirePolicy
{
    public static bool ShouldEnableDamage(
        FriendlyFirePolicyOptions options,
        in FriendlyFireHitContext context)
    {
        // Null options mean the damage stays off.
        if (options == null)
        {
            return false;
        }

        // Only one switch is read for each hit. An AI attacker gets no friendly fire when Enabled
        // is on but AiEnabled is off.
        bool optionEnabled = context.IsPlayerControlledAttacker
            ? options.Enabled
            : options.AiEnabled;

        // Every condition must hold: a custom game outside a network session, a mission that
        // allows friendly fire, two human agents that are not the same agent, and a friendly
        // target. Any one false condition keeps the damage off.
        return optionEnabled &&
               context.IsCustomGame &&
               !context.IsNetworkSession &&
               context.MissionAllowsFriendlyFire &&
               context.AttackerIsHuman &&
               context.VictimIsHuman &&
               !context.IsSameAgent &&
               context.IsFriendly;
    }
}
