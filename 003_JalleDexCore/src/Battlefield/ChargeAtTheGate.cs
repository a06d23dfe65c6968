/*
 * Turns battlefield state into charge calls and remembers which groups it has sent, across
 * repeated calls to Look. With the outer gate down and the inner one standing, charging melee
 * groups go at the inner gate and stay in _atTheGate until released. With both gates down and the
 * gateway open, charging groups whose ladder got nowhere go through the gateway in two stages,
 * kept in _throughTheGateway. Each Look revisits tracked groups before enrolling new ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

public sealed record ChargeCall(int Team, int Slot, ChargeMove Move, string Why);

public sealed class ChargeAtTheGate
{
    /// <summary>
    /// Groups sent at the inner gate; an entry stays until Look drops it or releases it with a
    /// reason.
    /// </summary>
    private readonly HashSet<(int Team, int Slot)> _atTheGate = new();

    /// <summary>
    /// Groups on the gateway path and their stage: ToTheGateway first, then IntoTheCastle once the
    /// group stands at the gate mouth.
    /// </summary>
    private readonly Dictionary<(int Team, int Slot), ChargeMove> _throughTheGateway = new();

    public bool IsAtTheGate(int team, int slot) => _atTheGate.Contains((team, slot));

    public bool IsGoingThroughTheGateway(int team, int slot)
        => _throughTheGateway.ContainsKey((team, slot));

    public ChargeMove? GatewayStage(int team, int slot)
        => _throughTheGateway.TryGetValue((team, slot), out var stage) ? stage : (ChargeMove?)null;

    /// <summary>
    /// Applies the same test as the gateway enrollment in LookThroughTheGateway, except that it
    /// also rejects a group keeping its ladder and does not require the ladder to have got nowhere.
    /// </summary>
    public static bool PrefersTheGateway(
        bool outerGateDown, bool innerGateStands, bool gatewayOpen, ChargeGroup group)
        => outerGateDown && !innerGateStands && gatewayOpen
           && group.Charging && group.Melee && group.Men > 0
           && !group.InsideCastle && !group.Engaged && !group.KeepsItsLadder;

    public IReadOnlyList<ChargeCall> Look(
        bool outerGateDown,
        bool innerGateStands,
        IReadOnlyList<ChargeGroup> groups,
        bool gatewayOpen = false)
    {
        groups ??= System.Array.Empty<ChargeGroup>();
        var calls = new List<ChargeCall>();
        // A group listed twice under the same team and slot counts once, by its first entry;
        // ToDictionary alone would throw on the duplicate key.
        var byKey = groups
            .GroupBy(g => (g.Team, g.Slot))
            .ToDictionary(g => g.Key, g => g.First());

        // The inner-gate path needs the inner gate standing and the gateway path needs it down, so
        // the two never enroll in the same call.
        bool splitToIt = outerGateDown && innerGateStands;

        // ToList takes a snapshot so the loop can remove entries while it runs, and ordering by
        // Team then Slot keeps the calls in a fixed order.
        foreach (var key in _atTheGate.OrderBy(k => k.Team).ThenBy(k => k.Slot).ToList())
        {
            // A group missing from this call's list, or with no men, is dropped without any call.
            if (!byKey.TryGetValue(key, out var group) || group.Men <= 0)
            {
                _atTheGate.Remove(key);
                continue;
            }
            if (!group.AtTheInnerGate)
            {
                // While the group is still on its way, the attack order is repeated on every Look
                // until it reaches the gate.
                if (group.Charging && splitToIt && Sendable(group))
                {
                    calls.Add(new ChargeCall(key.Team, key.Slot, ChargeMove.AttackTheInnerGate,
                        "you ordered the charge again; the outer gate is down, so it goes at the inner gate"));
                }
                else
                {
                    _atTheGate.Remove(key);
                    // A group that is still charging but no longer sendable is dropped silently;
                    // only a group that stopped charging gets LeaveToYou.
                    if (!group.Charging)
                    {
                        calls.Add(new ChargeCall(key.Team, key.Slot, ChargeMove.LeaveToYou,
                            "you gave it another order"));
                    }
                }
                continue;
            }
            // The first matching reason wins: outer gate shut and men inside gives the shut-gate
            // reason. Null keeps the group waiting.
            string? why = !outerGateDown ? "the outer gate is shut again"
                : !innerGateStands ? "the inner gate is down: the way in is open"
                : group.InsideCastle ? "its men are inside the castle"
                : !group.CanReachTheInnerGate ? "the inner gate cannot be reached from where it stands"
                : null;
            if (why is not null)
            {
                _atTheGate.Remove(key);
                calls.Add(new ChargeCall(key.Team, key.Slot, ChargeMove.ChargeAgain, why));
            }
        }

        LookThroughTheGateway(outerGateDown && !innerGateStands && gatewayOpen, groups, byKey, calls);

        if (!splitToIt)
        {
            return calls;
        }

        foreach (var group in groups.OrderBy(g => g.Team).ThenBy(g => g.Slot))
        {
            var key = (group.Team, group.Slot);
            if (!_atTheGate.Contains(key) && group.Charging && Sendable(group))
            {
                _atTheGate.Add(key);
                calls.Add(new ChargeCall(group.Team, group.Slot, ChargeMove.AttackTheInnerGate,
                    "the outer gate is down: your charge goes at the inner gate, not the ladders"));
            }
        }
        return calls;
    }

    private static bool Sendable(ChargeGroup group)
        => group.Melee && group.Men > 0 && !group.InsideCastle && !group.Engaged
           && !group.Climbing && !group.KeepsItsLadder && group.CanReachTheInnerGate;

    private void LookThroughTheGateway(
        bool through,
        IReadOnlyList<ChargeGroup> groups,
        Dictionary<(int Team, int Slot), ChargeGroup> byKey,
        List<ChargeCall> calls)
    {
        foreach (var key in _throughTheGateway.Keys.OrderBy(k => k.Team).ThenBy(k => k.Slot).ToList())
        {
            if (!byKey.TryGetValue(key, out var group) || group.Men <= 0)
            {
                _throughTheGateway.Remove(key);
            }
            else if (!group.OnTheGatewayMove)
            {
                _throughTheGateway.Remove(key);
                if (!group.Charging)
                {
                    calls.Add(new ChargeCall(key.Team, key.Slot, ChargeMove.LeaveToYou,
                        "you gave it another order"));
                }
            }
            else
            {
                string? why = !through ? "the way through the gates is shut"
                    : group.ThroughTheGate || group.InsideCastle ? "its men are through the gateway"
                    : group.Engaged ? "its men are fighting"
                    : null;
                if (why is not null)
                {
                    _throughTheGateway.Remove(key);
                    calls.Add(new ChargeCall(key.Team, key.Slot, ChargeMove.ChargeAgain, why));
                }
                // The second beat starts by itself once the men stand at the gate mouth.
                else if (_throughTheGateway[key] == ChargeMove.ToTheGateway && group.AtTheGateMouth)
                {
                    _throughTheGateway[key] = ChargeMove.IntoTheCastle;
                    calls.Add(new ChargeCall(key.Team, key.Slot, ChargeMove.IntoTheCastle,
                        "it stands at the gate: on through both gates into the courtyard"));
                }
            }
        }

        if (!through)
        {
            return;
        }

        foreach (var group in groups.OrderBy(g => g.Team).ThenBy(g => g.Slot))
        {
            var key = (group.Team, group.Slot);
            // Tracked groups are skipped, so each group gets one enrollment call; later Looks only
            // advance or release it.
            if (_throughTheGateway.ContainsKey(key)
                || !group.Charging
                || !group.GotNowhereAtItsLadder
                || !group.Melee || group.Men <= 0
                || group.InsideCastle || group.Engaged)
            {
                continue;
            }
            // A group already at the gate mouth skips the first stage and starts at IntoTheCastle.
            var move = group.AtTheGateMouth ? ChargeMove.IntoTheCastle : ChargeMove.ToTheGateway;
            _throughTheGateway[key] = move;
            // {0:0} formats 20f as a whole number, so the text reads "for 20 s".
            calls.Add(new ChargeCall(key.Team, key.Slot, move,
                string.Format("its ladder got nowhere for {0:0} s and the way through both gates is open: ", 20f)
                + "your charge goes through the gateway"));
        }
    }
}
