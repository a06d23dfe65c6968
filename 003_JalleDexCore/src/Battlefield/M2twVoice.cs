namespace JalleDex.Core.Battlefield;

/// <summary>
///     The accent one company speaks with, and how much of its dialogue that accent covers —
///     or whether the company speaks MedievalII at all.
/// </summary>
/// <param name="Family">The language family the accent belongs to.</param>
/// <param name="Accent">The voice-pack key itself, or <c>null</c> when no accent is assigned.</param>
/// <param name="Coverage">The coverage grade, or <c>null</c> when no coverage is recorded for the
/// accent.</param>
/// <param name="EnemyFaction">The faction the accent is heard from on the other side, or
/// <c>null</c> when none can be derived.</param>
public sealed record M2twVoice(
    string Family,
    string? Accent,
    M2twAccentCoverage? Coverage,
    string? EnemyFaction)
{
    /// <summary>Whether this company was assigned a MedievalII accent at all.</summary>
    public bool SpeaksMedievalII => Accent is not null;
}
