using System;
using System.Collections.Generic;

namespace JalleDex.Core.Ck3;

/// <summary>
/// Which coat of arms a CK3 title displays.
/// </summary>
public enum DisplayedArmsRoute
{
    /// <summary>
    /// The holder's house arms, drawn for the title.
    /// </summary>
    HolderHouse,

    /// <summary>
    /// The title's de jure liege's arms.
    /// </summary>
    Liege,

    /// <summary>
    /// The title's own arms.
    /// </summary>
    OwnArms,

    /// <summary>
    /// The facts do not determine which arms CK3 displays.
    /// </summary>
    Unknown,

    HolderHouseArms = HolderHouse,
    RealmDressingArms = Liege,
}

/// <summary>
/// A decided arm: the route and why, the why naming the first condition
/// that decided it.
/// </summary>
public sealed record DisplayedArmsDecision(DisplayedArmsRoute Route, string Why);

/// <summary>
/// The displayed-arms decision over a <see cref="TitleArmsFacts"/>: first
/// whether the title is a dynasty-named realm, then whether it shows its
/// holder's house arms, else whether it shows its liege's arms or its own.
/// </summary>
public static class Ck3DisplayedArms
{
    public const int DynastyNamedRealmsBit = 6;
    public const int UsesCultureAndHouseHeadNamedRealmsBit = 22;
    public const int DynastyNamedNonIndependentLandedRulersBit = 46;

    public static DisplayedArmsDecision Decide(TitleArmsFacts facts)
    {
        if (facts is null)
            throw new ArgumentNullException(nameof(facts));

        // This check comes first. When it stays undecided, the result is Unknown even if the
        // house-arms facts would settle the route.
        var dynastyNamed = DynastyNamed(facts, out var dynastyWhy);
        if (dynastyNamed is null)
            return new DisplayedArmsDecision(DisplayedArmsRoute.Unknown, dynastyWhy);
        if (dynastyNamed.Value)
            return new DisplayedArmsDecision(DisplayedArmsRoute.HolderHouse, dynastyWhy);

        var houseArms = HouseArms(facts, out var houseWhy);
        if (houseArms is null)
            return new DisplayedArmsDecision(DisplayedArmsRoute.Unknown, houseWhy);
        if (houseArms.Value)
            return new DisplayedArmsDecision(DisplayedArmsRoute.HolderHouse, houseWhy);

        // Only reached when both the dynasty-named and the house-arms checks answered false.
        return facts.UsesLiegeArms switch
        {
            true => new DisplayedArmsDecision(DisplayedArmsRoute.Liege, "the title shows its de jure liege's arms"),
            false => new DisplayedArmsDecision(DisplayedArmsRoute.OwnArms, "the title shows its own arms"),
            null => new DisplayedArmsDecision(DisplayedArmsRoute.Unknown, "whether the title shows its liege's arms could not be read"),
        };
    }

    private static bool? DynastyNamed(TitleArmsFacts f, out string why)
    {
        bool? flagsAllow = null;
        var nonIndependentVassal = false;
        // Without flags, flagsAllow stays null, so the result is unknown unless another condition
        // is false.
        if (f.GovernmentFlags is ulong flags)
        {
            // Bit 6 takes precedence over bit 46. Under bit 6 only tier 3 and above qualifies, and
            // the vassal conditions are not read.
            if (Bit(flags, DynastyNamedRealmsBit))
            {
                flagsAllow = f.Tier is int realmTier ? realmTier >= 3 : null;
            }
            else if (Bit(flags, DynastyNamedNonIndependentLandedRulersBit))
            {
                nonIndependentVassal = true;
                flagsAllow = All(
                    Not(f.HolderIsIndependent),
                    f.Tier is int landedTier ? landedTier >= 1 : null,
                    Not(f.DynastyNamedBlock));
            }
            else
            {
                // Neither bit set means this government never names realms after the dynasty.
                flagsAllow = false;
            }
        }

        // A title known to have no holder answers these facts false, so the dynasty-named check
        // settles on false instead of unknown.
        var holderIsHouseHead = f.HolderFound == false ? false : f.HolderIsHouseHead;
        var isPrimaryTitle = f.HolderFound == false ? false : f.IsHoldersPrimaryTitle;

        var result = All(
            f.DynastyNamedRealmsSetting,
            f.DynastyNamedGate,
            holderIsHouseHead,
            isPrimaryTitle,
            flagsAllow,
            f.DynastyGoodForRealmName);

        why = result switch
        {
            true => nonIndependentVassal
                ? "a vassal of a government that names its landed vassals after their dynasty shows their house's arms"
                : "a dynasty-named realm shows its ruling house's arms",
            false => "not a dynasty-named realm",
            null => "whether this is a dynasty-named realm could not be decided",
        };
        return result;
    }

    private static bool? HouseArms(TitleArmsFacts f, out string why)
    {
        bool? governmentAllows = f.GovernmentFlags is ulong flags
            ? Bit(flags, UsesCultureAndHouseHeadNamedRealmsBit)
            : null;
        bool? kindAllows = f.HouseArmsKind is int kind ? kind == 1 || kind == 3 : null;
        bool? tierAllows = f.Tier is int tier ? tier >= 2 : null;

        var result = All(f.HouseArmsGate, Not(f.HouseArmsBlock), tierAllows, governmentAllows, kindAllows);

        why = result switch
        {
            true => "the holder's government shows its titles under the house's arms",
            false => "the title's holder does not lend it house arms",
            null => "whether the title shows its holder's house arms could not be decided",
        };
        return result;
    }

    /// <summary>
    /// Three-valued AND: any false decides false even beside unknowns, otherwise any null makes the
    /// result null. For example (true, null, false) gives false, (true, null) gives null, and no
    /// conditions give true.
    /// </summary>
    private static bool? All(params bool?[] conditions)
    {
        var unknown = false;
        foreach (var condition in conditions)
        {
            if (condition == false)
                return false;
            unknown |= condition is null;
        }

        return unknown ? null : true;
    }

    /// <summary>
    /// Lifted negation: null stays null, so an unread block condition remains unknown instead of
    /// counting as absent.
    /// </summary>
    private static bool? Not(bool? value) => !value;

    /// <summary>
    /// The bit number must be 0 to 63. For example, flags 0x40 has bit 6 set.
    /// </summary>
    private static bool Bit(ulong flags, int bit) => ((flags >> bit) & 1UL) != 0UL;
}

/// <summary>
/// A CK3 mod: its name, root folder, replaced paths, remote id, version and
/// descriptor.
/// </summary>
public sealed record Ck3Mod(
    string Name,
    string Root,
    IReadOnlyList<string> ReplacePaths,
    string RemoteId,
    string Version,
    string Descriptor);
