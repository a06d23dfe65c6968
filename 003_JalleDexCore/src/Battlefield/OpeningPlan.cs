/*
 * Records describing an opening; OpeningGround.Stand reads each OpeningPlace for its slot, planned
 * position and footprint.
 */
namespace JalleDex.Core.Battlefield {
    public sealed record OpeningSpacing(
        float File,
        float Rank,
        float Diameter);

    public sealed record OpeningGroup(
        int Slot,
        OpeningRole Role,
        int Men,
        bool Mounted,
        float Width,
        float Depth,
        bool AssaultFoot = false,
        bool Elephants = false,
        bool HorseArchers = false);

    public sealed record OpeningPlace(
        int Slot,
        OpeningRole Role,
        float Across,
        float Back,
        float Width,
        float Depth);
}
