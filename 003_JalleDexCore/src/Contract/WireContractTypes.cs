namespace JalleDex.Core.Contract;

using System.Globalization;
using JalleDex.Core.Ck3;

/// <summary>
/// The full CK3 realm request payload built for the realm swap.
/// </summary>
/// <param name="Ruler">The lord's full in-world name.</param>
/// <param name="Culture">Culture display name.</param>
/// <param name="CultureId">Canonical culture id.</param>
/// <param name="Faith">Faith display name.</param>
/// <param name="FaithKey">Faith registry key.</param>
/// <param name="Heritage">Heritage display name.</param>
/// <param name="RealmName"><see cref="SideRealmName"/>; null omits the key.</param>
/// <param name="Banner"><see cref="RequestRealmBanner"/>; null omits the key.</param>
/// <param name="KingsGuard"><see cref="RequestKingsGuard"/>; null omits the key (rulers without a liege have no king's guard).</param>
/// <param name="Government">Canonical government key; null omits.</param>
/// <param name="Knights"><see cref="RequestKnightWord"/>; null omits the key.</param>
/// <param name="OwnerHandle">Source owner handle; null omits.</param>
/// <param name="ArmsKey">CK3 COA key; null omits.</param>
/// <param name="HouseName">CK3 noble-house name; null omits.</param>
/// <param name="RulerDynasty">CK3 dynasty name; null omits.</param>
/// <param name="Shogun2Clan">The Shogun 2 clan to replace; null when none is replaced.</param>
/// <param name="PrimaryHeirHandle">The ruler's CK3 primary-heir character handle as an int; null omits.</param>
/// <param name="StandInTroopId">A troop id to use in place of the default one; null omits.</param>
public sealed record RequestCk3Realm(
    string  Ruler,
    string  Culture,
    string  CultureId,
    string  Faith,
    string  FaithKey,
    string  Heritage,
    SideRealmName?     RealmName        = null,
    RequestRealmBanner? Banner           = null,
    RequestKingsGuard? KingsGuard       = null,
    string?  Government   = null,
    RequestKnightWord? Knights        = null,
    int?     OwnerHandle  = null,
    string?  ArmsKey      = null,
    string?  HouseName    = null,
    string?  RulerDynasty = null,
    string?  Shogun2Clan  = null,
    int?     PrimaryHeirHandle = null,
    string?  StandInTroopId = null);

/// <summary>The doctrine-keyed word pair for knights.</summary>
public sealed record RequestKnightWord(string Key, string One, string Many)
{
    /// <summary>Default record — "default"/Knight(s).</summary>
    public static readonly RequestKnightWord Default = new("default", "Knight", "Knights");

    /// <summary>The known knight word keys.</summary>
    public static readonly string[] Keys = ["default", "champion", "bushi", "hetaeria", "baghatur", "shoorveer", "aswaran", "faris"];

    /// <summary>Formats a count followed by the singular or plural word.</summary>
    public string Count(int count) => count.ToString("N0", CultureInfo.InvariantCulture) + " " + (count == 1 ? One : Many);
}

/// <summary>The liege lord's king's-guard sub-table — omitted entirely for liegeless rulers.</summary>
public sealed record RequestKingsGuard(
    int     Level,
    int     Men,
    string  TroopId,
    string  DisplayName,
    string  Follows,
    RequestCourtGrandeur? Grandeur      = null,
    bool?   Bodyguard   = null,
    bool?   Rides       = null,
    string? RiderTroopId = null);

/// <summary>The CK3 court-grandeur read — scaled Value and the raw level.</summary>
public sealed record RequestCourtGrandeur(
    double Value,
    int    RawLevel,
    double Expected,
    bool   InGrace);
