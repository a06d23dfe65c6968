using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Localization;

namespace JalleDex.Core.Battlefield
{
    /// <summary>One fighter on the melee intro card.</summary>
    /// <param name="HeroId">The hero's id.</param>
    /// <param name="Person">The hero's own card, set out as a duel sets it out.</param>
    /// <param name="MeleeSkill">His melee skill.</param>
    /// <param name="IsCaptain">Whether he captains his side.</param>
    /// <param name="CombatCulture">His side's combat culture.</param>
    /// <param name="Side">The side he fights on.</param>
    public sealed record IntroMeleeEntrant(
        string HeroId,
        IntroChampion Person,
        int MeleeSkill,
        bool IsCaptain,
        string CombatCulture,
        Contract.RequestSide Side)
    {
        /// <summary>His prowess and melee skill, in words.</summary>
        public string FactsInWords() => string.Join(" → ", new[]
        {
            CharacterSheetWords.Facts(null, Person.Prowess, Person.Language),
            BattleText.For(Person.Language).Interpolated($"Melee {MeleeSkill}"),
        }.Where(s => s.Length > 0));

        /// <summary>
        /// A non-captain gets an empty string, never null, so callers can test its length the way
        /// FactsInWords drops its empty parts.
        /// </summary>
        public string CaptainInWords() => IsCaptain
            ? BattleText.For(Person.Language).Literal("Captain")
            : string.Empty;
    }

    /// <summary>
    /// One side of a melee intro card.
    /// </summary>
    /// <param name="TeamId">The side's id.</param>
    /// <param name="Name">Its name, as the card prints it over this side.</param>
    /// <param name="CaptainId">The captain's hero id.</param>
    /// <param name="Entrants">The side's fighters.</param>
    public sealed record IntroMeleeTeamCard(
        string TeamId,
        string Name,
        string CaptainId,
        IReadOnlyList<IntroMeleeEntrant> Entrants)
    {
        /// <summary>Laid out by the number of entrants.</summary>
        public IntroArcheryLayout Layout => IntroArcheryLayout.For(Entrants.Count);
    }

    /// <summary>
    /// The melee intro card: its sides.
    /// </summary>
    /// <param name="Teams">The sides of the melee.</param>
    public sealed record IntroMeleeCard(IReadOnlyList<IntroMeleeTeamCard> Teams);
}
