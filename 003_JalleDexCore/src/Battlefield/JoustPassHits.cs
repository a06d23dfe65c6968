/*
 * Keeps the score of one joust between two named riders. BeginPass opens each pass and returns its
 * generation number; the pass calls must hand back the current generation, so events from an
 * earlier pass are ignored. Lance hits score at most once per rider per pass and the third point
 * wins; a horse hit or a foul hands the bout to the other rider, and the first unhorsing ends
 * mounted passes, leaving knockouts and fouls to decide it on foot. Scoring calls return false
 * rather than throw when they do not apply.
 */
namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;

/// <summary>Scoring for a joust between two riders: passes, lance points, unhorsing, knockouts,
/// horse hits and fouls. The third lance point wins.</summary>
public sealed class JoustPassHits
{
    /// <summary>
    /// BeginPass throws once this many passes have run; nothing here declares a winner at that
    /// point.
    /// </summary>
    const int MaximumPasses = 32;
    readonly string first;
    readonly string second;
    readonly Dictionary<string, int> points;
    /// <summary>
    /// Riders who have already scored in the current pass; cleared by BeginPass.
    /// </summary>
    readonly HashSet<string> scored = new(StringComparer.Ordinal);
    /// <summary>
    /// Unhorsed riders over the whole bout; never cleared.
    /// </summary>
    readonly HashSet<string> unhorsed = new(StringComparer.Ordinal);

    public int Passes { get; private set; }
    public bool Active { get; private set; }
    public bool OnFoot { get; private set; }
    public string WinnerId { get; private set; }
    public string DisqualifiedId { get; private set; }
    public string KnockedOutId { get; private set; }

    public JoustPassHits(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)
            || string.Equals(first, second, StringComparison.Ordinal))
            throw new ArgumentException("a pass needs two distinct named riders");
        this.first = first;
        this.second = second;
        points = new Dictionary<string, int>(StringComparer.Ordinal) { [first] = 0, [second] = 0 };
    }

    public int BeginPass()
    {
        // Also refuses while a pass is open, so each pass must first be ended, or closed by an
        // unhorsing, knockout or foul.
        if (Active || OnFoot || WinnerId is not null || Passes >= MaximumPasses)
            throw new InvalidOperationException("another mounted pass cannot start");
        Active = true;
        scored.Clear();
        // Pre-increment: the first pass returns generation 1, which callers hand back to EndPass
        // and the hit methods.
        return ++Passes;
    }

    /// <summary>Close the current pass if it is still active.</summary>
    public bool EndPass(int generation)
    {
        // A stale generation is ignored, so a late end event cannot close a newer pass.
        if (!Active || generation != Passes) return false;
        Active = false;
        return true;
    }

    /// <summary>One counted hit per rider per pass; the third point wins the joust.</summary>
    public bool Hit(string attacker, string victim, int generation)
    {
        if (!Active || generation != Passes || WinnerId is not null
            || attacker == victim || !IsRider(attacker) || !IsRider(victim)
            || !scored.Add(attacker)) return false;
        // Hits in passes 1, 2 and 4 give 1, 2 and 3 points; the third sets WinnerId and later
        // calls are refused.
        if (++points[attacker] == 3) WinnerId = attacker;
        return true;
    }

    public bool HorseHit(string attacker, string victim, int generation)
    {
        if (!Active || generation != Passes || WinnerId is not null
            || attacker == victim || !IsRider(attacker) || !IsRider(victim)) return false;
        // Striking the other's horse gives the bout to the victim at once, whatever the points;
        // the pass stays active.
        DisqualifiedId = attacker;
        WinnerId = victim;
        return true;
    }

    /// <summary>The first unhorsing in an active pass ends it and moves the bout on foot; once on
    /// foot, further unhorsings are only recorded.</summary>
    public bool Unhorse(string rider, int generation)
    {
        if (WinnerId is not null || !IsRider(rider)) return false;
        // On foot the pass and generation checks no longer apply; the result only says whether
        // this rider was newly recorded.
        if (OnFoot) return unhorsed.Add(rider);
        if (!Active || generation != Passes) return false;
        unhorsed.Add(rider);
        Active = false;
        OnFoot = true;
        return true;
    }

    public bool WasUnhorsed(string rider) => unhorsed.Contains(rider);

    public bool KnockOut(string rider, int generation)
    {
        // While mounted a knockout needs the current active pass; on foot any generation is
        // accepted.
        if (WinnerId is not null || !IsRider(rider) || (!OnFoot && (!Active || generation != Passes)))
            return false;
        KnockedOutId = rider;
        WinnerId = Other(rider);
        Active = false;
        return true;
    }

    public bool Foul(string rider)
    { if (WinnerId is not null || !IsRider(rider)) return false; DisqualifiedId = rider; WinnerId = Other(rider); Active = false; return true; }

    public int PointsOf(string rider)
    {
        // Unlike the scoring calls, an unknown rider here throws instead of returning a value.
        if (!IsRider(rider)) throw new ArgumentException("the score does not belong to either jouster", nameof(rider));
        return points[rider];
    }

    string Other(string rider) => string.Equals(rider, first, StringComparison.Ordinal) ? second : first;
    bool IsRider(string id) => string.Equals(id, first, StringComparison.Ordinal)
        || string.Equals(id, second, StringComparison.Ordinal);
}
