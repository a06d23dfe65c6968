using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>The recap card's size rules: the panel sizes, line sizes and caps for a side,
/// by how many allied panels it has, and the width and height those give the card.</summary>
public sealed record SideCardLayout(
    int Tier, int AlliesPerRow,
    float LeaderWidth, float LeaderShieldWidth, float LeaderShieldHeight,
    int LeaderNameSize, int LeaderLineSize, int LeaderColumns,
    int LeaderChampionsCap, int LeaderUnitsCap,
    float AllyWidth, float AllyShieldWidth, float AllyShieldHeight,
    int AllyNameSize, int AllyLineSize, int AllyChampionsCap, int AllyUnitsCap)
{
    /// <summary>The widest the card is meant to be.</summary>
    public const double WidthBudget = 1700;

    /// <summary>The tallest the card is meant to be.</summary>
    public const double HeightBudget = 980;

    /// <summary>The space between the leader's panel and its allies' panels.</summary>
    public const double JoinedByWidth = 80;

    /// <summary>The space between rows of panels.</summary>
    public const double PanelGap = 14;

    /// <summary>The band of the other sides also at war.</summary>
    public const double AlsoAtWarHeight = 182;

    /// <summary>The size tiers. Big cards when there are few panels, small ones when there
    /// are many; the leader's lines are set in two columns.</summary>
    private static readonly SideCardLayout[] Tiers =
    {
        new(1, 1, LeaderWidth: 640, LeaderShieldWidth: 120, LeaderShieldHeight: 176, LeaderNameSize: 40, LeaderLineSize: 24, LeaderColumns: 2, LeaderChampionsCap: 16, LeaderUnitsCap: 8,
            AllyWidth: 520, AllyShieldWidth: 120, AllyShieldHeight: 176, AllyNameSize: 40, AllyLineSize: 26, AllyChampionsCap: 8, AllyUnitsCap: 5),
        new(2, 2, LeaderWidth: 560, LeaderShieldWidth: 120, LeaderShieldHeight: 176, LeaderNameSize: 40, LeaderLineSize: 22, LeaderColumns: 2, LeaderChampionsCap: 16, LeaderUnitsCap: 8,
            AllyWidth: 380, AllyShieldWidth: 100, AllyShieldHeight: 146, AllyNameSize: 32, AllyLineSize: 22, AllyChampionsCap: 8, AllyUnitsCap: 5),
        new(3, 3, LeaderWidth: 480, LeaderShieldWidth: 90, LeaderShieldHeight: 132, LeaderNameSize: 36, LeaderLineSize: 20, LeaderColumns: 2, LeaderChampionsCap: 12, LeaderUnitsCap: 6,
            AllyWidth: 300, AllyShieldWidth: 80, AllyShieldHeight: 118, AllyNameSize: 28, AllyLineSize: 20, AllyChampionsCap: 6, AllyUnitsCap: 4),
        new(4, 4, LeaderWidth: 440, LeaderShieldWidth: 90, LeaderShieldHeight: 132, LeaderNameSize: 36, LeaderLineSize: 20, LeaderColumns: 2, LeaderChampionsCap: 12, LeaderUnitsCap: 6,
            AllyWidth: 250, AllyShieldWidth: 64, AllyShieldHeight: 94, AllyNameSize: 24, AllyLineSize: 18, AllyChampionsCap: 3, AllyUnitsCap: 3),
    };

    /// <summary>The tier for a side of <paramref name="allies"/> panels: one tier each for
    /// one, two and three, and the smallest for four or more.</summary>
    public static SideCardLayout For(int allies) => allies switch
    {
        <= 1 => Tiers[0],
        2 => Tiers[1],
        3 => Tiers[2],
        _ => Tiers[3],
    };

    /// <summary>All tiers, smallest tier number first.</summary>
    public static IReadOnlyList<SideCardLayout> All => Tiers;

    /// <summary>The most allies that all get a panel of their own; past this, only one
    /// row of panels is shown.</summary>
    public const int MostAllies = 8;

    /// <summary>How many of the allies without a panel are shown by name in a band across
    /// the card; what is still missing shows as a count.</summary>
    public const int RestShown = 6;

    /// <summary>How many of the other sides at war are shown by name; the rest show as a
    /// count.</summary>
    public const int AlsoShown = 6;

    /// <summary>The width of one item in such a band.</summary>
    public const double RowItemWidth = 250;

    /// <summary>The height of the band of allies without a panel.</summary>
    public const double RestRowHeight = 216;

    /// <summary>A line that counts what a band does not show.</summary>
    public const double MoreLineHeight = 40;

    /// <summary>The width of one column of the leader's lines.</summary>
    public float LeaderColumnWidth => (LeaderWidth - 20) / LeaderColumns;

    /// <summary>How many rows it takes for N panels.</summary>
    public int RowsFor(int allies)
        => (PanelsFor(allies) + AlliesPerRow - 1) / AlliesPerRow;

    /// <summary>How many allies of a side get a panel: all of them up to
    /// <see cref="MostAllies"/>, otherwise one row of the tier for that many.</summary>
    public static int PanelsFor(int allies)
        => allies <= MostAllies ? Math.Max(allies, 0) : For(allies).AlliesPerRow;

    /// <summary>The card's width for a leader and so many panels, with the spaces between
    /// them. 28 is the space beside each panel.</summary>
    public double WidthFor(int allies)
        => LeaderWidth + 28 + (allies == 0 ? 0 : JoinedByWidth + (Math.Min(allies, AlliesPerRow) * (AllyWidth + 28)));

    /// <summary>The card's height for the leader it holds and its allies, in lines of each:
    /// the taller of the leader's panel and the rows of ally panels, each row as tall as its
    /// tallest panel, plus the bands for the rest of the side and the others at war.</summary>
    public double HeightFor((int Champions, int Units) leader, IReadOnlyList<(int Champions, int Units)> allies, int alsoAtWar)
    {
        // The leader's lines run in columns, so each count is capped and then split: 16 champions
        // in 2 columns take 8 lines. Ally counts below are used as line counts directly, after
        // their caps.
        var leaderHeight = PanelHeight(LeaderShieldHeight, LeaderNameSize, LeaderLineSize,
            Lines(Math.Min(leader.Champions, LeaderChampionsCap), LeaderColumns),
            Lines(Math.Min(leader.Units, LeaderUnitsCap), LeaderColumns));
        // A null list counts as no allies, so the card is the leader's panel alone.
        var positions = allies ?? Array.Empty<(int Champions, int Units)>();
        // Past MostAllies there are fewer panels than allies: 12 allies give 4 panels.
        var panels = PanelsFor(positions.Count);

        double rowsHeight = 0;
        var first = 0;
        // Runs only while a panel is left, so each row holds at least one entry and Max never sees
        // an empty row; with no panels rowsHeight stays 0.
        while (first < panels)
        {
            var row = positions.Skip(first).Take(Math.Min(AlliesPerRow, panels - first)).ToList();
            // A row is as tall as its tallest panel.
            rowsHeight += row.Max(a => PanelHeight(AllyShieldHeight, AllyNameSize, AllyLineSize,
                Math.Min(a.Champions, AllyChampionsCap), Math.Min(a.Units, AllyUnitsCap)));
            first += AlliesPerRow;
            // Gaps go only between rows: 5 panels at 4 a row make two rows and one gap of 14.
            if (first < panels)
                rowsHeight += PanelGap;
        }

        // The leader's panel stands beside the ally rows, so the taller of the two sets the
        // height.
        double height = Math.Max(leaderHeight, rowsHeight);
        // The allies without a panel: the next of them by name, before the count of
        // what is left behind them.
        var shown = Math.Min(Math.Max(positions.Count - panels, 0), RestShown);
        if (shown > 0)
            height += RestRowHeight;
        // With 12 allies, 4 get panels and 8 do not; 6 are named and 2 are left for the count
        // line.
        if (positions.Count - panels - shown > 0)
            height += MoreLineHeight;
        if (alsoAtWar > 0)
            height += AlsoAtWarHeight;
        // The count line appears only when more sides are at war than AlsoShown names.
        if (alsoAtWar > AlsoShown)
            height += MoreLineHeight;
        return height;
    }

    /// <summary>The height of one panel of that shield, those lines and those line boxes.</summary>
    private static double PanelHeight(double shield, int nameSize, int lineSize, int championLines, int unitLines)
    {
        // For a tier 1 ally with 8 champions and no units, the name part is 176 + 10 + 46 + 4 + 30
        // + 2 = 268. The champions add 14 + 32 + 4 + 8 × 28 = 274, so the panel is 542 tall.
        var line = lineSize + 2;
        var lineBox = lineSize + 6;

        // The name, its status line, and the gaps between them and under the shield.
        double height = shield + ShieldMargin
            + nameSize * 1.15 + NameLineGap + nameSize * 0.75 + StatusLeeway;
        // A section is added only when it has lines; a count of zero or below adds neither its
        // header nor its gaps.
        if (championLines > 0)
            height += ChampionHeader + lineBox + ContentTopMargin + championLines * line;
        if (unitLines > 0)
            height += UnitHeader + lineBox + ContentTopMargin + unitLines * line;

        return height;
    }

    /// <summary>
    /// Rounds up: 5 entries in 2 columns take 3 lines, and 0 takes 0. columns must be above 0.
    /// </summary>
    private static int Lines(int count, int columns) => (count + columns - 1) / columns;

    private const double ShieldMargin = 10;        // the gap between the shield and the name
    private const double NameLineGap = 4;          // the gap between the name and its status line
    private const double StatusLeeway = 2;         // the gap under the status line
    private const double ChampionHeader = 14;      // the champions' header
    private const double UnitHeader = 10;          // the units' header
    private const double ContentTopMargin = 4;     // the gap above a header's lines
}
