/*
 * Builds a joust's intro camera from the duel intro plan and changes only the shot keyed "the
 * two". Plan lifts that shot's stored camera keys by a fixed height, and At adds, on top of the
 * shared pose, a smoothed rise that grows from the time that shot's first key starts.
 */
namespace JalleDex.Core.Battlefield;

using System;
using System.Linq;

/// <summary>Intro camera for a prepared joust: the duel intro's shots, with the shot of the two
/// riders lifted and slowly rising.</summary>
public static class JoustIntroShots
{
    public const double AgainstLift = 1.0;
    public const double AgainstRise = 1.0;
    public const double AgainstRiseSeconds = 4.0;

    public static IntroFlight Plan(IntroDuelField field, Func<double, double, double> ground)
    {
        var shared = DuelIntroShots.Plan(field, ground);
        // A null shared plan stays null; keys of every other shot are kept unchanged.
        return shared is null ? null : shared with { Keys = shared.Keys
            .Select(key => key.Shot != "the two" ? key
                : key with { Position = key.Position.At(key.Position.Z + AgainstLift) })
            .ToArray() };
    }

    public static (IntroPoint Camera, IntroPoint Subject) At(IntroFlight flight,
        double time, Func<double, double, double> ground)
    {
        (IntroPoint Camera, IntroPoint Subject) pose = IntroShots.At(flight, time, ground);
        var active = flight.Keys.LastOrDefault(key => key.Time <= time);
        if (active?.Shot != "the two") return pose;
        var start = flight.Keys.First(key => key.Shot == "the two").Time;
        // With a four-second rise, two seconds into the shot Smooth is given 0.5.
        var rise = AgainstRise * IntroShots.Smooth((time - start) / AgainstRiseSeconds);
        return (pose.Camera.At(pose.Camera.Z + rise), pose.Subject);
    }
}
