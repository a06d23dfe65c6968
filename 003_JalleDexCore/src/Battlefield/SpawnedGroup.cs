namespace JalleDex.Core.Battlefield;

/// <summary>
/// What the request owed a group and what actually stands for it — one troop type, both ends of the
/// conversion.
/// </summary>
/// <remarks>
/// <see cref="Planned"/> is how many men this side put forward; <see cref="Standing"/> is how many of
/// them stand on the field.
/// </remarks>
public sealed record SpawnedGroup(int Group, int Planned, int Standing);
