using System;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// How a commander arranges men who stand and fight where they are: closed up when he is going to
/// be charged, opened out otherwise. Pure, because the decision is pure.
/// </summary>
public static class StandFormation
{
    /// <summary>The share of riders in the enemy host from which a closed-up stand forms a square.</summary>
    public const float LotsOfHorseShare = 0.25f;

    /// <summary>The spacing of closed-up men.</summary>
    public const int CloseSpacing = 0;

    /// <summary>
    /// Whether the stand closes its ranks: a defender whose commander knows at least the first plan.
    /// </summary>
    public static bool ClosesUp(bool defending, int commanderTactics) =>
        defending && commanderTactics >= CommanderTactics.FirstPlan;

    /// <summary>The share of the men who are riders, from 0 to 1.</summary>
    public static float HorseShare(int riders, int men) =>
        men <= 0 ? 0f : Math.Min(1f, Math.Max(0, riders) / (float)men);

    /// <summary>
    /// The arrangement for a stand: a line unless it holds; a square when closed up against many riders
    /// or already in a square; then a shield wall where there are shields; else a tight line when closed
    /// up and a line when not.
    /// </summary>
    public static StandArrangement For(HoldKind kind, bool hasShields, bool closesUp, float hisHorseShare,
        bool inSquare = false)
    {
        // Any kind other than Hold is a plain line, whatever its shields or closing up.
        if (kind != HoldKind.Hold) return StandArrangement.Line;
        // A square outranks a shield wall. The threshold is inclusive, so 1 rider in 4 men is
        // enough. An existing square is kept only while the stand still closes up.
        if (closesUp && (hisHorseShare >= LotsOfHorseShare || inSquare)) return StandArrangement.Square;
        // A stand that is not closed up and makes no shield wall stays a plain line.
        return HoldTheGround.ShieldWallNow(kind, hasShields) ? StandArrangement.ShieldWall
            : closesUp ? StandArrangement.TightLine
            : StandArrangement.Line;
    }
}
