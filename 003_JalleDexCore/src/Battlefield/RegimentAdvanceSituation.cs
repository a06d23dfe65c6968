using System.Collections.Generic;

namespace JalleDex.Core.Battlefield {
    /// <summary>
    /// What, if anything, should change about a regiment's advance order, and where its men would end up if it changed.
    /// </summary>
    public readonly record struct AdvanceOrder(AdvanceOrderKind Kind, Spot Place, Spot Facing, int Target = -1) {
        /// <summary>Nothing changes.</summary>
        public static readonly AdvanceOrder Keep = new AdvanceOrder(AdvanceOrderKind.Keep, default, default);

        /// <summary>The order holds nothing back any more.</summary>
        public static readonly AdvanceOrder Release = new AdvanceOrder(AdvanceOrderKind.Release, default, default);
    }

    /// <summary>What a regiment's men can see when it works out what to do about an advance order, so
    /// the same can be worked out from a replay of a run, or a fixture, without an engine.</summary>
    public readonly record struct AdvanceSituation(
                                                AdvanceBody Own,
                                                IReadOnlyList<AdvanceBody> OwnFoot,
                                                IReadOnlyList<AdvanceBody> Friends,
                                                IReadOnlyList<AdvanceBody> Enemies,
                                                // already taken by someone else, in Enemies' order
                                                IReadOnlyList<int> Claimed,
                                                int? Tactics = null,
                                                bool EveryoneGoes = false,
                                                float? LapsAt = null,
                                                bool GoesInBeside = false);
}
