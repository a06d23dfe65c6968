/*
 * Drives one horse archer wing each tick. It approaches a target until it is within a share of
 * missile range, holds there to shoot, and withdraws from a close or charging threat before
 * regrouping. Tick decides from the seen situation and the stored goal, facing, target and phase.
 * Every new move goes through Send, which resets the progress and blocked counters. Bad input,
 * stalled movement, repeated blocked placement, too many withdrawals without shooting, or a
 * regroup that runs too long all end in a Release order.
 */
using System;

namespace JalleDex.Core.Battlefield;

public sealed class HorseArcherHarassment
{
    /// <summary>
    /// Shooting starts once the gap is within this share of reach, and continues while the gap
    /// stays within 0.93 of reach. With reach 100, shooting starts at 82 m and stops only past 93
    /// m.
    /// </summary>
    public const float ShootsShare = 0.82f;
    public const float HandedBackSeconds = 30f;

    private const float ArrivedMetres = 5f;
    private const float ProgressMetres = 2f;
    private const float StallSeconds = 10f;
    private const float RegroupSeconds = 2f;
    private const float RegroupLimitSeconds = 12f;
    private const int MostBlockedPasses = 3;
    private const int MostWithdrawalsBeforeShooting = 3;

    private Spot? _goal;
    private Spot _facing;
    private int _target = -1;
    /// <summary>
    /// Consecutive passes that found no usable ground. Send clears it, and the third such pass
    /// releases the wing.
    /// </summary>
    private int _blocked;
    /// <summary>
    /// Counted up by Withdraw and cleared only when Hold enters Shooting.
    /// </summary>
    private int _withdrawals;
    private float _regroupedAt;
    /// <summary>
    /// With _remaining, marks when and at what distance the wing last got at least ProgressMetres
    /// closer to its goal.
    /// </summary>
    private float _progressAt;
    private float _remaining;

    public HorseArcherPhase Phase { get; private set; }

    public HorseArcherOrder Tick(float now, in HorseArcherSituation seen)
    {
        // A missing target, a non-positive or non-finite range, or an empty wing releases the wing
        // at once.
        if (seen.Target is not { } target || seen.MissileRange <= 0f ||
            float.IsNaN(seen.MissileRange) || float.IsInfinity(seen.MissileRange) ||
            seen.Wing.Men <= 0)
            return new HorseArcherOrder(HorseArcherOrderKind.Release, default, default);

        var front = seen.Front ?? CavalryWingPlan.FrontOf(seen.Wing);
        var reach = Math.Min(160f, seen.MissileRange);
        var facing = Toward(front, target.Body.Middle, seen.Wing.Facing);

        // A withdrawal runs to its point before the threat is checked again. On arrival the wing
        // holds in place and starts regrouping.
        if (Phase == HorseArcherPhase.Withdrawing && _goal is { } offTo)
        {
            if (Distance(front, offTo) > ArrivedMetres)
                return WhileMoving(front, offTo, now);
            _regroupedAt = now;
            return Hold(front, facing, target.Id, HorseArcherPhase.Regrouping, now, seen);
        }

        if (seen.Threat is { } threat && MustWithdraw(seen, threat, reach))
            return Withdraw(front, facing, threat, reach, now, seen);

        // Waits for its ranks to close back together before going on.
        if (Phase == HorseArcherPhase.Regrouping &&
            (!seen.Cohesive || now - _regroupedAt < RegroupSeconds))
        {
            // The default order is returned while waiting. Twelve seconds after arrival the wing
            // is released. Once the ranks are cohesive and two seconds have passed, the tick goes
            // on to the range checks.
            return now - _regroupedAt < RegroupLimitSeconds
                ? default
                : new HorseArcherOrder(HorseArcherOrderKind.Release, default, default);
        }

        var gap = CavalryWingPlan.Gap(seen.Wing, target.Body);
        var want = reach * (Phase == HorseArcherPhase.Shooting
            ? 0.93f
            : ShootsShare);

        // Already in range: hold and shoot.
        if (gap <= want)
        {
            // A dot product of at least 0.96 between unit facings keeps the current order for the
            // same target, so small turns don't reissue it.
            if (Phase == HorseArcherPhase.Shooting && _target == target.Id &&
                Dot(_facing, facing) >= 0.96f)
                return default;
            return Hold(front, facing, target.Id, HorseArcherPhase.Shooting, now, seen);
        }

        // Still riding toward the last approach point: keep going while it makes progress.
        if (Phase == HorseArcherPhase.Approach && _target == target.Id &&
            _goal is { } heading && Distance(front, heading) > ArrivedMetres)
            return WhileMoving(front, heading, now);

        // The step aims at 0.72 of reach and is capped at 45 m. With reach 100, a gap of 150 gives
        // 45 m and a gap of 90 gives 18 m. The step is positive whenever the gap exceeds the 0.82
        // threshold.
        var step = Along(front, facing, Math.Min(45f, gap - reach * 0.72f));
        return Ahead(front, step, facing, target.Id, now, seen);
    }

    /// Withdraws once the threat is inside the close distance, or inside the
    /// longer stand-off distance while it is charging.
    private static bool MustWithdraw(in HorseArcherSituation seen, WingEnemy threat, float range)
    {
        var gap = CavalryWingPlan.Gap(seen.Wing, threat.Body);
        // With range 100, useful is 26 and standOff is 48. With range 30, they are 12 and 17.1.
        var useful = Math.Max(RegroupLimitSeconds, Math.Min(26f, range * 0.32f));
        var standOff = Math.Max(useful, Math.Min(48f, range * 0.57f));
        return gap <= useful || (seen.ThreatCharging && gap <= standOff);
    }

    /// Rides straight away from the threat; if that ground can't be reached,
    /// tries points to either side of it.
    private HorseArcherOrder Withdraw(
        Spot front,
        Spot facing,
        WingEnemy threat,
        float range,
        float now,
        in HorseArcherSituation seen)
    {
        // Three withdrawals without reaching Shooting release the wing.
        if (_withdrawals >= MostWithdrawalsBeforeShooting)
            return new HorseArcherOrder(HorseArcherOrderKind.Release, default, default);

        // Points from the threat through the wing's front. If the two are on top of each other, it
        // falls back to the reverse of the facing.
        var behind = Toward(threat.Body.Middle, front, new Spot(-facing.X, -facing.Y));
        var across = new Spot(behind.Y, -behind.X);
        // Clamped to 28–55 m. With range 100, this is 52 m straight back, or 28.6 m to either side
        // of that point.
        var back = Math.Max(28f, Math.Min(55f, range * 0.52f));
        var wanted = Along(front, behind, back);
        var goal = Reachable(front, wanted, seen)
                   ?? Reachable(front, Along(wanted, across, back * 0.55f), seen)
                   ?? Reachable(front, Along(wanted, across, -back * 0.55f), seen);
        if (goal is not { } first)
            return Blocked();

        _withdrawals++;
        return Send(front, first, Toward(front, first, behind), threat.Id, HorseArcherPhase.Withdrawing, now);
    }
    /// <summary>
    /// Tries the step point first, then 14 m to either side of it across the facing.
    /// </summary>
    private HorseArcherOrder Ahead(Spot front, Spot wanted, Spot facing, int target, float now, in HorseArcherSituation seen)
    {
        var across = new Spot(facing.Y, -facing.X);
        var place = Reachable(front, wanted, seen)
                    ?? Reachable(front, Along(wanted, across, 14f), seen)
                    ?? Reachable(front, Along(wanted, across, -14f), seen);
        return place is { } first
            ? Send(front, first, facing, target, HorseArcherPhase.Approach, now)
            : Blocked();
    }

    private HorseArcherOrder Hold(
        Spot front,
        Spot facing,
        int target,
        HorseArcherPhase phase,
        float now,
        in HorseArcherSituation seen)
    {
        // Holding needs ground within ArrivedMetres of the current front. Otherwise the pass
        // counts as blocked.
        if (seen.Ground(front) is not { } place || Distance(front, place) > ArrivedMetres)
            return Blocked();
        if (phase == HorseArcherPhase.Shooting)
            _withdrawals = 0;
        return Send(front, place, facing, target, phase, now);
    }

    private HorseArcherOrder Send(
        Spot from,
        Spot place,
        Spot facing,
        int target,
        HorseArcherPhase phase,
        float now)
    {
        _goal = place;
        _facing = facing;
        _target = target;
        _remaining = Distance(from, place);
        _progressAt = now;
        _blocked = 0;
        Phase = phase;
        return new HorseArcherOrder(HorseArcherOrderKind.Move, place, facing);
    }
    private HorseArcherOrder WhileMoving(Spot front, Spot goal, float now)
    {
        var remaining = Distance(front, goal);
        // Only a gain of 2 m or more resets the clock. Going from 30 m to 29 m doesn't count, but
        // going on to 27.5 m does. Ten seconds without such a gain releases the wing.
        if (_remaining - remaining >= ProgressMetres)
        {
            _remaining = remaining;
            _progressAt = now;
        }
        return now - _progressAt < StallSeconds
            ? default
            : new HorseArcherOrder(HorseArcherOrderKind.Release, default, default);
    }
    private HorseArcherOrder Blocked()
        => ++_blocked >= MostBlockedPasses
            ? new HorseArcherOrder(HorseArcherOrderKind.Release, default, default)
            : default;
    private static Spot? Reachable(Spot from, Spot wanted, in HorseArcherSituation seen)
    {
        // Ground maps a wanted point to usable ground or null. A result within 5 m of the start
        // would not be a move, and one more than 5 m from the wanted point is too far off, so both
        // are rejected.
        if (seen.Ground(wanted) is not { } place ||
            Distance(from, place) <= ArrivedMetres ||
            Distance(place, wanted) > ArrivedMetres)
            return null;
        return place;
    }
    private static Spot Toward(Spot from, Spot to, Spot fallback)
    {
        var distance = Distance(from, to);
        return distance > 0.01f
            ? new Spot((to.X - from.X) / distance, (to.Y - from.Y) / distance)
            : fallback;
    }
    private static Spot Along(Spot place, Spot way, float metres)
        => new(place.X + way.X * metres, place.Y + way.Y * metres);
    private static float Dot(Spot one, Spot other)
        => one.X * other.X + one.Y * other.Y;
    private static float Distance(Spot one, Spot other)
    {
        var x = one.X - other.X;
        var y = one.Y - other.Y;
        return (float)Math.Sqrt(x * x + y * y);
    }
}
