using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Mapping;

/// <summary>
/// A side's people as the data speaks of them: its culture, its heritage
/// name when it has one, and the Bannerlord culture its troops fight as.
/// </summary>
public sealed record FlavourPeople(string? Culture, string? Heritage, string? Bannerlord);

/// <summary>
/// One look the data gives: the cultures, heritages and base cultures it
/// fits, the year it starts from, and for each troop the rounds of pieces
/// it wears.
/// </summary>
public sealed class FlavourLook
{
    public FlavourLook(
        string id,
        IEnumerable<string> cultures,
        IEnumerable<string> heritages,
        IEnumerable<string> bases,
        int? from,
        IReadOnlyDictionary<string,
            IReadOnlyList<IReadOnlyList<RequestKitPiece>>> troops)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        // Culture, heritage and base names match in any case. A null collection makes the HashSet
        // constructor throw.
        Cultures = new HashSet<string>(cultures, StringComparer.OrdinalIgnoreCase);
        Heritages = new HashSet<string>(heritages, StringComparer.OrdinalIgnoreCase);
        Bases = new HashSet<string>(bases, StringComparer.OrdinalIgnoreCase);
        From = from;
        Troops = troops ?? throw new ArgumentNullException(nameof(troops));
    }

    /// <summary>The look's id as the data calls it.</summary>
    public string Id { get; }

    /// <summary>The cultures the look fits.</summary>
    public ISet<string> Cultures { get; }

    /// <summary>The heritage names the look fits.</summary>
    public ISet<string> Heritages { get; }

    /// <summary>The Bannerlord cultures the look fits.</summary>
    public ISet<string> Bases { get; }

    /// <summary>The year the look starts from, none when always.</summary>
    public int? From { get; }

    /// <summary>The troops the look fits out and each troop's rounds of pieces.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyList<RequestKitPiece>>> Troops { get; }
}

/// <summary>
/// A data pack: its module, its looks, and for some troops the look they
/// take whoever the people are.
/// </summary>
public sealed class FlavourPack
{
    public FlavourPack(
        string module,
        IReadOnlyList<FlavourLook> looks,
        IReadOnlyDictionary<string, string> anyones)
    {
        Module = module ?? throw new ArgumentNullException(nameof(module));
        Looks = looks ?? throw new ArgumentNullException(nameof(looks));
        Anyones = anyones ?? throw new ArgumentNullException(nameof(anyones));
    }

    /// <summary>The data pack's module directory's name.</summary>
    public string Module { get; }

    /// <summary>The looks the pack holds, in the order it writes them.</summary>
    public IReadOnlyList<FlavourLook> Looks { get; }

    /// <summary>The id of the look each named troop takes whoever the people are.</summary>
    public IReadOnlyDictionary<string, string> Anyones { get; }

    /// <summary>
    /// The rounds the pack gives a troop on a people in a year: the look
    /// named for the troop, else the first look for the troop that fits
    /// the people's culture, then heritage, then Bannerlord culture;
    /// <c>null</c> when none is found, when the look starts after the year,
    /// or when it has no rounds for the troop.
    /// </summary>
    internal IReadOnlyList<IReadOnlyList<RequestKitPiece>>? RoundsFor(FlavourPeople people, string troop, int year)
    {
        // From is inclusive: a look from 1100 fits 1100 and later, and a look with no From fits
        // every year.
        bool belongs(FlavourLook look) => look.From is not { } from || year >= from;
        FlavourLook? look;
        // A troop named in Anyones takes only that look. If the id is not among Looks, the look
        // lacks the troop, or the year is before its From, the pack gives nothing and the people
        // are not consulted.
        if (Anyones.TryGetValue(troop, out string? theirs))
        {
            // Look ids match case-sensitively, unlike culture names.
            look = Looks.FirstOrDefault(l => string.Equals(l.Id, theirs, StringComparison.Ordinal));
        }
        else
        {
            // Only looks that fit this troop out are candidates, and each step takes the first in
            // pack order.
            List<FlavourLook> fits = Looks.Where(l => l.Troops.ContainsKey(troop)).ToList();
            look = people.Culture is { } culture
                ? fits.FirstOrDefault(l => l.Cultures.Contains(culture))
                : null;
            if (look is null && people.Heritage is { } heritage)
            {
                look = fits.FirstOrDefault(l => l.Heritages.Contains(heritage));
            }

            look ??= fits.FirstOrDefault(l => l.Bases.Contains(people.Bannerlord));
        }

        // The year is checked after a look is chosen. A culture look that has not started yet does
        // not give way to a heritage or base look.
        return look is not null && belongs(look) && look.Troops.TryGetValue(troop, out var rounds)
            ? rounds
            : null;
    }
}

/// <summary>
/// The looks the data gives: its packs in the order their rounds are
/// offered.
/// </summary>
public sealed class CultureFlavours
{
    public CultureFlavours(IReadOnlyList<FlavourPack> packs)
    {
        Packs = packs ?? throw new ArgumentNullException(nameof(packs));
    }

    /// <summary>The data packs, in the order their rounds are offered.</summary>
    public IReadOnlyList<FlavourPack> Packs { get; }

    /// <summary>
    /// Every non-empty round each pack gives the troop on the people in the
    /// year, with the pack's module, in pack order; <c>null</c> when no
    /// pack gives any.
    /// </summary>
    public IReadOnlyList<RequestExtraKits>? For(FlavourPeople people, string troop, int year)
    {
        // People is checked before any pack runs, so a null is reported even when there are no
        // packs.
        if (people is null)
        {
            throw new ArgumentNullException(nameof(people));
        }

        // A pack that gives nothing, or gives only empty rounds, adds no entry.
        var gave = Packs.SelectMany(pack => (pack.RoundsFor(people, troop, year) ?? Array.Empty<IReadOnlyList<RequestKitPiece>>())
                .Where(pieces => pieces.Count > 0)
                .Select(pieces => new RequestExtraKits(pack.Module, pieces)))
            .ToList();
        // Callers get null rather than an empty list when no pack gives a round.
        return gave.Count == 0 ? null : gave;
    }

    /// <summary>The flavours with no packs at all.</summary>
    public static readonly CultureFlavours None = new(Array.Empty<FlavourPack>());
}
