using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

// What one side shows in the war-intro body.
/// <summary>
/// One side's block in the war-intro body: the lands or bands engaged, the
/// collapse notes, vassal forces, the score line and the strength lines.
/// </summary>
public sealed record IntroWarSide(
    IReadOnlyList<RequestWarRealm> Realms,
    string RealmsMore,
    IReadOnlyList<RequestWarRealm> Bands,
    string BandsMore,
    IReadOnlyList<RequestWarRealm>? Vassals = null,
    string VassalsMore = "",
    string Score = "",
    IReadOnlyList<string>? Totals = null,
    string Listed = "")
{
    /// <summary>The land powers engaged.</summary>
    public IReadOnlyList<RequestWarRealm> Realms { get; init; } = Realms;

    /// <summary>The note for the realms past the collapse point; empty = no note.</summary>
    public string RealmsMore { get; init; } = RealmsMore;

    /// <summary>The bands engaged, same shape.</summary>
    public IReadOnlyList<RequestWarRealm> Bands { get; init; } = Bands;

    /// <summary>The note for the bands past the collapse point; empty = no note.</summary>
    public string BandsMore { get; init; } = BandsMore;

    /// <summary>The subordinates supporting this side, or empty.</summary>
    public IReadOnlyList<RequestWarRealm> VassalsShown => Vassals ?? [];

    /// <summary>The note for the vassals past the collapse point; empty = no note.</summary>
    public string VassalsMore { get; init; } = VassalsMore;

    /// <summary>This side's score.</summary>
    public string Score { get; init; } = Score;

    /// <summary>Strength lines, or empty.</summary>
    public IReadOnlyList<string> TotalsShown => Totals ?? [];

    /// <summary>The total a summary renders as-is, or empty.</summary>
    public string Listed { get; init; } = Listed;

    /// <summary>
    /// Whether this side's block carries any realms, bands or vassals to render.
    /// </summary>
    public bool Any => Realms.Count > 0 || Bands.Count > 0 || VassalsShown.Count > 0;

    /// <summary>Whether any list carries a printed strength figure.</summary>
    public bool HasStats => Realms.Concat(VassalsShown).Concat(Bands).Any(IntroWar.HasStats);
}

/// <summary>
/// One `war` body entry: the war, both sides, the layout and an optional score bar.
/// </summary>
public sealed record IntroWarCard(
    string Name,
    IntroWarSide Attackers,
    IntroWarSide Defenders,
    WarCardLayout Layout,
    IntroWarScoreBar? Bar = null);

/// <summary>
/// What the common `war` entry draws instead of a single "left … right" margin:
/// the war's total score and one spelled-out line.
/// </summary>
public sealed record IntroWarScoreBar(int Total, string Words)
{
    /// <summary>The fill's left edge within the 392pt track: empty tracks hang at the right end.</summary>
    public double FillLeft => Total <= 0 ? 392 : 392 - FillWidth;

    /// <summary>The fill's width, proportional to the total (392pt track), clamped at 100.</summary>
    public double FillWidth => Math.Min(Math.Abs(Total), 100) / 100.0 * 392;
}
