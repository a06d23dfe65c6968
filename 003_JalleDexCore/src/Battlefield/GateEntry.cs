using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;
using JalleDex.Core.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// How fighting groups get in (and out) through an open gateway.
/// </summary>
public static class GateEntry
{
    /// <summary>
    /// The clearance, in metres, kept between footprints and beyond the gateway.
    /// </summary>
    public const float ExitClearance = 3f;

    /// <summary>How many candidate spots are tried before giving up.</summary>
    public const int MaximumExitCandidates = 40;

    /// <summary>
    /// Whether an AI-controlled melee group outside the castle should take the open
    /// gateway instead of its ladder.
    /// </summary>
    public static bool PrefersGateway(GateLook look, GateGroup group) =>
        look.OuterGateDown && !look.InnerGateStands && group.AiControlled && group.Melee
                           && group.Men > 0 && !group.InsideCastle && !group.Engaged
                           && !group.KeepsItsLadder && group.CanReachObjective;

    /// <summary>Whether a melee group taken by the gate holds the open gate lane.</summary>
    public static bool HoldsTheGateLane(
        bool outerGateDown,
        bool takenByTheGate,
        bool underTheSergeants,
        bool melee,
        int men,
        bool insideCastle) =>
        takenByTheGate && outerGateDown && underTheSergeants && melee && men > 0
        && !insideCastle;

    /// <summary>A clear, reachable footprint beyond the gate in the given direction,
    /// or null when none is found.</summary>
    public static SiegeFootprint FindExit(
        (float X, float Y) gate,
        (float X, float Y) forward,
        float width,
        float depth,
        IReadOnlyList<SiegeFootprint> occupied,
        Func<SiegeFootprint, bool> reachable)
    {
        if (reachable == null) throw new ArgumentNullException(nameof(reachable));
        var magnitude = Math.Sqrt(forward.X * forward.X + forward.Y * forward.Y);
        // A direction shorter than 1e-4, or one that is NaN or infinite, gives no usable heading,
        // so no spot is searched for.
        if (!Positive(width) || !Positive(depth) || magnitude < 1e-4 || double.IsNaN(magnitude) || double.IsInfinity(magnitude))
            return null;
        var clear = ((float)(forward.X / magnitude), (float)(forward.Y / magnitude));
        // A null list counts as nothing occupied. A null reachability check, however, throws
        // above.
        occupied ??= Array.Empty<SiegeFootprint>();

        // With nothing occupied there are three side offsets: straight ahead, and one full width
        // plus clearance to each side.
        var across = new List<float> { 0f, -width - (float)ExitClearance, width + (float)ExitClearance };
        foreach (var group in occupied)
        {
            var rel = group.Corners.Select(p => -(p.Item1 - gate.X) * clear.Item2 + (p.Item2 - gate.Y) * clear.Item1).ToArray();
            // The offsets sit half the width plus the clearance beyond the group's outermost
            // corners, so a spot can be tried just clear of it on either side.
            across.Add(rel.Min() - (float)ExitClearance - width / 2);
            across.Add(rel.Max() + (float)ExitClearance + width / 2);
        }

        int examined = 0;
        // Every side offset is tried at one depth before stepping 12 m further out. Offsets
        // nearest the centre line come first, and on a tie the negative one comes first.
        foreach (var ahead in new[] { 0f, 12f, 24f, 36f, 48f })
        foreach (var m in across.Distinct().OrderBy(Math.Abs).ThenBy(v => v))
        {
            // The cap counts candidates across every depth, not per depth. With 23 distinct side
            // offsets, all 23 are tried at the nearest depth, then 17 at the next, and the rest
            // never.
            if (++examined > MaximumExitCandidates) return null;
            // Example: with depth 10, the first depth puts the spot 16 m ahead of the gate, then
            // 28 m, up to 64 m.
            var d = depth + 2 * ExitClearance + ahead;
            var centre = (gate.X + clear.Item1 * d - clear.Item2 * m, gate.Item2 + clear.Item2 * d + clear.Item1 * m);
            var exit = new SiegeFootprint(centre, clear, width, depth);
            if (occupied.Any(o => exit.Overlaps(o, ExitClearance)) || !reachable(exit))
                continue;
            return exit;
        }
        return null;
    }

    /// <summary>Where a group must stand to come at the gate from the other side:
    /// a clear footprint on the far side, turned to face the gate.</summary>
    public static SiegeFootprint FindApproach(
        (float X, float Y) gate,
        (float X, float Y) forward,
        float width,
        float depth,
        IReadOnlyList<SiegeFootprint> occupied,
        Func<SiegeFootprint, bool> reachable)
    {
        var outside = (-forward.X, -forward.Y);
        // The caller's check is given the footprint turned back the way it will be returned, not
        // the outward one searched with.
        var found = FindExit(gate, outside, width, depth, occupied, area => reachable(Reversed(area)));
        return found == null ? null : Reversed(found);
    }

    /// <summary>
    /// Zero, negative, NaN and infinite sizes are all rejected.
    /// </summary>
    static bool Positive(float value) => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>Whether a point, measured against the gateway, lies past it on a
    /// matching navigation face.</summary>
    public static bool HasCrossed(float forward, float across, float height, int navigationFaceId) =>
        forward >= 2f && Math.Abs(across) <= 8f && Math.Abs(height) <= 4f
        && navigationFaceId >= 0 && navigationFaceId % 10 == 1;

    internal static SiegeFootprint Reversed(SiegeFootprint area)
    {
        // The turned footprint is re-centred on the point PointAt gives at full depth, keeping its
        // size.
        var centre = area.PointAt(0f, area.Depth);
        return new SiegeFootprint(centre, (-area.Forward.X, -area.Forward.Y), area.Width, area.Depth);
    }
}

/// <summary>The outcome of sharing groups out at a gateway: <paramref name="Keep"/> holds the
/// groups that stay at their ladders, <paramref name="Sent"/> the groups sent to the gateway.</summary>
public sealed record LadderShare(ISet<(int Team, int Slot)> Keep, ISet<(int Team, int Slot)> Sent);

/// <summary>Shares each side's groups between the ladders and the open gateway.</summary>
public static class GatewayShare
{
    /// <returns>The groups that keep their ladders and the groups sent to the gateway.</returns>
    public static LadderShare Deal(bool outerGateDown, IEnumerable<GateGroup> groups,
                                   ICollection<(int Team, int Slot)> sentBefore,
                                   ICollection<(int Team, int Slot)> gotNowhere = null,
                                   ICollection<(int Team, int Slot)> atTheGate = null)
    {
        var keep = new HashSet<(int, int)>();
        // When the outer gate is up, both sets come back empty. Note that the set named keep is
        // the one passed as Sent.
        if (!outerGateDown) return new LadderShare(new HashSet<(int, int)>(), keep);

        var all = (groups ?? Enumerable.Empty<GateGroup>()).ToList();
        var held = sentBefore ?? new HashSet<(int, int)>();
        var stuck = gotNowhere ?? new HashSet<(int, int)>();
        var existing = atTheGate ?? new HashSet<(int, int)>();
        // Groups already at the gate are left out of the ladder set from the start.
        var atLadder = new HashSet<(int, int)>(all.Where(g => g.AtALadder && !existing.Contains((g.Team, g.Slot))).Select(g => (g.Team, g.Slot)));

        foreach (var side in all.Where(MayLeave).GroupBy(g => g.Team))
        {
            // Groups sent before stay contenders even when not at a ladder, so they can be sent
            // again.
            var contenders = side.Where(g => g.AtALadder || held.Contains((g.Team, g.Slot))).ToList();
            var gone = contenders.Where(g => existing.Contains((g.Team, g.Slot))).ToList();
            foreach (var a in gone) keep.Add((a.Team, a.Slot));

            // Ladder groups that got nowhere are always sent, and they count towards the side's
            // half.
            var stucken = contenders.Where(g => g.AtALadder && stuck.Contains((g.Team, g.Slot)) && !gone.Contains(g)).ToList();
            foreach (var g in stucken) { atLadder.Remove((g.Team, g.Slot)); keep.Add((g.Team, g.Slot)); }

            // About half of a side's contenders are sent, including those already at the gate or
            // stuck. For example, 7 contenders with 1 stuck and 1 gone send 1 more (7/2 − 2).
            // Groups sent before go first, then the nearest, then the lowest slot.
            foreach (var g in contenders.Where(x => !stucken.Contains(x) && !gone.Contains(x)).OrderByDescending(g => held.Contains((g.Team, g.Slot))).ThenBy(g => g.MetresFromTheGate).ThenBy(g => g.Slot)
                                        .Take(Math.Max(0, contenders.Count / 2 - stucken.Count - gone.Count)))
            {
                atLadder.Remove((g.Team, g.Slot));
                keep.Add((g.Team, g.Slot));
            }
        }
        return new LadderShare(atLadder, keep);
    }

    /// <summary>
    /// Ranged, empty, inside or engaged groups are never sent, but they stay in the ladder set if
    /// at one.
    /// </summary>
    static bool MayLeave(GateGroup group) =>
        group.Melee && group.Men > 0 && !group.InsideCastle && !group.Engaged;
}

/// <summary>Who leads a drawn-up force, and what its stand-in commander is called.</summary>
public static class GeneralChoice
{
    /// <summary>The stand-in name for a side holding its walls.</summary>
    public const string CityGuardCommander = "City Guard Commander";

    /// <summary>The leader among the candidates: the player's hero when he can command,
    /// else the command-capable hero with the highest prowess, else the strongest
    /// hero who cannot command.</summary>
    public static RequestHero Lead(IEnumerable<RequestHero> candidates)
    {
        if (candidates == null) return null;

        RequestHero leader = null;
        var topBid = int.MinValue;
        RequestHero ruler = null;
        var rulerProwess = int.MinValue;
        foreach (var candidate in candidates)
        {
            if (candidate == null) continue;
            // A missing prowess counts as 0, and on equal prowess the first candidate seen is
            // kept.
            var prowess = candidate.Prowess ?? 0;
            // Heroes who cannot command are only a fallback, used when no commander is found.
            if (!HeroRoles.Commands(candidate.Role))
            {
                if (prowess > rulerProwess) { ruler = candidate; rulerProwess = prowess; }
                continue;
            }
            // A player commander can no longer be outbid, though a later player candidate would
            // replace him.
            if (candidate.IsPlayer == true) { leader = candidate; topBid = int.MaxValue; continue; }
            if (prowess > topBid) { leader = candidate; topBid = prowess; }
        }
        return leader ?? ruler;
    }

    /// <summary>Whether the side borrows a lord to lead it: always for the player's side,
    /// otherwise for every side except the defender of a siege.</summary>
    public static bool BorrowsALord(EngagementKind engagement, SideRole role, bool isPlayerSide) =>
        isPlayerSide || engagement != EngagementKind.Siege || role != SideRole.Defender;

    /// <summary>The stand-in name for the player's side when it holds the walls; otherwise null.</summary>
    public static string StandInName(EngagementKind engagement, SideRole role, bool isPlayerSide, bool sallyOut = false) =>
        isPlayerSide && SiegeSally.HoldsTheWalls(engagement, role, sallyOut) ? CityGuardCommander : null;

    /// <summary>The prowess of the city guard commander for a fortification level.</summary>
    public static int CityGuardCommanderProwess(int fortLevel) => fortLevel switch
    {
        >= 16 => 25,
        >= 11 => 16,
        _ when SiegeGround.UpgradeLevelFor(fortLevel) > 1 => 8,
        _ => 0,
    };

    /// <summary>The prowess of a realm's named commander by the realm's tier.</summary>
    public static int RealmCommanderProwess(RealmTier? tier) => tier switch
    {
        RealmTier.Empire => 25,
        RealmTier.Kingdom => 16,
        RealmTier.Duchy => 8,
        _ => 0,
    };

    /// <summary>The stand-in troop and realm name for a side: the indexed realm's when the
    /// side carries more than one realm and the index is valid, otherwise the side's own.</summary>
    public static (string Troop, string Realm) RealmCommanderFor(RequestSide side, int? realmIndex)
    {
        var realms = side.Ck3?.Realms;
        if (realms != null && realms.Count > 1 && realmIndex is int index && index >= 0 && index < realms.Count)
            return (realms[index].StandInTroopId, realms[index].RealmName?.Name);

        return (side.StandInTroopId, side.RealmName?.Name);
    }

    /// <summary>The name an engagement's stand-in commander is called by: the guard name when
    /// the player's side holds the walls, else the realm's commander when the realm is in the
    /// kit, else null.</summary>
    public static string StandInCalled(EngagementKind engagement, SideRole role,
                                       bool isPlayerSide, bool sallyOut,
                                       string realmName, bool inTheRealmsKit, string language)
    {
        var stand = StandInName(engagement, role, isPlayerSide, sallyOut);
        if (stand != null) return TroopNames.GuardName(stand, language);

        // A realm commander name is given only when the realm is in the kit and its name is not
        // blank.
        return inTheRealmsKit && !string.IsNullOrWhiteSpace(realmName)
            ? JalleDex.Core.Localization.TroopNames.RealmCommander(realmName, language)
            : null;
    }

    /// <summary>Whether a name is missing or a placeholder written in parentheses.</summary>
    public static bool IsPlaceholderName(string name) =>
        string.IsNullOrWhiteSpace(name) || name.TrimStart().StartsWith("(");
}

/// <summary>What the engine said about ground under a point: either half may be
/// absent when the scene has no ground there, and the caller must know WHICH
/// half is known rather than infer it from a sentinel.</summary>
public readonly record struct GroundThere(float? Height, bool? Walkable);

/// <summary>A drawn-up group: where it stands, which way it faces, how wide it is,
/// and how many men it holds.</summary>
public readonly record struct DrawnUpGroup(Spot At, Spot Facing, float Width, int Men);

/// <summary>An army's front: its middle, which way it faces, and how wide it is.</summary>
public readonly record struct ArmyFront(Spot Middle, Spot Facing, float Width);
