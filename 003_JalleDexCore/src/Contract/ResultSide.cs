using System.Collections.Generic;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Contract;

/// <summary>
/// A null Heroes argument becomes an empty list, but null Troops or Speeches stay null.
/// </summary>
public sealed record ResultSide( SideRole Role, IReadOnlyList<ResultTroop> Troops, IReadOnlyList<ResultHero> Heroes, ResultCasualties Casualties = null, IReadOnlyList<ResultSpeech> Speeches = null )
{
    /// <summary>Named heroes of this side; empty when none are given</summary>
    public IReadOnlyList<ResultHero> Heroes { get; init; } = Heroes ?? [ ];
}
