/*
 * Defines immutable records that describe one side of a live battle: its troop totals, its armies,
 * its leader identity and how its realm is named. LiveSide derives a men count, a dominant culture
 * and a display name from its armies and optional realm data.
 */
using JalleDex.Core.Ck3;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text.Json;

namespace JalleDex.Ck3;

/// <summary>
/// Links a displayed realm name to the participant and title handles it was resolved from;
/// Participant defaults to the side-identity source.
/// </summary>
public sealed record LiveRealmName(
    int MainParticipantHandle,
    int TitleHandle,
    SideRealmName Display,
    RealmParticipantSource Participant = RealmParticipantSource.SideIdentity,
    string? CultureKey = null);

public sealed record LiveSide(
    int Index,
    int Id,
    long Address,
    double CurrentTotal,
    double CurrentLevy,
    double StartingTotal,
    double StartingLevy,
    IReadOnlyList<LiveArmy> Armies,
    int ArmiesClaimed = -1,
    LiveSideIdentity? Identity = null,
    LiveRealmName? RealmName = null,
    IReadOnlyDictionary<int, LiveRealmName>? LeaderRealms = null,
    IReadOnlyDictionary<int, string>? RealmTitleByCharacter = null,
    IReadOnlyDictionary<int, LiveRealmName>? LevyLords = null,
    string? ArmsKey = null,
    string? Allegiance = null,
    bool? Lowborn = null)
{
    public string? ArmsKey { get; init; } = ArmsKey;

    public string? Allegiance { get; init; } = Allegiance;

    public bool? Lowborn { get; init; } = Lowborn;

    /// <summary>
    /// Redeclaring the positional parameter turns a null argument into an empty dictionary, so
    /// callers can index without null checks; LeaderRealms and RealmTitleByCharacter below do the
    /// same.
    /// </summary>
    public IReadOnlyDictionary<int, LiveRealmName> LevyLords { get; init; } =
        LevyLords ?? new Dictionary<int, LiveRealmName>();

    public IReadOnlyDictionary<int, LiveRealmName> LeaderRealms { get; init; } =
        LeaderRealms ?? new Dictionary<int, LiveRealmName>();

    public IReadOnlyDictionary<int, string> RealmTitleByCharacter { get; init; } =
        RealmTitleByCharacter ?? new Dictionary<int, string>();

    /// <summary>
    /// Sums levies, men-at-arms and champions over every army: armies of 100+20+1 and 50+0+0 give
    /// 171, and an empty list gives 0.
    /// </summary>
    public int RegimentMen => Armies.Sum(a => a.Levies + a.MenAtArms + a.Champions);

    // The culture of the largest army that reports one; when no army has a culture and every
    // army is unowned, the leader identity's culture stands in.
    public string? CultureName => Armies
        .Where(a => a.CultureName is { })
        .OrderByDescending(a => a.Levies + a.MenAtArms + a.Champions)
        .Select(a => a.CultureName)
        .FirstOrDefault()
        ?? (Armies.Count > 0 && Armies.All(a => a.OwnerHandle == -1) ? Identity?.CultureName : null);

    // Realm title first, then the dominant army culture, then a numbered fallback.
    public string DisplayName =>
        RealmName?.Display.Name
        ?? CultureName
        ?? $"Side {Index + 1}";
}
