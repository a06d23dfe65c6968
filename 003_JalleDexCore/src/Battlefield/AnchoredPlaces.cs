using System.Collections.Generic;

namespace JalleDex.Core.Battlefield
{
    /// <summary>Where a line's groups hold, kept as an offset against the anchor each was fixed by
    /// (ADR-033), so a place once named stays where it was said to be relative to that anchor.
    /// A group given a different anchor is fixed afresh.</summary>
    public sealed class AnchoredPlaces
    {
        /// <summary>
        /// One place per group, keyed by slot. The anchor is kept with it so that a change of
        /// anchor can be seen. Entries are never removed.
        /// </summary>
        readonly Dictionary<int, (int Anchor, (float Across, float Depth) FromTheMiddle)> _places
            = new Dictionary<int, (int, (float, float))> {};

        /// <summary>This group's place against its anchor's middle and facing (ADR-026): fixed from
        /// <paramref name="at"/> the first time, or again whenever the anchor changes, and kept as
        /// it is otherwise.</summary>
        public (float X, float Y) Keep(int slot, int anchor, (float X, float Y) at,
                                       (float X, float Y) anchorMiddle, (float X, float Y) anchorFacing)
        {
            // The stored place is the Offset of `at` against the anchor. Later calls with the same
            // anchor ignore `at`, middle and facing, and give back the first one.
            if (!_places.TryGetValue(slot, out var fixedPlace) || fixedPlace.Anchor != anchor)
            {
                fixedPlace = (anchor, AllyBattlePlan.Offset(at, anchorMiddle, anchorFacing));
                _places[slot] = fixedPlace;
            }

            return fixedPlace.FromTheMiddle;
        }

        /// <summary>Whether a group has a place of its own fixed against this anchor, and what it
        /// is (ADR-033). A place fixed against another anchor does not count.</summary>
        public bool TryGet(int slot, int anchor, out (float X, float Y) place)
        {
            // A place fixed against any other anchor reads as none, and `place` is left at its
            // default.
            if (_places.TryGetValue(slot, out var fixedPlace) && fixedPlace.Anchor == anchor)
            {
                place = fixedPlace.FromTheMiddle;
                return true;
            }

            place = default;
            return false;
        }
    }
}
