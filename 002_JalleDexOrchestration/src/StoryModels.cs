namespace JalleDex.Orchestration;

using System.Text.Json.Serialization;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;

/// <summary>
/// IsYours and HeadsTheSide are left out of the JSON when false, so only flagged realms carry them.
/// </summary>
public sealed record StoryRealm(string Name, bool IsTitle, int? Men = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsYours = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool HeadsTheSide = false,
    RequestRealmBanner? Banner = null, string? TitleKey = null) {
    /// <summary>
    /// Titles get a leading "the " unless the name already starts with one in any case, so "Duchy
    /// of Kent" reads "the Duchy of Kent" and "The Horde" stays unchanged.
    /// </summary>
    /// <summary>Whether the realm is named.</summary>
    [JsonIgnore] public bool AreKnown => !string.IsNullOrWhiteSpace(Name);
    public string InProse => IsTitle && !Name.StartsWith("the ", System.StringComparison.OrdinalIgnoreCase) ? "the " + Name : Name;
    public IReadOnlyList<string>? Contestants { get; init; }
    public IReadOnlyList<int?>? ContestSkills { get; init; }
}

public sealed record StorySiege(string Holder, int FortLevel);

/// <summary>One personalised unit's share of its player side's losses.</summary>
public sealed record StoryUnitLoss(string Id, int Died);

public sealed record StoryLoss(SideRole Role, bool IsYours, int Lost, int MenAtArms, int Levies, int Of,
    IReadOnlyList<StoryUnitLoss>? Units = null);

public sealed record StoryKiller(string Name, int Kills, bool IsYou, bool IsChampion);

/// <summary>One personalised unit at a battle.</summary>
public sealed record StoryUnit(string Id, string Name, StoryUnitKind Kind, int Men, int OnField);
