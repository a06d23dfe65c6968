namespace JalleDex.Core;

/// <summary>
/// A turn in the rotation: whether anyone has one, who goes next, and who follows.
/// </summary>
/// <typeparam name="T">The members taking turns.</typeparam>
/// <param name="Any">Whether anyone has a turn.</param>
/// <param name="Next">Who goes next.</param>
/// <param name="ToCome">Who follows, in order.</param>
public sealed record FairRotationTurn<T>(bool Any, T Next, IReadOnlyList<T> ToCome);
