/*
 * Immutable result pairing a duel status and reason with an optional snapshot and two counters
 * defaulting to zero.
 */
namespace JalleDex.Ck3;

public sealed record Ck3DuelReading(
    Ck3DuelStatus Status,
    string Why,
    JalleDex.Core.Ck3.DuelSnapshot? Duel = null,
    long Record = 0,
    long Window = 0);
