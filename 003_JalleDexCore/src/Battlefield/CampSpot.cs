/*
 * Immutable record pairing a CampPlace with two floats, Across and Ahead.
 */
namespace JalleDex.Core.Battlefield {
    public sealed record CampSpot(CampPlace Place, float Across, float Ahead);
}
