using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using JalleDex.Ck3.Agent;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Value equality of this record is what SameBout relies on.
/// </summary>
public sealed record Ck3TournamentBoutIdentity(int Activity, int PhaseIndex, long PhaseDefinition, int Round, int? Venue);

/// <summary>
/// A tournament bout waiting in CK3: the event, the two fighters, and the key of the contest
/// aptitude both of them hold.
/// </summary>
public sealed record Ck3TournamentBout(
    Ck3PendingEvent Event, Ck3EventCharacter You, Ck3EventCharacter Opponent, int AptitudeKey,
    Ck3TournamentBoutKind Kind = Ck3TournamentBoutKind.Duel, Ck3TournamentBoutIdentity? Identity = null);

/// <summary>
/// Finds the one tournament bout waiting for you, plans the command that decides it, and checks
/// whether the decision landed.
/// </summary>
public static class Ck3TournamentBouts
{
    /// <summary>The variable holding what the contest let each fighter bring.</summary>
    public const string Aptitude = "contest_aptitude";

    /// <summary>The variable pairing a fighter with the other one.</summary>
    public const string NextMatch = "next_versus_match";

    /// <summary>The event scope naming the other fighter.</summary>
    public const string Opponent = "versus_contestant";

    /// <summary>The value posted as the loser's contest aptitude.</summary>
    public const long LoserAptitude = -1000000000L;

    /// <summary>The event on which a duel is decided.</summary>
    public const string DuelPivotalEvent = "contest_events.0862";

    /// <summary>
    /// Shown as the blocking reason when nothing can be posted.
    /// </summary>
    public const string NoAgent = "JalleDex's agent is not running in CK3, so the bout's result could not go back to it";

    /// <summary>
    /// The bout waiting for you: an event of yours whose scopes name an opponent, the two of you
    /// paired with each other and both holding a contest aptitude of the same key.
    /// </summary>
    public static Ck3TournamentBout? Find(Ck3PendingEventsReading reading, Ck3DuelRoute route, out string why)
    {
        if (reading is null) throw new ArgumentNullException(nameof(reading));
        if (route is null) throw new ArgumentNullException(nameof(route));
        // A failed read returns null with its status and reason instead of throwing.
        if (reading.Status != Ck3PendingEventsStatus.Read) { why = $"CK3's pending events did not read ({reading.Status}: {reading.Why})"; return null; }
        var bouts = new List<Ck3TournamentBout>();
        var unusable = new List<string>();
        foreach (var e in reading.Events.Where(e => e.ForYou))
        {
            // The opponent is the character under the contest's opponent scope.
            var opponent = e.Scopes?.FirstOrDefault(s => s.Name == Opponent)?.Character;
            // An event without an opponent scope is not a bout, so it is skipped without adding to
            // the reasons.
            if (opponent == null) continue;
            var you = e.Root;
            if (you is null || you.Handle != reading.LocalPlayer) { unusable.Add($"{e.Key}: its root is not you"); continue; }
            if (you.Variables == null || opponent.Variables == null) { unusable.Add($"{e.Key}: a fighter's variables would not read"); continue; }
            // Pairing must hold both ways; one side pointing at the other is not enough.
            if (!PairedWith(you, opponent, route) || !PairedWith(opponent, you, route)) { unusable.Add($"{e.Key}: you and {Who(opponent)} are not paired with each other"); continue; }
            var yours = Variable(you, Aptitude);
            var theirs = Variable(opponent, Aptitude);
            // Both aptitudes must be value-typed and share one key, because the command writes to
            // that key on the loser.
            if (yours == null || yours.Type != route.TypeValue || theirs == null || theirs.Type != route.TypeValue || yours.Key != theirs.Key)
            { unusable.Add($"{e.Key}: the two of you do not both hold a contest aptitude"); continue; }
            bouts.Add(new Ck3TournamentBout(e, you, opponent, yours.Key));
        }
        // Exactly one bout is required; with two or more, none is returned rather than picking
        // one.
        if (bouts.Count == 1) { why = string.Empty; return bouts[0]; }
        // A count of several outranks the per-event reasons, which outrank the plain "none found"
        // message.
        why = bouts.Count > 1
            ? $"{bouts.Count} bout events are waiting for you, and which one is not this read's to guess"
            : unusable.Count > 0 ? string.Join("; ", unusable)
            : $"no tournament bout is waiting for you (no event of yours names a {Opponent})";
        return null;
    }

    /// <summary>
    /// The command that decides the bout: the loser's contest aptitude set to <see cref="LoserAptitude"/>.
    /// Returns null, with the reason in <paramref name="problem"/>, when it cannot be posted.
    /// </summary>
    public static JalleDex.Ck3.Agent.Ck3TraitCall? Plan(
        Ck3TournamentBout bout, bool youLose, Ck3DuelRoute route, Ck3FateAddresses fate, ulong moduleBase, out string? problem)
    {
        if (bout is null) throw new ArgumentNullException(nameof(bout));
        if (route is null) throw new ArgumentNullException(nameof(route));
        if (fate is null) throw new ArgumentNullException(nameof(fate));
        // The post target and both set-variable RVAs are all needed; any one missing stops the
        // plan.
        if (fate.PostCommand is not { } post || fate.SetVariableCommandVtableRva == 0 || fate.SetVariableCommandCloneRva == 0)
        {
            problem = $"CK3 {fate.Build} has no set-variable command in JalleDex's tables, so a bout's result cannot go back to it. Nothing was posted.";
            return null;
        }
        if (moduleBase == 0)
        {
            problem = $"ck3.exe's module base is unknown, so the command's vtables have no address. Nothing was posted.";
            return null;
        }
        // A joust is caught by kind or by event key, and then needs both the key and a complete
        // identity.
        if (bout.Kind == Ck3TournamentBoutKind.Joust || bout.Event.Key == "contest_events.0860")
        {
            if (bout.Event.Key != "contest_events.0860" || !Ck3TournamentJousts.HasIdentity(bout))
            {
                problem = $"the joust has no complete current activity, phase and bracket identity. Nothing was posted.";
                return null;
            }
        }
        var loser = youLose ? bout.You : bout.Opponent;
        var winner = youLose ? bout.Opponent : bout.You;
        // Readable must be exactly true; null counts as unreadable.
        if (loser.Readable != true || Variable(loser, Aptitude) is null)
        {
            problem = $"{Who(loser)} holds no contest aptitude CK3 would let a command change. Nothing was posted.";
            return null;
        }
        // Success leaves an empty string, not null.
        problem = string.Empty;

        return new Ck3TraitCall(
            0, post, (ulong)fate.PostCommandFlags,
            0,
            $"{Who(loser)}'s {Aptitude} = {LoserAptitude} (the loser; {Who(winner)} wins)",
            false,
            checked(fate.SetVariableCommand(moduleBase, (ushort)route.TypeCharacter, loser.Handle, (ushort)route.TypeValue, LoserAptitude, bout.AptitudeKey)),
            true,
            (ulong)fate.PostQueue(moduleBase));
    }

    /// <summary>Whether a fresh read shows the bout decided.</summary>
    public static bool Landed(Ck3TournamentBout posted, Ck3PendingEventsReading fresh, bool youLose, Ck3DuelRoute route, out string reading)
    {
        if (posted is null) throw new ArgumentNullException(nameof(posted));
        if (fresh is null) throw new ArgumentNullException(nameof(fresh));
        // Find runs again on the fresh read, so a second waiting bout, or the bout leaving the
        // pending events, counts as not landed.
        var again = Find(fresh, route, out var why);
        if (again is null) { reading = $"the bout did not read again ({why})"; return false; }
        return Landed(posted, again, youLose, route, out reading);
    }

    /// <summary>
    /// Whether this fresh read shows the SAME bout (event instance, both fighters) decided the way
    /// asked.
    /// </summary>
    public static bool Landed(Ck3TournamentBout posted, Ck3TournamentBout now, bool youLose, Ck3DuelRoute route, out string reading)
    {
        // A new event instance or different fighters means the posted command cannot be credited
        // for what is shown now.
        if (!SameBout(posted, now)) { reading = $"CK3 is showing a different bout from the one the aptitude was posted to"; return false; }
        // This is the loser's aptitude in the fresh read; it landed only if it is value-typed and
        // exactly LoserAptitude.
        var theirs = Variable(youLose ? now.You : now.Opponent, Aptitude);
        // Both fighters' values are reported whether or not the result landed.
        reading = $"{Who(now.You)} {Fixed(Variable(now.You, Aptitude))}, {Who(now.Opponent)} {Fixed(Variable(now.Opponent, Aptitude))}";
        return theirs is { Type: var type } && type == route.TypeValue && theirs.Payload == LoserAptitude;
    }

    /// <summary>
    /// Whether the bout's activity is the one CK3 shows in its visible activity window.
    /// </summary>
    public static bool OnScreen(Ck3TournamentBout bout, Ck3ActivityViewReading view)
    {
        if (bout is null) throw new ArgumentNullException(nameof(bout));
        if (view is null) throw new ArgumentNullException(nameof(view));
        // An absent or hidden window means the bout is not on screen.
        if (view.LocaleWindow is not { Hidden: false } window) return false;
        var scope = bout.Event.Scopes?.FirstOrDefault(s => s.Name == "activity");
        // The activity scope's data is compared as an int with the window's activity.
        return scope != null && (int)scope.Data == window.Activity;
    }

    /// <summary>
    /// The state of the JalleDex button on a bout: jousts are decided by their own rules; a duel
    /// shows only on its pivotal event while on screen, and is blocked when a fighter cannot be
    /// changed or nothing can be posted.
    /// </summary>
    public static DuelButtonState Decide(Ck3TournamentBout bout, Ck3ActivityViewReading? view, bool canPost, out string? why)
    {
        why = null;
        // The null-conditional lets a null bout reach the next check, which returns Hidden.
        if (bout?.Kind == Ck3TournamentBoutKind.Joust) return Ck3TournamentJousts.Decide(bout, view, canPost, out why);
        // A duel's button shows only on its pivotal event while its activity is the visible one.
        if (bout is null || bout.Event.Key != DuelPivotalEvent || view is null || !OnScreen(bout, view)) return DuelButtonState.Hidden;
        // Fighter readability is checked before canPost, so an unreadable fighter is reported
        // ahead of a missing agent.
        foreach (var fighter in new[] { bout.You, bout.Opponent })
            if (fighter.Readable != true)
            {
                why = $"CK3 would not let a command change {Who(fighter)}'s contest aptitude, so the bout's result could not go back to it";
                return DuelButtonState.Blocked;
            }
        if (!canPost) { why = NoAgent; return DuelButtonState.Blocked; }
        return DuelButtonState.Ready;
    }

    /// <summary>The SAME event instance, the same event key, kind and identity, the same two fighters.</summary>
    public static bool SameBout(Ck3TournamentBout one, Ck3TournamentBout other)
    {
        if (one is null) throw new ArgumentNullException(nameof(one));
        if (other is null) throw new ArgumentNullException(nameof(other));
        // Identity is a record, so == compares its fields, and two null identities are equal.
        return one.Event.Instance == other.Event.Instance && one.Event.Key == other.Event.Key &&
               one.Kind == other.Kind && one.Identity == other.Identity &&
               one.You.Handle == other.You.Handle && one.Opponent.Handle == other.Opponent.Handle;
    }

    /// <summary>The bout's venue: the event's province scope, or null when it has none.</summary>
    public static int? Venue(Ck3TournamentBout bout, Ck3DuelRoute route)
    {
        if (bout is null) throw new ArgumentNullException(nameof(bout));
        if (route is null) throw new ArgumentNullException(nameof(route));
        // Both the scope name and the province type must match.
        var scope = bout.Event.Scopes?.FirstOrDefault(s => s.Name == "province" && s.Type == route.TypeProvince);
        return scope is null ? null : (int)scope.Data;
    }

    /// <summary>One variable by name, or null.</summary>
    public static Ck3EventVariable? Variable(Ck3EventCharacter? person, string name) =>
        person?.Variables?.FirstOrDefault(v => v.Name == name);

    private static bool PairedWith(Ck3EventCharacter one, Ck3EventCharacter other, Ck3DuelRoute route)
    {
        // The "next_versus_match" character variable carries the other fighter's handle.
        var list = Variable(one, NextMatch);
        return list is not null && list.Type == route.TypeCharacter && (int)list.Payload == other.Handle;
    }

    /// <summary>The fighter's name as the event names them, falling back to the handle.</summary>
    public static string Who(Ck3EventCharacter person) => person.Name ?? $"character {person.Handle.ToString(CultureInfo.InvariantCulture)}";

    private static string Fixed(Ck3EventVariable? variable) => variable is null ? "none" : Ck3CourtGrandeur.Fixed(variable.Payload);
}

public sealed record Ck3TournamentJoustReading(
    Ck3TournamentBout? Bout, string Why,
    Ck3PendingEvent? Event = null, bool OnScreen = false, Ck3ActivityViewReading? View = null);
