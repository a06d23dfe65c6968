using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>What an order leaves behind it — where each unit stands — and, for
/// Archers, what it meant to do.</summary>
public sealed record OpeningPlan(
    OpeningOrder Order,
    IReadOnlyList<OpeningPlace> Places,
    float RearAcross,
    float RearBack)
{
    /// <summary>Which slot became the one in support, if any.</summary>
    public int? SupportSlot { get; init; }

    /// <summary>How many units were held back in reserve.</summary>
    public int Reserves { get; init; }

    /// <summary>How the archers were planned in two rows, if they were.</summary>
    public ArchersInTwoRows? ArchersRows { get; init; }

    /// <summary>What the archers' rows were planned at. <c>null</c> when there is no such plan.</summary>
    public float? ArchersRowAsPlanned => ArchersRows?.AsPlanned;

    /// <summary>How much depth the formation takes — the rear edge of the rearmost stand.</summary>
    public float Depth => Places.Count == 0 ? 0f : Places.Max(p => p.Back + p.Depth);

    /// <summary>How much frontage the formation takes.</summary>
    public float Frontage => Places.Count == 0
        ? 0f
        : Places.Max(p => p.Across + p.Width / 2f) - Places.Min(p => p.Across - p.Width / 2f);
}

/// <summary>How archers were planned in two rows — the front and rear rows, the line they had
/// to fit into, and which slots went into the second row.</summary>
public sealed record ArchersInTwoRows(
    float AsPlanned,
    float Front,
    float Behind,
    float Line,
    IReadOnlyList<int> Second)
{
    /// <summary>How much distance the wider of the two rows takes.</summary>
    public float Stands => Math.Max(Front, Behind);

    /// <summary>Whether the rows are still wider than the line they had to fit into.</summary>
    public bool StillWider => Stands > Line + 0.01f;
}
