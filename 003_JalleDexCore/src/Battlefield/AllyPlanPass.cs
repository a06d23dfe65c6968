/*
 * Immutable record bundling ally orders with their plan memory.
 */
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Callers may omit FightStarts, leaving it null.
/// </summary>
public sealed record AllyPlanPass(
    IReadOnlyList<AllyOrder> Orders,
    AllyPlanMemory Memory,
    string? FightStarts = null);
