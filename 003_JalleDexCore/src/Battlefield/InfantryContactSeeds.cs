/*
 * ContactFileSeed is a captured lane by file and rank. ContactFileLane is a survivor's compacted
 * placement with its predecessor.
 */
namespace JalleDex.Core.Battlefield;


public readonly record struct ContactFileSeed(
    int AgentId,
    int File,
    int Rank,
    float Across,
    float Ahead);

public readonly record struct ContactFileLane(
    int File,
    int Rank,
    float Across,
    float Ahead,
    int? PredecessorId);
