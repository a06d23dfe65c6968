/*
 * Classifies infantry into combat roles. ForSoldier picks one role per soldier from regiment kind,
 * base type and weapon facts, and IsSpear tests raw weapon stats for a spear. ForFormation folds a
 * set of soldier roles into a formation's spear, assault and archer flags, and ForAuthoredKits
 * reduces several kit roles to one.
 */
namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;

public static class InfantryCombatRoles
{
    public static InfantryCombatRole ForSoldier(
        InfantryRegimentKind source,
        string baseType,
        InfantryPrimaryWeapon primary,
        bool hasSpear,
        bool footArcher = false,
        bool authoredFoot = false)
    {
        // The checks run in a fixed order and the first match wins. Any source other than
        // men-at-arms or levies is Unknown. The footArcher flag outranks every base type. Archer
        // base types without that flag stay Unknown.
        if (source != InfantryRegimentKind.MenAtArms && source != InfantryRegimentKind.Levies)
        {
            return InfantryCombatRole.Unknown;
        }

        if (footArcher)
        {
            return InfantryCombatRole.FootArcher;
        }

        if (string.Equals(baseType, "archers", StringComparison.Ordinal) ||
            string.Equals(baseType, "bowmen", StringComparison.Ordinal))
        {
            return InfantryCombatRole.Unknown;
        }

        // Men-at-arms pikemen depend only on hasSpear, whatever their primary weapon is, so they
        // never reach the assault test below.
        if (source == InfantryRegimentKind.MenAtArms &&
            string.Equals(baseType, "pikemen", StringComparison.Ordinal))
        {
            return hasSpear ? InfantryCombatRole.SpearLine : InfantryCombatRole.Unknown;
        }

        if (primary == InfantryPrimaryWeapon.Spear && hasSpear)
        {
            return InfantryCombatRole.SpearLine;
        }

        // Only men-at-arms can become Assault, so a levy with a non-spear weapon always ends as
        // Unknown.
        if (source == InfantryRegimentKind.MenAtArms &&
            primary == InfantryPrimaryWeapon.OtherMelee &&
            (string.Equals(baseType, "heavy_infantry", StringComparison.Ordinal) ||
             string.Equals(baseType, "light_infantry", StringComparison.Ordinal) ||
             string.Equals(baseType, "skirmishers", StringComparison.Ordinal) ||
             authoredFoot))
        {
            return InfantryCombatRole.Assault;
        }

        return InfantryCombatRole.Unknown;
    }

    public static InfantryFormationRole ForFormation(
        InfantryRegimentKind source,
        IEnumerable<InfantryCombatRole> soldiers)
    {
        if (soldiers is null)
        {
            throw new ArgumentNullException(nameof(soldiers));
        }

        // Each flag is folded over every soldier, Unknown ones included. For example, men-at-arms
        // with roles Assault and Unknown give Assault false. Levies start with the assault flag
        // false, so they never get it. An empty sequence leaves every flag false.
        var anyKnown = false;
        var anySpear = false;
        var everyKnownAssault = source == InfantryRegimentKind.MenAtArms;
        var everyKnownBowman = true;
        foreach (var soldier in soldiers)
        {
            anyKnown = true;
            anySpear |= soldier == InfantryCombatRole.SpearLine;
            everyKnownAssault &= soldier == InfantryCombatRole.Assault;
            everyKnownBowman &= soldier == InfantryCombatRole.FootArcher;
        }

        // A None source gives the all-false default even after the soldiers are read. Mixed
        // regiments never count as fighting with spears.
        return source == InfantryRegimentKind.None
            ? default
            : new InfantryFormationRole(
                FightsWithSpears: source != InfantryRegimentKind.Mixed && anySpear,
                Assault: anyKnown && everyKnownAssault,
                FootArcher: anyKnown && everyKnownBowman);
    }

    public static InfantryCombatRole ForAuthoredKits(
        bool rangedClass,
        IEnumerable<InfantryCombatRole> kits)
    {
        if (kits is null)
        {
            throw new ArgumentNullException(nameof(kits));
        }

        // The kits are read into an array once, so the sequence is enumerated only a single time.
        var roles = kits.ToArray();
        if (roles.Length == 0)
        {
            return InfantryCombatRole.Unknown;
        }

        // In a ranged class, one FootArcher kit is enough. Otherwise the kits must agree: two
        // SpearLine give SpearLine, while SpearLine with Assault gives Unknown.
        if (rangedClass && roles.Contains(InfantryCombatRole.FootArcher))
        {
            return InfantryCombatRole.FootArcher;
        }

        return roles.All(role => role == roles[0])
            ? roles[0]
            : InfantryCombatRole.Unknown;
    }

    public static bool IsSpear(
        bool melee,
        bool polearm,
        int thrustDamage,
        int swingDamage,
        bool consumable)
    {
        // A spear is a melee polearm that thrusts but does no swing damage and is not consumable.
        // For example, thrust 30 with swing 0 passes, but swing 5 fails.
        return melee &&
            polearm &&
            thrustDamage > 0 &&
            swingDamage <= 0 &&
            !consumable;
    }
}
