/*
 * Describes one timed speech clip with its text, audio and optional closing line.
 */
namespace JalleDex.Core.Battlefield;


public sealed record CommanderSpeechCue(
    string SourceId,
    string Text,
    string AudioPath,
    float StartSeconds,
    float DurationSeconds,
    string? ClosingLine = null)
{
    /// <summary>
    /// Computed on each read: start 2.5 plus duration 4 gives 6.5.
    /// </summary>
    public float EndSeconds => StartSeconds + DurationSeconds;
}
