/*
 * Picks catalogue weapons to place into equipment slots 0 to 3. Requests whose band is neither
 * Elite nor Finest get nothing. For cultures outside "ShogunsBlade", Choose gives at most one
 * replacement. For "ShogunsBlade", ChooseAll can place one two-handed sword and one polearm in
 * separate slots. Compatible decides which existing slot role can take each replacement, and the
 * caller's isAvailable callback has the last word on each entry.
 */
namespace JalleDex.Core.Battlefield {
    /// <summary>
    /// A slot whose Role is null never matches, because Compatible compares it against a non-null
    /// role; HasSwing matters only for polearms.
    /// </summary>
    public sealed record RoyalWeaponSlot(int Index, RoyalWeaponRole? Role, bool HasSwing = true);
    public sealed record RoyalWeaponReplacement(int Slot, string ItemId);

    public static class RoyalWeaponLoadout
    {
        public static System.Collections.Generic.IReadOnlyList<RoyalWeaponReplacement> ChooseAll(Contract.RequestRoyalWeapon choice, System.Collections.Generic.IReadOnlyList<RoyalWeaponSlot> slots, System.Func<RoyalWeaponEntry, bool> isAvailable)
        {
            if (choice.Band != RoyalWeaponBand.Elite && choice.Band != RoyalWeaponBand.Finest) return System.Array.Empty<RoyalWeaponReplacement>();
            if (RoyalWeapons.RequiredModule(choice.Culture) != "ShogunsBlade")
            {
                var single = Choose(choice, slots, isAvailable);
                return single == null ? System.Array.Empty<RoyalWeaponReplacement>() : new[] { single };
            }

            var result = new System.Collections.Generic.List<RoyalWeaponReplacement>();
            var usedRoles = new System.Collections.Generic.HashSet<RoyalWeaponRole>();
            var usedSlots = new System.Collections.Generic.HashSet<int>();
            // Entries arrive highest band first. A role is marked used only after a successful
            // placement, so if one sword is unavailable, the next sword entry can still take its
            // place.
            foreach (var entry in RoyalWeaponCatalog.For(choice.Culture, choice.EquipmentYear, choice.Band))
            {
                if ((entry.Role != RoyalWeaponRole.TwoHandedSword && entry.Role != RoyalWeaponRole.Polearm) ||
                    usedRoles.Contains(entry.Role))
                    continue;
                var slot = System.Linq.Enumerable.FirstOrDefault(slots,
                    s => s.Index >= 0 && s.Index <= 3 && !usedSlots.Contains(s.Index) &&
                         Compatible(s.Role, entry.Role) && (entry.Role != RoyalWeaponRole.Polearm || s.HasSwing));
                // isAvailable is called only for entries that already fit a free slot.
                if (slot == null || !isAvailable(entry)) continue;
                result.Add(new RoyalWeaponReplacement(slot.Index, entry.ItemId));
                usedRoles.Add(entry.Role);
                usedSlots.Add(slot.Index);
            }
            return result;
        }

        /// <summary>
        /// Returns the first entry, in catalogue order and of any role, that fits a compatible slot
        /// and passes isAvailable.
        /// </summary>
        public static RoyalWeaponReplacement Choose(Contract.RequestRoyalWeapon choice, System.Collections.Generic.IReadOnlyList<RoyalWeaponSlot> slots, System.Func<RoyalWeaponEntry, bool> isAvailable)
        {
            if (choice.Band != RoyalWeaponBand.Elite && choice.Band != RoyalWeaponBand.Finest) return null;
            foreach (var entry in RoyalWeaponCatalog.For(choice.Culture, choice.EquipmentYear, choice.Band))
            {
                var slot = System.Linq.Enumerable.FirstOrDefault(slots, s => s.Index >= 0 && s.Index <= 3 && Compatible(s.Role, entry.Role) && (entry.Role != RoyalWeaponRole.Polearm || s.HasSwing));
                if (slot != null && isAvailable(entry)) return new RoyalWeaponReplacement(slot.Index, entry.ItemId);
            }
            return null;
        }

        /// <summary>
        /// Works in one direction only: for example, a Mace may replace a OneHandedAxe slot, but a
        /// TwoHandedAxe may not replace a TwoHandedSword slot.
        /// </summary>
        public static bool Compatible(RoyalWeaponRole? existing, RoyalWeaponRole replacement) =>
            existing == replacement ||
            (replacement == RoyalWeaponRole.TwoHandedSword && existing == RoyalWeaponRole.TwoHandedAxe) ||
            (replacement == RoyalWeaponRole.Mace && (existing == RoyalWeaponRole.OneHandedMace || existing == RoyalWeaponRole.OneHandedAxe));
    }
}
