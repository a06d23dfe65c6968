/*
 * Two records carry data: one groups an infantry regiment's approach inputs with its computed plan
 * and diagnostic, and the other holds the fields of an edge-task diagnostic.
 */
namespace JalleDex.Core.Battlefield
{
    public sealed record InfantryApproachDecision(int RegimentId, AdvanceBody Own, AdvanceBody Foe, InfantryContactFace RequestedFace, Spot PreferredFront,
        float Seconds, float Pace, float ApproachRange, bool InLine, int SelectedTarget, InfantryApproachLane? Lane, AdvanceBody[] Obstacles,
        InfantryContactSpan[] Claims, InfantryApproachPlan Plan, InfantryApproachDiagnostic Diagnostic, bool Alternative)
    {
        /// <summary>
        /// Only code in the same assembly can set this, after construction; it stays null until
        /// then and is separate from the computed Plan.
        /// </summary>
        public InfantryApproachPlan? AppliedPlan { get; internal set; }
    }

    /// <summary>
    /// Times and points that have no value are null rather than a sentinel number.
    /// </summary>
    public sealed record InfantryEdgeTaskDiagnostic(string Kind, int Target, int Leg, bool Charging, float? BlockedSince,
        float? ChargedAt, Spot? Behind, Spot? Edge);
}
