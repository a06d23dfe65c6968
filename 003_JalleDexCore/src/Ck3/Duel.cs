using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Ck3;

/// <summary>
/// Nullable members hold values that could not be read from CK3; the checks below treat null as a
/// reason to hide or refuse.
/// </summary>
public sealed record DuelSnapshot(
    global::System.Int32 InstanceId,
    global::System.Int32 Recipient,
    bool WindowOpen,
    bool? OnTop,
    DuelFighter Attacker,
    DuelFighter Defender,
    global::System.Int32? Initiator,
    global::System.Int32? Myself,
    string? Fatality,
    string? Fixed,
    string? Locale,
    global::System.Int32? Province,
    bool Finished,
    global::System.Int32? Round,
    global::System.Int64? SuccessThreshold,
    string? FollowUpEvent);

/// Whether the player can pick the way out of a duel that has not been fought.
///
/// The scripted effect that chooses, tells the other man and starts the duel is in CK3's
/// common/scripted_effects/combat_effects.txt and is taken as-is; what is decided here is the two
/// things only JalleDex sees. CK3 will run that effect on anyone it is given, so the button may
/// only appear where the choice will be honoured - at an age CK3 fights at (a child's duel stays in
/// CK3), for one of the fighters rather than either reader's idea of who is winning, before the
/// peace is settled; and the round it is offered in is the duel's first, because answering the
/// challenge is the only way to refuse it and even then CK3 fights the opening round.
public static class DuelEligibility
{
    /// CK3 duels between two characters who are both adults. In either game a character is an adult
    /// from 16.
    public const global::System.Int32 AdultAge = 16;

    /// The round the offer is made in, and the last one there is at which it is made: a duel is four
    /// rounds, and each round the player is asked again, so a round that has begun has been answered.
    public const global::System.Int32 LastRound = 4;
    public const global::System.Int32 FirstRound = 1;

    /// What `death_mode` may say CK3's duel will do with a losing score - the data's own tokens
    /// (home/main_interface/loc/character_details.yml), in the order they fall: half a chance, no
    /// chance, a chance, half deterministically, always. Anything else is not a mode CK3 knows, and
    /// it does not fall back on the half chance: the rule in it could not be checked against
    /// 0700_death_fatality.txt, so the button does not stand in for one.
    public static readonly IReadOnlyList<string> Fatalities =
        new[] { "practice", "no", "possible", "default", "always" };

    /// Whether the option to settle the duel is offered at all. Everything else is judged below; this
    /// is only the test that would make a player who never saw a duel read the panel.
    public static bool Offered(DuelSnapshot duel)
    {
        // Null is a caller error here; Decide filters null out before calling.
        if (duel is null)
        {
            throw new ArgumentNullException(nameof(duel));
        }

        // OnTop is compared with true so an unread (null) value hides the option; a null Round
        // never equals FirstRound, so it hides it too.
        return duel.WindowOpen && duel.OnTop == true && !duel.Finished && duel.Round == FirstRound;
    }

    /// Why the option is present but switched off, in a sentence a player can follow; null when
    /// nothing is wrong with it.
    public static string? Refusal(DuelSnapshot duel)
    {
        if (duel is null)
        {
            throw new ArgumentNullException(nameof(duel));
        }

        if (!duel.WindowOpen)
        {
            return "CK3 has not opened the duel's window";
        }

        if (duel.OnTop != true)
        {
            return duel.OnTop != null
                ? "another window is in front of the duel's"
                : "it could not be read whether the duel's window is the one in front";
        }

        if (duel.Finished)
        {
            return "CK3 has already decided this duel";
        }

        // Only the exact token "no" passes; null and any other value refuse.
        if (duel.Fixed != "no")
        {
            return duel.Fixed != null
                ? "the duel is rigged for one side"
                : "the duel does not say whether it is rigged";
        }

        // Ordinal comparison: case must match, so "Always" is refused as unknown.
        if (duel.Fatality == null || !Fatalities.Contains(duel.Fatality, StringComparer.Ordinal))
        {
            return duel.Fatality != null
                ? $"the duel's death rule '{duel.Fatality}' is not one CK3's duel knows"
                : "the duel does not say what losing costs";
        }

        // A fighter against himself has no loser to settle for.
        if (duel.Attacker.Handle == duel.Defender.Handle)
        {
            return "the duel names one man on both sides";
        }

        if (duel.Recipient != duel.Attacker.Handle && duel.Recipient != duel.Defender.Handle)
        {
            return "you are not one of the two fighters";
        }

        // CK3 alone decides when a duel is rolled, so the round may be none of the four - or may not
        // be known at all.
        if (duel.Round is not (>= FirstRound and <= LastRound))
        {
            return duel.Round != null
                ? $"the duel is in round {duel.Round}, and it has {LastRound}"
                : "the duel's round is not known";
        }

        // Attacker is checked before defender, and only the first failing check is returned, so a
        // second problem shows only once the first is gone.
        foreach (var (fighter, label) in new[] { (duel.Attacker, "attacker"), (duel.Defender, "defender") })
        {
            // Fallback when the name was not read, giving e.g. "the defender's age could not be
            // read".
            var heWho = fighter.Name ?? $"the {label}";
            if (fighter.Age is not { } age)
            {
                return $"{heWho}'s age could not be read";
            }

            if (age < AdultAge)
            {
                return $"{heWho} is {age}: a child's duel stays in CK3";
            }

            // is not true covers both false and null; the ternary then says which.
            if (fighter.Variables is not true)
            {
                return fighter.Variables != null
                    ? $"CK3 holds no variables for {heWho}, so the duel's result could not go back"
                    : $"it could not be read whether CK3 holds variables for {heWho}";
            }

            if (fighter.Engaged is not true)
            {
                return fighter.Engaged != null
                    ? $"{heWho} is not marked as in this duel"
                    : $"{heWho}'s variables could not be read";
            }

            if (fighter.SuccessScore is null || fighter.ScoreKey is null)
            {
                return $"{heWho}'s duel score is not known";
            }
        }

        // Null only after every check has passed for both fighters.
        return null;
    }

    /// Whether the duel's `death_mode` is CK3's word for `always`: the loser is taken.
    public static bool ToTheDeath(DuelSnapshot? duel) => string.Equals(duel?.Fatality, "always", StringComparison.Ordinal);
}

/// What the window's button will say about itself, for JalleDex's agent to read and set.
public enum DuelButtonState
{
    /// CK3 decides this duel - or it has not opened yet - all on its own: the window is not there.
    Hidden,

    /// The option is there and cannot be taken right now: disabled, with the reason behind it.
    Greyed,

    /// The option is there and settles the duel for the player.
    Lit,

    Idle = Hidden,
    Enabled = Lit,
    Ready = Lit,
    Offered = Greyed,
    Blocked = Greyed,
    Gated = Greyed,
    Unverified = Greyed,
    Unavailable = Greyed,
}

public static class DuelButton
{
    /// Why the option cannot be taken while JalleDex's agent is not running: CK3 cannot say a
    /// thing about that to a player, and nothing is halfway here - a result that did not go back
    /// would leave the duel waiting on nobody.
    public const string NoAgent = "JalleDex's agent is not running in CK3, so the duel's result could not go back to it";

    /// The button's state from the duel's own account of itself and from whether the agent can take
    /// the answer; the reason it is off, when it is, out through `why`.
    public static DuelButtonState Decide(DuelSnapshot? duel, bool canPost, out string? why)
    {
        why = null;
        // Anything not offered is Hidden with why left null, so Refusal is only asked about a
        // first-round duel whose window is open and in front.
        if (duel is null || !DuelEligibility.Offered(duel))
        {
            return DuelButtonState.Hidden;
        }

        // A refusal from the duel itself is reported before the missing agent, so why holds
        // NoAgent only when the duel has nothing against it; Lit needs both to be clear.
        why = DuelEligibility.Refusal(duel) ?? (canPost ? null : NoAgent);
        return why == null ? DuelButtonState.Lit : DuelButtonState.Greyed;
    }
}
