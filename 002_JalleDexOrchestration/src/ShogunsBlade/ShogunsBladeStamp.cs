/*
 * Bundles ten string lists, two byte arrays, a source string and two counts into one positional
 * record with init-only properties.
 */
using System.Collections.Generic;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// Record equality compares the lists and byte arrays by reference, so two stamps built from
/// separate but identical collections are not equal.
/// </summary>
public sealed record ShogunsBladeStamp(
    IReadOnlyList<string> Lock,
    IReadOnlyList<string> Policy,
    IReadOnlyList<string> Roster,
    IReadOnlyList<string> Scenes,
    IReadOnlyList<string> ArmourPolicy,
    IReadOnlyList<string> EquipmentCatalogue,
    IReadOnlyList<string> RoyalWeapons,
    IReadOnlyList<string> RoyalWeaponItems,
    IReadOnlyList<string> TemplateIds,
    IReadOnlyList<string> Profiles,
    byte[] SubModule,
    byte[] Credits,
    string MadeFrom,
    int BattleMaps,
    int Castles);
