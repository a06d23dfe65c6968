using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Fits an intro war card into the battle's UI, as pixels.
    ///
    /// A card is a title and an optional score bar over two columns, one per
    /// side. A column holds its realms in rows of four, the groups of smaller
    /// items under them, the listed text and the totals. The layouts in
    /// <see cref="Tiers" /> run from roomiest to tightest.
    /// </summary>
    public sealed record WarCardLayout(int Tier, double RealmShieldWidth, double RealmShieldHeight, int RealmNameLines, int RealmRows, double SmallShieldWidth, double SmallShieldHeight)
    {
        /// <summary>The width the cards are measured against.</summary>
        public const double WidthBudget = 1700;

        /// <summary>The height the cards are measured against.</summary>
        public const double HeightBudget = 980;

        /// <summary>
        /// Two ColumnWidth plus AgainstWidth come to 1700, the WidthBudget.
        /// </summary>
        public const double AgainstWidth = 100;
        public const double ColumnWidth = 800;
        public const int RealmsPerRow = 4;
        /// <summary>
        /// Four realm items take 4 × 196 = 784, the ScoreBarWidth, inside the 800 of a column.
        /// </summary>
        public const double RealmItemWidth = 196;
        public const int SmallShown = 5;
        /// <summary>
        /// Five small items take 5 × 152 = 760, inside a column.
        /// </summary>
        public const double SmallItemWidth = 152;
        public const double TitleHeight = 66;
        public const double ScoreBarWidth = 784;
        public const double ScoreBarThickness = 24;
        public const double ScoreBarHeight = 80;
        public const double ScoreBarSpace = 20;

        /// <summary>A side's score line.</summary>
        public const double ScoreLineHeight = 34;

        /// <summary>Between a shield and the name under it.</summary>
        public const double ShieldMargin = 8;

        /// <summary>One line of a realm's name.</summary>
        public const double RealmNameLineHeight = 24;

        /// <summary>One line of a realm's statistics.</summary>
        public const double RealmStatsLineHeight = 20;

        /// <summary>The name under a small shield.</summary>
        public const double SmallNameHeight = 44;

        /// <summary>One line of a small item's statistics.</summary>
        public const double SmallStatsLineHeight = 19;
        /// <summary>
        /// Goes only between realm rows: two rows get one gap, one row none.
        /// </summary>
        public const double RowGap = 14;

        /// <summary>One «N more» line.</summary>
        public const double MoreLineHeight = 34;

        /// <summary>The heading over a group of small items.</summary>
        public const double HeadingHeight = 26;

        /// <summary>The totals under a side.</summary>
        public const double TotalsHeight = 58;

        /// <summary>Between two names on one line of the listed text.</summary>
        public const string ListedBetween = " · ";

        /// <summary>Letters one line of the listed text holds.</summary>
        public const int ListedLineLetters = 88;

        /// <summary>Lines of the listed text shown at most.</summary>
        public const int ListedLinesShown = 15;

        /// <summary>One line of the listed text.</summary>
        public const double ListedLineHeight = 28;
        /// <summary>
        /// Added above the listed text only when there is some.
        /// </summary>
        public const double ListedMargin = 12;

        /// <summary>
        /// Eight realms in Roomy and Compact, four in Tight.
        /// </summary>
        public int RealmsShown => RealmsPerRow * RealmRows;

        /// <summary>A realm cell: its shield, the lines of its name and, with
        ///  statistics, two lines of them.</summary>
        public double RealmCellHeight(bool stats) =>
            RealmShieldHeight + ShieldMargin + RealmNameLines * RealmNameLineHeight + (stats ? 2 * RealmStatsLineHeight : 0);

        /// <summary>A small cell: its shield, its name and, with statistics, two
        ///  lines of them.</summary>
        public double SmallCellHeight(bool stats) =>
            SmallShieldHeight + ShieldMargin + SmallNameHeight + (stats ? 2 * SmallStatsLineHeight : 0);

        /// <summary>A column is as wide as the widest of the groups under the side.</summary>
        public static double WidthFor(IntroWarSide side) =>
            Math.Max(
                Math.Min(side.Realms.Count, RealmsPerRow) * RealmItemWidth,
                Math.Max(
                    Math.Min(side.Bands.Count, SmallShown) * SmallItemWidth,
                    Math.Min(side.VassalsShown.Count, SmallShown) * SmallItemWidth));

        /// <summary>
        /// Realms past RealmsShown add no rows. Example, Roomy with statistics and 6 realms: 2 rows
        /// of 146 + 8 + 72 + 40 = 266, plus one gap, make 546.
        /// </summary>
        public double ColumnHeightFor(IntroWarSide side)
        {
            bool stats = side.HasStats;
            double height = (side.Score.Length > 0 ? ScoreLineHeight : 0)
                + RowsOf(Math.Min(side.Realms.Count, RealmsShown)) * RealmCellHeight(stats)
                + Math.Max(RowsOf(Math.Min(side.Realms.Count, RealmsShown)) - 1, 0) * RowGap;
            // Each non-empty group of small items is counted as a single row of cells.
            double smallStat = SmallCellHeight(stats);

            if (side.RealmsMore.Length > 0) height += MoreLineHeight;

            (int count, string more)[] groups =
                [(side.VassalsShown.Count, side.VassalsMore), (side.Bands.Count, side.BandsMore)];
            // A «more» line counts even when its group shows no items.
            foreach (var (count, more) in groups)
            {
                if (count > 0) height += HeadingHeight + smallStat;
                if (more.Length > 0) height += MoreLineHeight;
            }

            // Lines are counted after wrapping, so a long name can cover several lines.
            if (side.Listed.Length > 0)
                height += ListedMargin + LinesOf(side.Listed) * ListedLineHeight;
            if (side.TotalsShown.Count > 0)
                height += TotalsHeight;

            return height;

            // Ceiling division: 5 realms need 2 rows, 0 need none.
            static int RowsOf(int count) => (count + RealmsPerRow - 1) / RealmsPerRow;
        }

        /// <summary>
        /// The taller of the two columns sets the card's height. The score bar counts only when
        /// there is one.
        /// </summary>
        public double HeightFor(IntroWarCard card) =>
            TitleHeight + (card.Bar is null ? 0 : ScoreBarHeight)
            + Math.Max(ColumnHeightFor(card.Attackers), ColumnHeightFor(card.Defenders));

        public static readonly WarCardLayout Roomy =
            new(Tier: 1, RealmShieldWidth: 100, RealmShieldHeight: 146, RealmNameLines: 3, RealmRows: 2,
                SmallShieldWidth: 60, SmallShieldHeight: 88);

        /// <summary>Smaller shields, two lines of a realm's name.</summary>
        public static readonly WarCardLayout Compact =
            new(Tier: 2, RealmShieldWidth: 68, RealmShieldHeight: 100, RealmNameLines: 2, RealmRows: 2,
                SmallShieldWidth: 48, SmallShieldHeight: 70);

        /// <summary>Smallest shields and a single row of realms.</summary>
        public static readonly WarCardLayout Tight =
            new(Tier: 3, RealmShieldWidth: 68, RealmShieldHeight: 100, RealmNameLines: 2, RealmRows: 1,
                SmallShieldWidth: 48, SmallShieldHeight: 70);

        /// <summary>
        /// Roomiest first. Each Tier number is its position counting from 1.
        /// </summary>
        public static IReadOnlyList<WarCardLayout> Tiers { get; } = [Roomy, Compact, Tight];

        /// <summary>Joins <paramref name="names" /> into lines of at most
        ///  <see cref="ListedLineLetters" /> letters, separated by
        ///  <see cref="ListedBetween" />, and stops before the text runs over
        ///  <see cref="ListedLinesShown" /> lines. <paramref name="listed" /> is how
        ///  many of the names it holds.</summary>
        public static string ListedInLines(IReadOnlyList<string> names, out int listed)
        {
            string lines = string.Empty;
            int letters = 0;
            listed = 0;
            for (var n = 0; n < names.Count; n++)
            {
                // A name that starts a line never takes a separator. One longer than
                // ListedLineLetters sits alone and wraps. Example: at 80 letters, " · " plus a
                // 6-letter name makes 89, so it starts a new line.
                bool inLine = letters > 0 && letters + ListedBetween.Length + names[n].Length <= ListedLineLetters;
                string next = lines.Length == 0
                    ? names[n]
                    : lines + (inLine ? ListedBetween : "\n") + names[n];
                // Stops at the first name that would overrun. Later names are not tried, so listed
                // always counts a leading run of names.
                if (LinesOf(next) > ListedLinesShown) break;
                lines = next;
                // A new line restarts the count at this name's length.
                letters = inLine ? letters + ListedBetween.Length + names[n].Length : names[n].Length;
                listed++;
            }
            return lines;
        }

        /// <summary>How many lines <paramref name="listed" /> prints over: each of its
        ///  lines, wrapped at <see cref="ListedLineLetters" />.</summary>
        public static int LinesOf(string listed) =>
            listed.Length == 0 ? 0
                : listed.Split('\n').Sum(line => Math.Max(1, (line.Length + ListedLineLetters - 1) / ListedLineLetters));
    }
}
