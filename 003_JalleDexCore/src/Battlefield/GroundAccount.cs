namespace JalleDex.Core.Battlefield;

/// <summary>
/// What became of one reading of the ground, so its outcome can be stated rather than guessed.
/// </summary>
public readonly record struct GroundAccount(
    int Planned,
    int Done,
    bool OutOfTime,
    double Milliseconds,
    string? Failure)
{
    /// <summary>
    /// The share still unread when the reading stopped, or zero when nothing was planned.
    /// </summary>
    public float UnreadShare => Planned == 0 ? 0f : (float)(Planned - Done) / Planned;
}
