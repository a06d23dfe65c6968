using System;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Core.Combat
{
    // The RBM culture packs: which of them apply to the modules loaded, and what to report about them.
    public static class RbmArmour
    {
        // The folder the packs are read from.
        public const string SourceFolder = "rbm_armour";

        public const string PackFolder = "rbm_armour";

        public const string GameType = "CustomGame";

        // The RBM release the packs are read from when no other is named.
        public const string ReadFrom = "RBM 4.8.4";

        public const string RbmModuleId = "RBM";

        public const string XmlId = "Items";

        public const string ReceiptName = "JalleDex.RbmCulturePacks.json";

        // A pack's name: its folder and its part's name.
        public static string XmlName(RbmPackPart part) => SourceFolder + "/" + part.Name;

        // Whether RBM's combat rules are on; an unknown answer counts as off.
        public static bool Applies(bool? rbmCombatOn) => rbmCombatOn == true;

        // Which parts to load: none while the rules are off or the packs are not loaded, and then only the parts whose module is loaded
        // and whose file is there.
        public static IReadOnlyList<RbmPackPart> PartsToLoad(bool? rbmCombatOn, bool packLoaded, Func<string, bool> moduleLoaded, Func<RbmPackPart, bool> fileThere)
        {
            // Both delegates are checked first, so a null one throws even when nothing would be
            // loaded.
            if (moduleLoaded == null) throw new ArgumentNullException(nameof(moduleLoaded));
            if (fileThere == null) throw new ArgumentNullException(nameof(fileThere));
            if (!Applies(rbmCombatOn) || !packLoaded)
                return Array.Empty<RbmPackPart>();
            // The result keeps the order of Parts, and each call builds a new list.
            return Parts
                .Where(part => moduleLoaded(part.ModuleId) && fileThere(part))
                .ToList();
        }

        // The line that says whether these packs change this game's armour, and for which modules.
        public static string Said(bool rbmLoaded, bool? rbmCombatOn, bool packLoaded, IReadOnlyCollection<RbmPackPart> parts, string madeFrom = null)
        {
            // The checks run in this order and the first one that holds decides the line, so a
            // missing RBM is reported before the state of its rules.
            if (!rbmLoaded)
                return "RBM ARMOUR: RBM is not loaded; JalleDex's armour, shields, bows and arrows keep Bannerlord's values.";
            if (!rbmCombatOn.HasValue)
                return "RBM ARMOUR: could not read whether RBM's combat rules are on (RBMConfig.rbmCombatEnabled); JalleDex's armour, shields, bows and arrows keep Bannerlord's values.";
            if (rbmCombatOn == false)
                return "RBM ARMOUR: RBM's combat rules are off in its settings; JalleDex's armour, shields, bows and arrows keep Bannerlord's values.";
            if (!packLoaded)
                return "RBM ARMOUR: RBM's combat rules are on, but the RBM culture packs are not loaded (prepare them in the Prologue); JalleDex's armour, shields, bows and arrows keep Bannerlord's values.";
            // A null collection counts as empty.
            if (parts == null || parts.Count == 0)
                return "RBM ARMOUR: the RBM culture packs are loaded but hold nothing for the modules loaded; prepare them again.";
            // The source release is the one named, or the default one when none is.
            return "RBM ARMOUR: RBM's combat rules are on, so in this game the armour, shields, bows and arrows of "
                + string.Join(", ", parts.Select(part => BannerlordModuleFolder.DisplayName(part.ModuleId)))
                + " take RBM's scale (the RBM culture packs, read from "
                + (string.IsNullOrEmpty(madeFrom) ? ReadFrom : "RBM " + madeFrom) + ").";
        }

        /// <summary>
        /// PartsToLoad keeps this order. XmlName puts each Name after SourceFolder, so "late"
        /// becomes "rbm_armour/late".
        /// </summary>
        public static IReadOnlyList<RbmPackPart> Parts { get; } = Array.AsReadOnly(new[]
        {
            new RbmPackPart("jalledex", "JalleDex"),
            new RbmPackPart("late", "JalleDexLateCultures"),
            new RbmPackPart("flavour_eoe", "JalleDexFlavourEOE"),
            new RbmPackPart("flavour_swadian", "JalleDexFlavourSwadian"),
            new RbmPackPart("flavour_be", "JalleDexFlavourBurningEmpires"),
            new RbmPackPart("shogunsblade", "ShogunsBlade"),
            new RbmPackPart("shogunate", "ShogunsBladeShogunate"),
        });
    }

    // One culture pack, by its name, and the id of the module it belongs to.
    public sealed record RbmPackPart(string Name, string ModuleId);
}
