/*
 * Defines eighteen string ids for the black card's text parts and two membership checks over them,
 * both ordinal and case-sensitive. Wears is true for every one of the eighteen, while FitsItsBox
 * is true for a subset of thirteen. A part is recognised only if Wears accepts it, and FitsItsBox
 * then decides whether it is fitted to its box. A new id is recognised only once it is added to
 * Wears, and fitted only once it is also added to FitsItsBox; a null or differently cased id
 * matches neither.
 */
namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The id each written part of the black card stamps on itself, for the host to fit by
    /// hand.
    /// </summary>
    /// <remarks>
    /// The host matches on these ids and fits a part whose text has run past its space to
    /// the box it was given.
    /// </remarks>
    public static class IntroLettering
    {
        /// <summary>
        /// Every id shares one prefix and differs only in its tail, so both checks compare whole
        /// strings; changing a value here changes what the host matches on.
        /// </summary>
        public const string TitleId = "JalleDexIntroTitle";

        public const string ContestId = "JalleDexIntroContest";

        public const string DateId = "JalleDexIntroDate";

        public const string WhereId = "JalleDexIntroWhere";

        public const string CountryId = "JalleDexIntroCountry";

        public const string ConditionsId = "JalleDexIntroConditions";

        /// <summary>
        /// JoinedById is one of the five ids that Wears accepts but FitsItsBox does not, so this
        /// part is recognised but not fitted to its box. AlsoAtWarId, AgainstId, WarScoreId and
        /// DuelHeadingId are the other four.
        /// </summary>
        public const string JoinedById = "JalleDexIntroJoinedBy";

        public const string AlsoAtWarId = "JalleDexIntroAlsoAtWar";

        public const string ChampionsWordId = "JalleDexIntroChampionsWord";

        public const string UnitsId = "JalleDexIntroUnits";

        public const string WarId = "JalleDexIntroWar";

        public const string AgainstId = "JalleDexIntroAgainst";

        public const string WarScoreId = "JalleDexIntroWarScore";

        public const string SideScoreId = "JalleDexIntroSideScore";

        public const string VassalsId = "JalleDexIntroVassals";

        /// <summary>
        /// BandsId closes the block of sixteen ids; Wears also checks the two ids declared after
        /// the methods, so any id added anywhere in the class must be added to its chain as well.
        /// </summary>
        public const string BandsId = "JalleDexIntroBands";

        /// <summary>Every part the host stamps — one part's id is never another's.</summary>
        public static bool Wears(string id) =>
            string.Equals(id, TitleId, System.StringComparison.Ordinal)
            || string.Equals(id, ContestId, System.StringComparison.Ordinal)
            || string.Equals(id, DateId, System.StringComparison.Ordinal)
            || string.Equals(id, WhereId, System.StringComparison.Ordinal)
            || string.Equals(id, CountryId, System.StringComparison.Ordinal)
            || string.Equals(id, ConditionsId, System.StringComparison.Ordinal)
            || string.Equals(id, JoinedById, System.StringComparison.Ordinal)
            || string.Equals(id, AlsoAtWarId, System.StringComparison.Ordinal)
            || string.Equals(id, ChampionsWordId, System.StringComparison.Ordinal)
            || string.Equals(id, UnitsId, System.StringComparison.Ordinal)
            || string.Equals(id, WarId, System.StringComparison.Ordinal)
            || string.Equals(id, AgainstId, System.StringComparison.Ordinal)
            || string.Equals(id, WarScoreId, System.StringComparison.Ordinal)
            || string.Equals(id, SideScoreId, System.StringComparison.Ordinal)
            || string.Equals(id, VassalsId, System.StringComparison.Ordinal)
            || string.Equals(id, BandsId, System.StringComparison.Ordinal)
            || string.Equals(id, DuelHeadingId, System.StringComparison.Ordinal)
            || string.Equals(id, ArcheryFieldId, System.StringComparison.Ordinal);

        /// <summary>
        /// The parts the host fits to the box they were given.
        /// </summary>
        public static bool FitsItsBox(string id) =>
            string.Equals(id, TitleId, System.StringComparison.Ordinal)
            || string.Equals(id, ContestId, System.StringComparison.Ordinal)
            || string.Equals(id, DateId, System.StringComparison.Ordinal)
            || string.Equals(id, WhereId, System.StringComparison.Ordinal)
            || string.Equals(id, CountryId, System.StringComparison.Ordinal)
            || string.Equals(id, ConditionsId, System.StringComparison.Ordinal)
            || string.Equals(id, WarId, System.StringComparison.Ordinal)
            || string.Equals(id, ArcheryFieldId, System.StringComparison.Ordinal)
            || string.Equals(id, ChampionsWordId, System.StringComparison.Ordinal)
            || string.Equals(id, UnitsId, System.StringComparison.Ordinal)
            || string.Equals(id, SideScoreId, System.StringComparison.Ordinal)
            || string.Equals(id, VassalsId, System.StringComparison.Ordinal)
            || string.Equals(id, BandsId, System.StringComparison.Ordinal);

        /// <summary>
        /// This id is declared after the two checks but is still read by Wears, since constants
        /// need no particular declaration order; Wears accepts it and FitsItsBox does not.
        /// </summary>
        public const string DuelHeadingId = "JalleDexIntroDuelHeading";

        /// <summary>The one line of the archery picture.</summary>
        public const string ArcheryFieldId = "JalleDexIntroArcheryField";
    }
}
