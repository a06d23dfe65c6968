using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Core.Battlefield;

/// <summary>One of the bow competition's entrants, ready for the card before the contest starts.</summary>
public sealed record IntroArcher(
    string HeroId, IntroChampion Person, int BowSkill, string CombatCulture, RequestSide Side)
{
    /// <summary>The prowess facts and the bow skill, worded in the <see cref="Person"/>'s
    /// language by the <see cref="BattleText"/> translator.</summary>
    public string FactsInWords() =>
        string.Join(" → ", new[] { CharacterSheetWords.Facts(null, Person.Prowess, Person.Language), BattleText.For(Person.Language).Interpolated($"Bow {BowSkill}") }
            .Where(s => s.Length > 0));

    /// <summary>Age, faith and the first traits, with a count of the traits not shown.</summary>
    public string SummaryInWords()
    {
        var facts = string.Join(" · ", new[] { CharacterSheetWords.Facts(Person.Age, null, Person.Language),
            CharacterSheetWords.Origin(null, Person.Faith) }.Where(s => s.Length > 0));
        // Only three traits are named. Six traits show three and "+3".
        var traits = CharacterSheetWords.Traits(Person.Traits.Take(3));
        if (Person.Traits.Count > 3)
            traits += $" · +{Person.Traits.Count - 3}";
        return string.Join("\n", new[] { facts, traits }.Where(s => s.Length > 0));
    }
}

/// <summary>How the entrants' cards are set out.</summary>
/// <param name="Columns">How many cards stand side by side, never fewer than two.</param>
/// <param name="Rows">How many rows of cards there are.</param>
/// <param name="ColumnWidth">Width of one card.</param>
/// <param name="Width">Of the whole layout, margins included.</param>
public sealed record IntroArcheryLayout(int Columns, int Rows, float ColumnWidth, float Width)
{
    /// <summary>Space kept on each side of a column.</summary>
    public const float ColumnMargin = 12f;

    public static IntroArcheryLayout For(int entrants)
    {
        // Zero entrants has no layout and throws.
        if (entrants < 1) throw new ArgumentOutOfRangeException(nameof(entrants));
        // One column per four entrants, but never fewer than two, so there are at most four rows.
        // For example, 10 entrants give 3 columns of up to 4 rows.
        var columns = Math.Max(2, (entrants - 1) / 4 + 1);
        var rows = (entrants - 1) / columns + 1;
        // 1560 is split across the columns, less the margins, and capped at 720. Two columns give
        // 756, capped to 720, for a width of 1488. Three columns give 496 and a width of 1560.
        var columnWidth = Math.Min(720f, 1560f / columns - ColumnMargin * 2);
        return new IntroArcheryLayout(columns, rows, columnWidth, columns * (columnWidth + ColumnMargin * 2));
    }
}

/// <summary>The competition's entrants, in the order their cards are shown.</summary>
public sealed record IntroArcheryCard(IReadOnlyList<IntroArcher> Entrants)
{
    /// <summary>
    /// Recomputed on each access from the entrant count.
    /// </summary>
    public IntroArcheryLayout Layout => IntroArcheryLayout.For(Entrants.Count);
}

/// <summary>Who goes up before an archery competition and how their cards are set out.</summary>
/// <remarks>Takes every entrant of the contest, the player first, whichever side each belongs to.</remarks>
public static class IntroArchery
{
    public static IntroArcheryCard? Of(BattleRequest? request)
    {
        // No card is made for a missing request, for any engagement other than archery, or for a
        // contest that reports any problem.
        if (request?.Engagement != EngagementKind.Archery || ArcheryContest.Problems(request).Count > 0) return null;
        // The player goes first. OrderByDescending is stable, so the others keep the request's
        // order, and a null IsPlayer counts as not the player.
        return new IntroArcheryCard(request.Archery.Entrants.OrderByDescending(h => h.IsPlayer == true).Select(hero =>
        {
            // Single throws unless the hero belongs to exactly one side.
            var side = request.Sides.Single(s => s.Heroes.Any(h => h.Id == hero.Id));
            // The champion's language is replaced so every card is worded in the presentation
            // language.
            var person = IntroDuel.ChampionOf(new Duellist(hero, side), hero.IsPlayer == true) with
            { Language = request.PresentationLanguage() };
            var skills = ArcheryContestSkillProfile.For(
                ProwessCombatProfile.FromProwess(hero.Prowess!.Value, request.Source?.ProwessScaling),
                hero.CombatCulture);
            return new IntroArcher(hero.Id, person, skills.BowSkill, hero.CombatCulture, side);
        }).ToArray());
    }
}
