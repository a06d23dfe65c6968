using System;
using System.Collections.Generic;

namespace JalleDex.Core.Contract;

/// <summary>Structured outcome of one <b>completed</b> battle, per the <c>battle-result/v1</c> contract.
/// Per-class result blocks sit under <c>Melee</c>/<c>Archery</c>/<c>Joust</c>; a null block means that class has no result.</summary>
public sealed record BattleResult(
    string Schema,
    string BattleId,
    DateTimeOffset CompletedUtc,
    BattleOutcome Outcome,
    IReadOnlyList<ResultSide> Sides,
    bool ChampionFatesDecided = false,
    MeleeResult Melee = null,
    ArcheryResult Archery = null,
    JoustResult Joust = null )
{
    /// <summary>Schema value of this contract version</summary>
    public const string CurrentSchema = "battle-result/v1";
}
