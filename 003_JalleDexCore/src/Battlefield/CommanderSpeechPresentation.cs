using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Normalize maps every mode other than "on" and "subtitles" to Default, so IsEnabled is false for
/// unknown or null modes.
/// </summary>
public static class CommanderSpeechPresentation
{
    public const string Default = "off";
    public const float CrowdLouder = 1.1f;

    public static readonly CrowdPulse OpeningCrowd = new CrowdPulse(3, 1.3636364f, 65f, 7f, 40);
    public static readonly CrowdPulse GatheringCrowd = new CrowdPulse(5, 0.9090909f, 65f, 7f, 40);
    public static readonly CrowdPulse FinalLineCrowd = new CrowdPulse(10, 0.5f, 45f, 5f, 64);

    /// <summary>
    /// The finale takes the last quarter; a 40 s speech starts it at 30 s.
    /// </summary>
    public static float RallyFinaleStart(float durationSeconds) =>
        durationSeconds * 0.75f;

    public static float RallyPacingSpeed(bool mounted) => mounted ? 2.5f : 1.5f;

    /// <summary>
    /// The last line always gets its own crowd. Otherwise progress above 0.45 gathers, and progress
    /// exactly at 0.45 is still the opening.
    /// </summary>
    public static CrowdPulse CrowdAt(bool lastLine, float progress) =>
        lastLine
            ? FinalLineCrowd
            : progress > GatheringFrom ? GatheringCrowd : OpeningCrowd;

    public const float GatheringFrom = 0.45f;

    // A route the commander cannot cover in the voice's own time is given time by his speed,
    // up to a hard ceiling. The time floor stretches with the route, so a map's longest path
    // can use its real ground.
    public const float MaximumRallyTraversalSeconds = 120f;
    public const float RallyStallSeconds = 5f;

    /// <summary>
    /// Width 60 mounted needs 60 / 2.5 × 1.5 + 5 = 41 s, so a 30 s voice gets 41 s. No result ever
    /// exceeds 120 s.
    /// </summary>
    public static float RallyRouteDeadline(float voiceSeconds, float routeWidth, bool mounted) =>
        Math.Min(MaximumRallyTraversalSeconds,
            Math.Max(voiceSeconds, routeWidth / RallyPacingSpeed(mounted) * 1.5f + RallyStallSeconds));

    public const float CameraWaitsSeconds = 6f;

    public static bool IsEnabled(string mode) => Normalize(mode) != Default;

    /// <summary>
    /// Matching ignores case and returns the canonical lowercase spelling.
    /// </summary>
    public static string Normalize(string mode)
    {
        if (string.Equals(mode, "on", StringComparison.OrdinalIgnoreCase)) return "on";
        if (string.Equals(mode, "subtitles", StringComparison.OrdinalIgnoreCase)) return "subtitles";
        return Default;
    }
}
