using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>Decides which AI-controlled melee groups are sent at the castle gates during a siege.
/// Groups go at the outer gate while no native ram can do the work, and help a stalled ram.
/// They go at the inner gate once the outer gate is down, and through the gateway once both gates are open.
///
/// Stateful on purpose: the phase, the last blow on the gate and every group that holds an
/// order are kept from one look to the next, so that an order is not given and then taken back
/// a moment later.</summary>
public sealed class InnerGatePush
{
    /// <summary>Seconds since the gate last took a blow before fresh groups are sent at it.</summary>
    public const float StuckSeconds = 8f;

    /// <summary>How close a group must be to the gate to be sent at it.</summary>
    public const float ReachMetres = 30f;

    /// <summary>How close a group on the gate lane must be to the gate to be sent at it.</summary>
    public const float LaneReachMetres = 120f;

    /// <summary>Seconds without damage, approach or entry progress before a pushed group is
    /// released and left where it is.</summary>
    public const float GiveUpSeconds = 60f;

    /// <summary>Seconds before a released group may be sent again.</summary>
    public const float RetrySeconds = 15f;

    /// <summary>How many groups may hold the gate order at the same time.</summary>
    public const int MaxAssaultGroups = 2;

    /// <summary>
    /// Keyed by team and slot. An entry exists only while the group holds an order, and its
    /// Progress is updated in place from one look to the next.
    /// </summary>
    private readonly Dictionary<(int Team, int Slot), Progress> _pushed = new();
    /// <summary>
    /// The look time before which a released group may not be sent again. It is cleared whenever
    /// the phase changes or the gate is struck.
    /// </summary>
    private readonly Dictionary<(int Team, int Slot), float> _retryAt = new();
    /// <summary>
    /// Groups counted as inside the castle. They are never sent again until a phase other than
    /// Enter begins.
    /// </summary>
    private readonly HashSet<(int Team, int Slot)> _entered = new();
    /// <summary>
    /// Groups that reached the outside gateway approach. They are kept out on the same terms as
    /// entered groups.
    /// </summary>
    private readonly HashSet<(int Team, int Slot)> _approached = new();
    private GatePushMove? _phase;
    private float _lastBlowAt;
    private float? _lastHitPoints;

    /// <summary>Seconds since the gate under attack last took a blow. <c>null</c> before the
    /// first look and while both gates are open.</summary>
    public float? UntouchedFor(float now)
    {
        // Null before the first look and in the Enter phase. In SupportRam and AttackOuter the
        // clock belongs to the outer gate.
        if (_phase is not (GatePushMove.Push or GatePushMove.AttackOuter or GatePushMove.SupportRam))
            return null;
        return now - _lastBlowAt;
    }

    /// <summary>Somebody has been given the gate and not yet taken it back.</summary>
    public bool Pushing => _pushed.Count > 0;

    /// <summary>A group was released because nothing damaged the gate, nobody approached or
    /// crossed, and sixty seconds went by. The men are left where they are.</summary>
    public bool GaveUp { get; private set; }

    /// <summary>Somebody has been sent at the gate during this battle.</summary>
    public bool EverPushed { get; private set; }

    /// <summary>Whether this group has been given the gate.</summary>
    public bool IsPushed(int team, int slot) => _pushed.ContainsKey((team, slot));

    /// <summary>Whether a group may be sent into the castle: it has neither entered nor reached
    /// the outside approach, and while both gates are open any wait before a retry is over.</summary>
    public bool CanAttemptEntry(int team, int slot, float now)
    {
        var key = (team, slot);
        if (_entered.Contains(key) || _approached.Contains(key)) return false;
        // The retry wait only blocks entry while both gates are open. Entered or approached groups
        // are refused in every phase.
        return _phase != GatePushMove.Enter || !_retryAt.TryGetValue(key, out var until) || now >= until;
    }

    /// <summary>Looks at the battle and returns the orders and releases it calls for.</summary>
    public IReadOnlyList<GatePushCall> Look(GateLook look, IReadOnlyList<GateGroup> groups)
    {
        if (look is null) throw new ArgumentNullException(nameof(look));
        // A null list is treated as no groups, so held groups are released as having nobody left.
        groups ??= [];
        var calls = new List<GatePushCall>();

        // While the outer gate stands, groups help the ram only if it can act and has stalled.
        // Otherwise they attack the outer gate themselves.
        var phase = !look.OuterGateDown
            ? (look.NativeRamCanAct && look.RamStalled ? GatePushMove.SupportRam : GatePushMove.AttackOuter)
            : look.InnerGateStands ? GatePushMove.Push : GatePushMove.Enter;
        // The hit points of the gate under attack. This is the outer gate while it stands,
        // otherwise the inner gate. It may be null.
        var worst = !look.OuterGateDown ? look.OuterGateHitPoints : look.InnerGateHitPoints;
        var begun = _phase != phase;
        if (begun)
        {
            _phase = phase;
            _lastBlowAt = look.Now;
            // Taking the current hit points as the baseline means the first look of a phase never
            // counts as a blow.
            _lastHitPoints = worst;
            _retryAt.Clear();
            GaveUp = false;
            // Entering the Enter phase keeps the marks, so groups already inside stay excluded.
            // Every other phase starts them afresh.
            if (phase != GatePushMove.Enter)
            {
                _entered.Clear();
                _approached.Clear();
            }
        }

        // A gate that has lost hit points since the last look has been struck: every group
        // gets its progress clock reset and anybody waiting for a retry may go again.
        var struck = worst is { } now2 && _lastHitPoints is { } was && now2 < was - Blow;
        _lastHitPoints = worst;
        if (struck)
        {
            _lastBlowAt = look.Now;
            _retryAt.Clear();
            GaveUp = false;
        }
        // Only the first group under each key is kept. Plain ToDictionary would throw on a
        // duplicate key.
        var groupsByKey = groups.GroupBy(g => (g.Team, g.Slot)).ToDictionary(g => g.Key, g => g.First());
        // The keys are copied so that released groups can be removed inside the loop. The order
        // keeps the calls deterministic.
        foreach (var key in _pushed.Keys.OrderBy(k => k.Team).ThenBy(k => k.Slot).ToList())
        {
            var tracked = _pushed[key];
            string? release = null;
            // The checks run in order and the first that matches gives the release reason.
            if (!groupsByKey.TryGetValue(key, out var group) || group.Men <= 0)
                release = "it has nobody left";
            else if (!group.AiControlled)
                release = "you took it in hand or its AI is paused";
            else if (!group.Melee)
                release = "it is ranged support or a protected guard";
            else if (group.InsideCastle
                     || (phase == GatePushMove.Enter && group.CrossedGate
                         >= Math.Max(1, (int)Math.Ceiling(group.Men * 0.4f))))
            {
                release = "its men have entered the castle";
                _entered.Add(key);
            }
            else if (group.Engaged)
                release = "its men are already fighting";
            else if (group.KeepsItsLadder)
                release = "it is working a ladder and keeps it";
            else if (phase == GatePushMove.AttackOuter && look.NativeRamCanAct)
                release = "the native ram can work on the outer gate";
            else if (!group.CanReachObjective)
                {
                    release = "there is no reachable gate objective";
                    _retryAt[key] = look.Now + RetrySeconds;
                }
            else if (phase == GatePushMove.Enter
                     && tracked.Move == GatePushMove.Approach
                     && group.ApproachArrived)
            {
                release = "its men have reached the outside gateway approach; native gate-lane assault continues";
                _approached.Add(key);
            }
            else if (phase == GatePushMove.Enter && !group.HasEntrySpace && !group.HasApproachSpace)
            {
                release = "no separated courtyard exit or outside approach is available; native gate-lane assault continues";
                _retryAt[key] = look.Now + RetrySeconds;
            }
            else
            {
                // With both gates open but no free courtyard exit, the group goes for the outside
                // approach instead.
                var wanted = phase == GatePushMove.Enter && !group.HasEntrySpace
                    ? GatePushMove.Approach
                    : phase;
                // Progress means a new phase, a blow, a changed move, getting more than 1 m
                // closer, or more men crossing. A reset takes the current distance as the new
                // best, even if it is worse.
                if (begun || struck || tracked.Move != wanted
                    || group.MetresFromObjective < tracked.BestDistance - 1f
                    || group.CrossedGate > tracked.Crossed)
                {
                    tracked.LastProgress = look.Now;
                    tracked.BestDistance = group.MetresFromObjective;
                    tracked.Crossed = group.CrossedGate;
                }
                // Sixty seconds with none of the above releases the group and sets GaveUp.
                if (look.Now - tracked.LastProgress >= GiveUpSeconds)
                {
                    release = $"no damage, approach or entry progress for {GiveUpSeconds:0} s; retry after {RetrySeconds:0} s";
                    _retryAt[key] = look.Now + RetrySeconds;
                    GaveUp = true;
                }
                else if (tracked.Move != wanted)
                {
                    tracked.Move = wanted;
                    calls.Add(new GatePushCall(key.Team, key.Slot, tracked.Move,
                        wanted == GatePushMove.Approach
                            ? "the courtyard exit is occupied; use the separate outside gateway approach"
                            : phase == GatePushMove.Enter
                                ? "both gates are open; keep the objective until men cross into the castle"
                                : "the gate objective changed"));
                }
            }
            if (release is not null)
            {
                _pushed.Remove(key);
                calls.Add(new GatePushCall(key.Team, key.Slot, GatePushMove.Release, release));
            }
        }

        // Nobody new is sent while the native ram can work on the outer gate, nor while a gate
        // that nobody holds has been struck within the last few seconds.
        if ((phase == GatePushMove.AttackOuter && look.NativeRamCanAct)
            || (!Pushing && phase != GatePushMove.SupportRam
                && phase != GatePushMove.Enter
                && look.Now - _lastBlowAt < StuckSeconds))
            return calls;

        // Groups on the gate lane come first (true sorts first when descending). Then the nearest
        // to the ram or gate, then team and slot as tie-breakers.
        IEnumerable<GateGroup> candidates = groups
            .OrderByDescending(g => g.OnTheGateLane)
            .ThenBy(g => phase == GatePushMove.SupportRam ? g.MetresFromRam : g.MetresFromTheGate)
            .ThenBy(g => g.Team)
            .ThenBy(g => g.Slot);
        foreach (var group in candidates)
        {
            var key = (group.Team, group.Slot);
            // The cap counts groups that are still held, so at most two hold an order at once.
            if (_pushed.Count >= MaxAssaultGroups)
                break;
            // This mirrors the release checks so a new group is not released on the next look.
            // Reach is 120 m on the gate lane, otherwise 30 m.
            if (group.AiControlled && group.Melee && group.Men > 0 && !group.InsideCastle
                && !group.Engaged && !group.KeepsItsLadder && group.CanReachObjective
                && !_pushed.ContainsKey(key) && !_entered.Contains(key)
                && !_approached.Contains(key)
                && (!_retryAt.TryGetValue(key, out var retry) || look.Now >= retry)
                && (phase == GatePushMove.Enter
                        ? (group.HasEntrySpace || group.HasApproachSpace)
                        : ((phase == GatePushMove.SupportRam ? group.MetresFromRam : group.MetresFromTheGate)
                           <= (group.OnTheGateLane ? LaneReachMetres : ReachMetres))))
            {
                // A group already standing at the approach with no courtyard exit is marked as
                // approached without being given an order.
                if (phase == GatePushMove.Enter && !group.HasEntrySpace && group.ApproachArrived)
                {
                    _approached.Add(key);
                    continue;
                }
                var first = phase == GatePushMove.Enter
                    ? (group.HasEntrySpace
                        ? GatePushMove.Enter
                        : GatePushMove.Approach)
                    : phase;
                // The baseline from which progress toward GiveUpSeconds is measured.
                _pushed.Add(key, new Progress
                {
                    Move = first,
                    LastProgress = look.Now,
                    BestDistance = group.MetresFromObjective,
                    Crossed = group.CrossedGate,
                });
                EverPushed = true;
                calls.Add(new GatePushCall(group.Team, group.Slot, first,
                    first == GatePushMove.Approach
                        ? "both gates are open; approach the gateway in a separate outside rectangle before native assault"
                        : phase == GatePushMove.Enter
                            ? "both gates are open and the full gateway route is reachable; move through a separate courtyard exit"
                            : phase == GatePushMove.SupportRam
                                ? "the healthy ram has stalled; offer delegated melee to its native crew system"
                                : phase == GatePushMove.AttackOuter
                                    ? "the outer gate has stalled and no viable native ram remains"
                                    : worst is null
                                        ? "the outer gate is open and nobody can tell whether the inner gate is being hit"
                                        : $"the inner gate has taken no blow for {look.Now - _lastBlowAt:0} s with the outer gate down"));
            }
        }

        return calls;
    }

    // Hit points the gate must lose between two looks to count as struck.
    private const float Blow = 0.5f;

    private sealed class Progress
    {
        public GatePushMove Move;
        public float LastProgress;
        public float BestDistance;
        public int Crossed;
    }
}
