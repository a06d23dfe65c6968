/*
 * Renders a GroundFacts value as one invariant-culture line of labelled figures, writing unread
 * for every fact that is null.
 */
using System.Globalization;

namespace JalleDex.Core.Battlefield;

public static partial class GroundSurvey
{
    /// <summary>The facts in one readable line; what was not read says so.</summary>
    public static string Said(GroundFacts facts)
    {
        // Heights and depths are shown to one decimal and lengths to whole metres.
        static string Metres(float? value) => value is { } x ? x.ToString("0.0", CultureInfo.InvariantCulture) + " m" : "unread";
        static string Long(float? value) => value is { } x ? Whole(x) + " m" : "unread";
        static string Slope(float? value) => value is { } x ? x.ToString("0.00", CultureInfo.InvariantCulture) : "unread";
        // Shares are fractions shown as whole percentages, so 0.25 gives 25%.
        static string Share(float? value) => value is { } x ? Whole(x * 100f) + "%" : "unread";

        // Only the sign of OpenFlank matters here: positive is the right, negative the left, zero
        // neither, and null unread.
        var side = facts.OpenFlank switch { > 0 => "the right", < 0 => "the left", 0 => "neither", _ => "unread" };
        return $"above him {Metres(facts.HeightAdvantage)}, above the way {Metres(facts.HeightOverTheWay)}, steepest ahead {Slope(facts.SteepestAhead)}, his approach {Slope(facts.HisApproach)}, wet {Share(facts.WetAhead)} (deepest {Metres(facts.DeepestWater)}, longest {Long(facts.LongestWade)}), woods {Share(facts.WoodedAhead)}, narrowest {Long(facts.NarrowestGap)}, open left {Long(facts.OpenLeft)}, open right {Long(facts.OpenRight)}, open flank {side}";
    }
}
