using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// How one request piece answers to its item's rule - the rule the player scouts before kitting out
/// (DESIGN_2.0 §4.4, Phase 6 step 6.4). A piece with no rule always goes on; an unknown rule never.
/// </summary>
public static class TraitPieceRules
{
    /// <summary>
    /// WhereItHolds lets an equal piece replace the worn one (piece == worn passes). An enum value
    /// with no case never goes on.
    /// </summary>
    public static bool GoesOn(RequestPieceRule? only, int? worn, int piece) => only switch
    {
        null => true,
        RequestPieceRule.WhereEmpty => !worn.HasValue,
        RequestPieceRule.WhereItHolds => !worn.HasValue || piece >= worn.Value,
        _ => false,
    };
}
