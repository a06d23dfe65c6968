/*
 * Immutable records: men tied to a regiment and group, and weighted groups.
 */
namespace JalleDex.Core.Battlefield;

public sealed record DeploymentMan(int Key, string Regiment, int Group, bool Fixed = false);

public sealed record DeploymentGroup(int Group, int Weight, string? ReservedFor = null, bool Vacant = false);
