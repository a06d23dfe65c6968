namespace JalleDex.Core.Ck3;

/// <summary>
/// Why an attempted read produced nothing usable, and the coat when one did.
/// <para>
/// The coat on its own cannot carry this: it is <c>null</c> both when nothing
/// was attempted and when an attempted read failed, and a failed read must
/// surface rather than quietly leave the save description to answer, so the
/// two cases have to be told apart.
/// </para>
/// </summary>
public sealed record LiveCoatOfArmsRead(
    LiveCoatOfArmsReadOutcome Outcome,
    LiveCoatOfArms? CoatOfArms,
    string? Problem)
{
    /// <summary>
    /// No coat of arms named, so there was nothing to try.
    /// </summary>
    public static LiveCoatOfArmsRead NotAttempted { get; } =
        new(LiveCoatOfArmsReadOutcome.NotAttempted, null, null);

    /// <summary>
    /// A read that was attempted but gave no coat, and
    /// <paramref name="problem"/> is the message for the player.
    /// </summary>
    public static LiveCoatOfArmsRead Failed(LiveCoatOfArmsReadOutcome outcome, string problem)
    {
        // Usable is false for every read built here because the coat is always null, whatever
        // outcome is given. Problem holds the player's message, so the failure can be shown
        // instead of leaving the save description to answer.
        return new LiveCoatOfArmsRead(outcome, null, problem);
    }

    /// <summary>A read that gave a coat, usable or not.</summary>
    public static LiveCoatOfArmsRead Success(LiveCoatOfArms coatOfArms) =>
        new(LiveCoatOfArmsReadOutcome.Read, coatOfArms, null);

    /// <summary>
    /// True only when the coat can be drawn.
    /// </summary>
    public bool Usable => Outcome == LiveCoatOfArmsReadOutcome.Read && CoatOfArms is { IsUsable: true };

    /// <summary>
    /// The answer to "whose arms are these", findable without reading the
    /// structure. Absent when it is not known.
    /// </summary>
    public string? Whose { get; init; }

    /// <summary>
    /// Which faults this drawing has had repaired rather than inherited.
    /// Absent when every fault the layer had was inherited.
    /// </summary>
    public string? Approximation { get; init; }
}
