using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// The rider, axis by axis: when the two riders may swing, and where they must hold.
/// </summary>
public static class JoustStrike
{
    /// <summary>
    /// The earliest time, in seconds before contact, at which a rider raises his hand to warn.
    /// </summary>
    public const float PresentLead = 1.6f;

    /// <summary>
    /// The gap along the lane at which the blow makes contact.
    /// </summary>
    public const float ContactAhead = 2.5f;

    /// <summary>
    /// The seconds a swing takes from release to contact.
    /// </summary>
    public const float SwingTime = 0.5f;

    /// <summary>
    /// The worst a rider's timing can be out, in seconds either way.
    /// </summary>
    public const float WorstTimingError = 0.1f;

    /// <summary>
    /// The Jousting skill at which the timing would be perfect.
    /// </summary>
    public const int PerfectSkill = 400;

    /// <summary>
    /// The slowest closing speed at which a swing is called.
    /// </summary>
    public const float SlowestCharge = 2f;

    /// <summary>
    /// The chance that a leading rider tries for a parry.
    /// </summary>
    public const float LeadingDefendChance = 0.125f;

    /// <summary>
    /// How far ahead of the rider, in metres, his station on the line is taken.
    /// </summary>
    public const float LineLookAhead = 12f;

    /// <summary>
    /// The blow's error from perfect, within ±<see cref="WorstTimingError"/>: the worse the rider's
    /// skill, the farther off he lands.
    /// </summary>
    /// <param name="skill">Jousting skill; out of range is clamped to 0-400.</param>
    /// <param name="unit">The timing unit in -1 through 1; non-finite input is treated as perfect,
    /// and out-of-range input is clamped.</param>
    public static float TimingError(int skill, float unit)
    {
        int clamped = Math.Max(0, Math.Min(skill, PerfectSkill));
        float u = IsFinite(unit) ? Math.Max(-1f, Math.Min(unit, 1f)) : 0f;
        // Error falls with the square of the missing skill: skill 200 gives 0.5 squared, so unit 1
        // yields 0.025 s; skill 400 yields none.
        float falloff = 1f - clamped / (float)PerfectSkill;
        return u * WorstTimingError * falloff * falloff;
    }

    /// <summary>
    /// Whether the rider may try for a parry now: he leads, has fewer than three points, and the
    /// roll falls under <see cref="LeadingDefendChance"/>.
    /// </summary>
    public static bool ShouldDefend(int ownPoints, int otherPoints, float unit01)
        => ownPoints > otherPoints
            && otherPoints >= 0
            && ownPoints < 3
            && IsFinite(unit01)
            && unit01 >= 0f
            && unit01 < LeadingDefendChance;

    /// <summary>
    /// The gap between the riders along the lane and their closing speed along the same axis, as
    /// <see cref="Decide(float, float, float, bool)"/> reads them; zeros when an input is not finite
    /// or the lane has no length.
    /// </summary>
    public static (float Gap, float Closing) Approach(
        (float X, float Y) laneStart,
        (float X, float Y) laneFinish,
        (float X, float Y) mine,
        (float X, float Y) myVelocity,
        (float X, float Y) theirs,
        (float X, float Y) theirVelocity)
    {
        double ax = (double)laneFinish.X - laneStart.X;
        double ay = (double)laneFinish.Y - laneStart.Y;
        double length = Math.Sqrt(ax * ax + ay * ay);
        if (!IsFinite(laneStart) || !IsFinite(laneFinish) || !IsFinite(mine) || !IsFinite(theirs) ||
            !IsFinite(myVelocity) || !IsFinite(theirVelocity) || length < 0.001)
        {
            return (0f, 0f);
        }

        // With a unit axis, gap is in metres and closing in the same units as the velocities, both
        // along the lane.
        ax /= length;
        ay /= length;
        float gap = (float)((theirs.X - mine.X) * ax + (theirs.Y - mine.Y) * ay);
        float closing = (float)((myVelocity.X - theirVelocity.X) * ax + (myVelocity.Y - theirVelocity.Y) * ay);
        return !IsFinite(gap) || !IsFinite(closing) ? (0f, 0f) : (gap, closing);
    }

    /// <summary>
    /// What the rider does next with the default contact gap and swing time.
    /// </summary>
    public static Action Decide(float gap, float closing, float timingError, bool struck)
        => Decide(gap, closing, ContactAhead, SwingTime, timingError, struck);

    /// <summary>
    /// What the rider does next: ride on, raise the hand to warn, swing, or defend.  Once
    /// <paramref name="struck"/> is set he only rides on.
    /// </summary>
    public static Action Decide(
        float gap,
        float closing,
        float contactAhead,
        float releaseSeconds,
        float timingError,
        bool struck,
        bool defend = false,
        float maxTimingError = WorstTimingError)
    {
        // Any non-finite or out-of-range input, a rival behind or level, or closing under
        // SlowestCharge means riding on.
        if (struck || !IsFinite(gap) || !IsFinite(closing) || !IsFinite(contactAhead) ||
            !IsFinite(releaseSeconds) || !IsFinite(timingError) || !IsFinite(maxTimingError) ||
            maxTimingError < 0f || maxTimingError > 0.3f || gap <= 0f || contactAhead <= 0f ||
            closing < SlowestCharge || releaseSeconds <= 0f) return Action.Ride;
        // Seconds until the gap shrinks to the contact gap: gap 5, contact 2.5, closing 5 gives
        // 0.5 s.
        double timeToContact = ((double)gap - contactAhead) / closing;

        float normalWindow = Math.Min(WorstTimingError, releaseSeconds * 0.5f);
        // A window up to WorstTimingError is also held to half the swing; a wider one, up to 0.3,
        // is used as given.
        float effectiveWindow = maxTimingError <= WorstTimingError
            ? Math.Min(maxTimingError, releaseSeconds * 0.5f)
            : maxTimingError;
        // At least PresentLead; with defaults max(1.6, 0.6) keeps 1.6 s.
        float presentWindow = Math.Max(PresentLead, releaseSeconds + effectiveWindow);

        // Defend is checked before the contact-gap test and uses the time to zero gap, so a parry
        // can still be called inside the contact gap.
        if (defend)
            return gap / closing <= presentWindow ? Action.Defend : Action.Ride;

        if (gap <= contactAhead)
            return Action.Ride;

        // Less time left than the swing minus its window means the blow would land late; with
        // defaults, under 0.4 s he only rides.
        if (timeToContact < releaseSeconds - normalWindow)
            return Action.Ride;

        float actualError = Math.Max(-effectiveWindow, Math.Min(timingError, effectiveWindow));
        // A positive error shortens the timer, so the swing starts later. Defaults with error
        // 0.025 give a timer of 0.475, so he strikes once time to contact falls between 0.4 and
        // 0.475 s.
        float timer = releaseSeconds - actualError;

        if (timeToContact <= timer)
            return Action.Strike;

        return timeToContact <= presentWindow ? Action.Present : Action.Ride;
    }

    /// <summary>
    /// The gap at which a rider holding a closing speed should swing for perfect timing: the contact
    /// gap plus the distance closed during the swing.
    /// </summary>
    public static float PerfectStrikeGap(float closing)
        => PerfectStrikeGap(closing, ContactAhead, SwingTime);

    /// <summary>
    /// The perfect instant for a given contact gap and swing time.
    /// </summary>
    public static float PerfectStrikeGap(float closing, float contactAhead, float releaseSeconds)
    {
        if (!IsFinite(closing) || !IsFinite(contactAhead) || !IsFinite(releaseSeconds) ||
            closing <= 0f || contactAhead <= 0f || releaseSeconds <= 0f) return 0f;
        // Closing 5 with the defaults gives 2.5 + 2.5 = 5, the gap at which Decide strikes with
        // zero error.
        float result = (float)(contactAhead + (double)closing * releaseSeconds);
        return IsFinite(result) ? result : 0f;
    }

    /// <summary>
    /// Where a rider must stand for the line to be kept: his station along the lane, looked ahead by
    /// <see cref="LineLookAhead"/> and given as a share of its length, and how far he is off the line.
    /// </summary>
    public static (float Point, float Distance) HoldLine(
        (float X, float Y) laneStart,
        (float X, float Y) laneFinish,
        (float X, float Y) position)
    {
        double ax = (double)laneFinish.X - laneStart.X;
        double ay = (double)laneFinish.Y - laneStart.Y;
        double length = Math.Sqrt(ax * ax + ay * ay);
        // A degenerate lane points at the lane's end with no offset.
        if (!IsFinite(laneStart) || !IsFinite(laneFinish) || !IsFinite(position) ||
            length < 0.001) return (1f, 0f);

        double dx = (double)position.X - laneStart.X;
        double dy = (double)position.Y - laneStart.Y;
        double down = (dx * ax + dy * ay) / length;
        // Cross product over length: the unsigned distance from the lane's line, whichever side.
        float distance = (float)(Math.Abs(dx * ay - dy * ax) / length);
        // Share of the lane, clamped to 0-1: lane 100, 40 down gives (40 + 12) / 100 = 0.52.
        float point = (float)Math.Max(0.0, Math.Min(1.0, (down + LineLookAhead) / length));
        return !IsFinite(distance) ? (1f, 0f) : (point, distance);
    }

    /// <summary>
    /// float.IsFinite is not available on .NET Standard 2.0.
    /// </summary>
    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static bool IsFinite((float X, float Y) value) => IsFinite(value.X) && IsFinite(value.Y);

    /// <summary>
    /// Inside this class this name hides System.Action.
    /// </summary>
    public enum Action
    {
        Ride,
        Present,
        Strike,
        Defend
    }
}
