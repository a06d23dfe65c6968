/*
 * Each call to Tick turns one snapshot of the field into a single AdvanceOrder: Release, Keep,
 * Reform, Charge or Move. Time since the previous call drives timers for being stuck, held up by
 * friends, waiting and charging, so one instance must see one regiment's ticks in time order.
 * Target choice, gaps, routes and friend spacing come from RegimentAdvance helpers. The counters
 * LeftToOthers, Reformed, BackedUp and WentRound only ever grow and record how often each choice
 * was made.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

// One side's regiment on the march, deciding its own moves once per tick. It keeps a target,
// closes with it, lines up among its friends and charges when close, held up too long or stuck.
// With no enemy worth picking it holds a reform point facing the nearest enemy.
public sealed class AdvancingRegiment
{
    /// <summary>
    /// Gap at or under which the nearest enemy replaces the target and a charge is forced.
    /// </summary>
    private const float Reach = 4.5f;
    /// <summary>
    /// Time limit shared by the stuck, charging and held-up timers before the regiment re-picks or
    /// charges.
    /// </summary>
    private const float GiveUpAfter = 15f;
    /// <summary>
    /// Least wait handed to Place once a charge is due, and the wait jumped to when a blocking
    /// friend is already near the enemy.
    /// </summary>
    private const float MinWait = 6f;
    private const float CloseBy = 8f;
    /// <summary>
    /// Being blocked only counts as held up while the enemy is at most this far away.
    /// </summary>
    private const float HoldUpRange = 60f;
    /// <summary>
    /// Distance per unit of time below which the regiment counts as stuck, so a step of 0.5 needs
    /// 0.5 of movement.
    /// </summary>
    private const float MinSpeed = 1f;

    /// <summary>
    /// NaN marks the first tick, whose step is then zero.
    /// </summary>
    private float _last = float.NaN;
    private float _waited;
    /// <summary>
    /// Sideways offset that Place keeps by reference between ticks; it is cleared on any tick that
    /// is not blocked.
    /// </summary>
    private float _heldUp;
    private float _side;
    private bool _wentAside;
    private float _stuck;
    private float _charging;
    /// <summary>
    /// Two give-ups for being stuck force a charge at the next chance.
    /// </summary>
    private int _timesStuck;
    private int _avoid = -1;
    private Spot? _was;
    private Spot? _wasFacing;
    /// <summary>
    /// Last spot sent in a Move, used to avoid sending a near-identical one again.
    /// </summary>
    private Spot? _given;
    private Spot? _reformAt;
    private Spot? _reformFacing;

    internal bool KeepsReformFacing { get; set; }

    public int LeftToOthers { get; private set; }

    public int Reformed { get; private set; }

    public bool Reforming => _reformAt.HasValue;

    public int BackedUp { get; private set; }

    public int WentRound { get; private set; }

    public bool Charging { get; private set; }

    public int Target { get; private set; } = -1;

    public AdvanceOrder Tick(float now, in AdvanceSituation seen, bool fighting, bool deferredCharge = false)
    {
        // Clamping to zero keeps a repeated or earlier time from shrinking any timer.
        float step = float.IsNaN(_last) ? 0f : Math.Max(0f, now - _last);
        _last = now;
        float moved = _was is Spot was ? Distance(was, seen.Own.Front) : 0f;
        _was = seen.Own.Front;

        // While charging, turning in place also counts as progress; turned is the chord swept by a
        // corner, so width 6 and depth 8 give radius 5 and a 60 degree turn gives 2*5*sin 30° = 5.
        if (deferredCharge && Charging)
        {
            float turned = 0f;
            if (_wasFacing is Spot wasFacing)
            {
                Spot facing = seen.Own.Facing;
                float before = (float)Math.Sqrt(wasFacing.X * wasFacing.X + wasFacing.Y * wasFacing.Y);
                float after = (float)Math.Sqrt(facing.X * facing.X + facing.Y * facing.Y);
                if (before > 0.0001f && after > 0.0001f)
                {
                    float cos = (wasFacing.X * facing.X + wasFacing.Y * facing.Y) / (before * after);
                    float radius = (float)Math.Sqrt(seen.Own.Width * seen.Own.Width + seen.Own.Depth * seen.Own.Depth) / 2f;
                    turned = 2f * radius * (float)Math.Sin(Math.Acos(Math.Max(-1f, Math.Min(1f, cos))) / 2d);
                }
            }
            if (Math.Max(moved, turned) < step * MinSpeed)
            {
                _stuck += step;
            }
            else
            {
                _stuck = 0f;
                _timesStuck = 0;
            }
        }
        _wasFacing = seen.Own.Facing;

        // Combat hands control back before any target logic runs; a kept reform facing is dropped.
        if (fighting)
        {
            if (KeepsReformFacing)
            {
                EndReform();
            }
            return AdvanceOrder.Release;
        }

        int nearest = RegimentAdvance.Nearest(seen.Own, seen.Enemies);
        // An enemy inside Reach takes over as target and all charge state restarts.
        if (nearest >= 0 && seen.Enemies[nearest].Id != Target && RegimentAdvance.Gap(seen.Own, seen.Enemies[nearest]) <= Reach)
        {
            Target = seen.Enemies[nearest].Id;
            Charging = false;
            _waited = 0f;
            _stuck = 0f;
            _given = null;
        }
        _charging = Charging ? _charging + step : 0f;

        // Gives -1 when the target is gone, has fewer than 4 men or is not catchable.
        int target = IndexOf(seen.Enemies, Target);
        // A distant target already in friends' hands is dropped unless everyone is ordered to go.
        if (target >= 0 && !seen.EveryoneGoes && RegimentAdvance.Gap(seen.Own, seen.Enemies[target]) > Reach && RegimentAdvance.InHand(seen.Enemies[target], seen.Friends))
        {
            target = -1;
            LeftToOthers++;
        }

        bool stuck = _stuck >= GiveUpAfter;
        if (target < 0 || (Charging && _charging >= GiveUpAfter) || stuck)
        {
            if (stuck)
            {
                _timesStuck++;
            }
            // Only a stuck regiment avoids its old target when picking again.
            _avoid = stuck ? Target : -1;
            target = RegimentAdvance.PickFight(seen.Own, seen.Enemies, seen.Friends, seen.Claimed, _avoid, seen.EveryoneGoes);
            Charging = false;
            _charging = 0f;
            _waited = 0f;
            _stuck = 0f;
            _given = null;
            if (target < 0)
            {
                Target = -1;
                int closest = RegimentAdvance.Nearest(seen.Own, seen.Enemies);
                if (closest < 0)
                {
                    EndReform();
                    return AdvanceOrder.Release;
                }
                // The reform point is fixed on the first reforming tick and held until EndReform.
                if (!_reformAt.HasValue)
                {
                    _reformAt = seen.Own.Front;
                    Reformed++;
                }
                Spot at = _reformAt.Value;
                if (KeepsReformFacing && _reformFacing is Spot kept)
                {
                    return new AdvanceOrder(AdvanceOrderKind.Reform, at, kept, -1);
                }
                Spot enemyFront = seen.Enemies[closest].Front;
                float dx = enemyFront.X - at.X;
                float dy = enemyFront.Y - at.Y;
                float length = (float)Math.Sqrt(dx * dx + dy * dy);
                // Facing falls back to the regiment's own when the enemy is within 0.01 of the
                // reform point.
                Spot towards = length > 0.01f ? new Spot(dx / length, dy / length) : seen.Own.Facing;
                if (KeepsReformFacing)
                {
                    _reformFacing = towards;
                }
                return new AdvanceOrder(AdvanceOrderKind.Reform, at, towards, -1);
            }
            EndReform();
            Target = seen.Enemies[target].Id;
        }

        // Once charging, orders stay unchanged until a reset above clears Charging.
        if (Charging)
        {
            return AdvanceOrder.Keep;
        }

        AdvanceBody enemy = seen.Enemies[target];
        float gap = RegimentAdvance.Gap(seen.Own, enemy);
        Spot way = RegimentAdvance.WayOf(seen.Own, enemy, seen.OwnFoot, seen.Enemies, gap);
        bool charges = RegimentAdvance.Charges(gap);
        Spot place = RegimentAdvance.Place(seen.Own, way, gap, seen.Friends, charges ? Math.Max(_waited, MinWait) : _waited, ref _side, out bool blocked, out AdvanceBody? blocker);
        // When the friend in the way already stands within CloseBy of the enemy, waiting is
        // skipped and the place is worked out again.
        if (seen.GoesInBeside && blocked && !charges && _waited < MinWait && blocker is AdvanceBody inWay && RegimentAdvance.Gap(inWay, enemy) <= CloseBy)
        {
            _waited = MinWait;
            place = RegimentAdvance.Place(seen.Own, way, gap, seen.Friends, _waited, ref _side, out blocked, out blocker);
        }
        _wentAside = _wentAside || _side != 0f;
        _side = blocked ? _side : 0f;

        bool heldUp = blocked && gap <= HoldUpRange;
        if (heldUp)
        {
            _heldUp += step;
        }
        bool backsUp = heldUp
            && seen.Tactics is int tactics
            && blocker is AdvanceBody ahead
            && RegimentAdvance.BacksUpTheMiddle(seen.Own, ahead, seen.Friends, seen.Enemies, tactics, seen.LapsAt);
        if (backsUp)
        {
            BackedUp++;
        }
        else if (_wentAside && charges && !blocked)
        {
            WentRound++;
        }

        if (backsUp || gap <= Reach || _timesStuck >= 2 || (charges && !blocked) || _heldUp >= GiveUpAfter)
        {
            Charging = true;
            return new AdvanceOrder(AdvanceOrderKind.Charge, default, default, enemy.Id);
        }

        // Waiting grows only while blocked; outside a charge, being slow adds to the stuck timer
        // even when blocked, while moving resets it only when not blocked.
        _waited = blocked ? _waited + step : 0f;
        if (moved < step * MinSpeed)
        {
            _stuck += step;
        }
        else if (!blocked)
        {
            _stuck = 0f;
            _timesStuck = 0;
        }

        // A new Move is sent only when Moved says the place has shifted enough.
        if (_given is Spot given && !RegimentAdvance.Moved(given, place, seen.Own.Front))
        {
            return AdvanceOrder.Keep;
        }
        _given = place;
        return new AdvanceOrder(AdvanceOrderKind.Move, place, way, enemy.Id);
    }

    internal void EndReform()
    {
        _reformAt = null;
        _reformFacing = null;
    }

    private static float Distance(Spot one, Spot other)
    {
        float dx = one.X - other.X;
        float dy = one.Y - other.Y;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// Finds the index of the enemy with this id, but only if it is still worth chasing.
    /// </summary>
    private static int IndexOf(IReadOnlyList<AdvanceBody> enemies, int id)
    {
        for (int index = 0; index < enemies.Count; index++)
        {
            if (enemies[index].Id == id && enemies[index].Men >= 4 && RegimentAdvance.Catchable(enemies[index]))
            {
                return index;
            }
        }
        return -1;
    }
}
