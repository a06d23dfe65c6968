namespace JalleDex.Core.Ck3;

/// <summary>
/// The facts the displayed-arms decision reads. Every field is optional: an
/// unanswered question makes the decision
/// <see cref="DisplayedArmsRoute.Unknown"/> instead of a guess, unless
/// another answered condition already rules the route out.
/// </summary>
public sealed record TitleArmsFacts
{
    /// <summary>
    /// The game's "always use dynasty names for realms" setting. Gate 1 of
    /// the named-after-the-house decision.
    /// </summary>
    public bool? DynastyNamedRealmsSetting { get; init; }

    /// <summary>
    /// Gate 2 of the named-after-the-house decision.
    /// </summary>
    public bool? DynastyNamedGate { get; init; }

    /// <summary>
    /// A condition that keeps a non-independent landed ruler's title from
    /// being named after the dynasty.
    /// </summary>
    public bool? DynastyNamedBlock { get; init; }

    /// <summary>
    /// Gate 1 of the house-arms decision.
    /// </summary>
    public bool? HouseArmsGate { get; init; }

    /// <summary>
    /// A condition that keeps the title from showing its holder's house arms.
    /// </summary>
    public bool? HouseArmsBlock { get; init; }

    /// <summary>
    /// The kind of the title's house-arms source; kinds 1 and 3 allow the
    /// house arms.
    /// </summary>
    public int? HouseArmsKind { get; init; }

    /// <summary>
    /// Whether the title shows its de jure liege's arms rather than its own.
    /// </summary>
    public bool? UsesLiegeArms { get; init; }

    /// <summary>
    /// The title's tier; a higher value is a greater title.
    /// </summary>
    public int? Tier { get; init; }

    /// <summary>
    /// Whether the title has a holder. A title without one is not a
    /// dynasty-named realm.
    /// </summary>
    public bool? HolderFound { get; init; }

    /// <summary>
    /// Whether the holder is their house's head.
    /// </summary>
    public bool? HolderIsHouseHead { get; init; }

    /// <summary>
    /// Whether the title is its holder's primary title.
    /// </summary>
    public bool? IsHoldersPrimaryTitle { get; init; }

    /// <summary>
    /// Whether the holder is independent.
    /// </summary>
    public bool? HolderIsIndependent { get; init; }

    /// <summary>
    /// The holder's government flags, one bit per flag.
    /// </summary>
    public ulong? GovernmentFlags { get; init; }

    /// <summary>
    /// Whether the holder's dynasty is good for a realm name.
    /// </summary>
    public bool? DynastyGoodForRealmName { get; init; }
}
