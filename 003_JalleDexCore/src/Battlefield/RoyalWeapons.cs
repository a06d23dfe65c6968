namespace JalleDex.Core.Battlefield;

using System;
using System.Linq;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

/// <summary>
/// Royal weapons: the materiel a realm's own ruler carries (the King's Arms and
/// the packs that plug into it).
///
/// <para><b>It is the ruler's.</b> Only the ruler of a known kingdom or empire
/// carries them, and only where the feature is on and its content is loaded
/// (<see cref="Decide"/>).</para>
///
/// <para><b>Which one is a merit award, in two bands</b>: an Elite one and a
/// Finest one, read off the ruler's prowess, his court grandeur, or both,
/// as the gate asks (<see cref="Decide"/>). A prowess the game never reported
/// is none, not Elite.</para>
///
/// <para>The Japanese culture's royal weapons come from another module than
/// the King's Arms (<see cref="RequiredModule"/>).</para>
/// </summary>
public static class RoyalWeapons
{
    /// <summary>The King's Arms: every European culture's royal weapons, the base module the packs require.</summary>
    public const string ModuleId = "KingsArms";

    /// <summary>The culture whose royal weapons are Shogun's Blade's, not the King's Arms'.</summary>
    public const string JapaneseCulture = "japanese";

    /// <summary>
    /// The prowess at which a ruler carries Elite royal weapons by default.
    /// The operator can move it — see <see cref="RoyalWeaponThresholds"/>.
    /// </summary>
    public const int EliteProwess = 40;

    /// <summary>The prowess at which a ruler carries the finest royal weapons by default.</summary>
    public const int FinestProwess = EliteProwess + RoyalWeaponThresholds.FinestProwessAbove;

    /// <summary>
    /// The module a battle needs installed to field this culture's royal
    /// weapons: the King's Arms for every other culture, Shogun's Blade for
    /// the Japanese one.
    /// </summary>
    public static string RequiredModule(string? culture)
        => string.Equals(culture, JapaneseCulture, StringComparison.OrdinalIgnoreCase)
            ? "ShogunsBlade"
            : ModuleId;

    /// <summary>
    /// Whether the pair's own culture is the one the King's Arms does not
    /// cover, by any key it can be the pair's: the culture, the pack, or the
    /// heritage.
    /// </summary>
    public static bool IsJapaneseCulture(string? cultureKey, string? heritageKey, string? packId = null)
        => IsJapaneseKey(cultureKey) || IsJapaneseKey(packId) || string.Equals(
               heritageKey?.Trim(), "heritage_japonic", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether to ask CK3 for the court's grandeur: where either kind of
    /// royal weapons is asked for, or where the king's guard takes the field
    /// in this engagement.
    /// </summary>
    public static bool NeedsCourt(bool kingsGuard, EngagementKind engagement, bool royalWeapons,
        bool japaneseRoyalWeapons = false)
        => royalWeapons || japaneseRoyalWeapons || kingsGuard && KingsGuardPlan.TakesTheField(engagement);

    /// <summary>
    /// Decides whether the ruler carries royal weapons and at which band.
    /// </summary>
    /// <returns>
    /// A band and a description of why: where the weapons are refused, the
    /// description says why; otherwise it gives the prowess, the court's
    /// reading, the gate and the band that came of them.
    /// </returns>
    public static RoyalWeaponDecision Decide(bool enabled, bool contentAvailable, bool isRoyalRealm,
        bool isRuler, int? prowess, CourtGrandeur? court, RoyalWeaponGate gate = RoyalWeaponGate.Either,
        RoyalWeaponThresholds? thresholds = null)
    {
        // The checks run in this order, so the reason given is the first that fails.
        if (!enabled) return None("Royal weapons is switched off");
        // Content is validated before anything is granted.
        if (!contentAvailable) return None("royal weapon content is not validated and loaded");
        if (!isRoyalRealm) return None("only a known kingdom or empire sponsors royal weapons");
        if (!isRuler) return None("only the king or emperor carries royal weapons, not the champions");

        // A null setting means the defaults. Out-of-window settings are clamped here too, not only
        // where they are entered.
        var bar = (thresholds ?? RoyalWeaponThresholds.Default).Clamped();
        // A comparison with a null prowess is false, so an unread prowess gives no band from the
        // field.
        var byField = prowess >= bar.FinestProwess
            ? RoyalWeaponBand.Finest
            : prowess >= bar.EliteProwess
                ? RoyalWeaponBand.Elite
                : RoyalWeaponBand.Unknown;
        // Only a court actually read counts. Any other kind, or a null court, gives no band from
        // the court.
        var byCourt = court?.Kind != CourtGrandeurKind.Read
            ? RoyalWeaponBand.Unknown
            : court!.Level >= bar.FinestCourt
                ? RoyalWeaponBand.Finest
                : court.Level >= bar.EliteCourt ? RoyalWeaponBand.Elite : RoyalWeaponBand.Unknown;
        // Min and Max compare the enum's underlying values. Both and Either work only while
        // Unknown sits below Elite and Elite below Finest. With the defaults, prowess 45 (Elite,
        // 40 to 49) and court 10 (Finest, 10 and up) give Elite under Both and Finest under
        // Either.
        var band = gate switch
        {
            RoyalWeaponGate.Prowess => byField,
            RoyalWeaponGate.Court => byCourt,
            RoyalWeaponGate.Both => (RoyalWeaponBand)Math.Min((int)byField, (int)byCourt),
            RoyalWeaponGate.Either => (RoyalWeaponBand)Math.Max((int)byField, (int)byCourt),
            _ => RoyalWeaponBand.Unknown,
        };
        // The text gives the raw readings, not the bands, so the log shows what the thresholds
        // were compared against.
        var why = $"prowess {(prowess is int p ? p.ToString() : "unread")}; court "
                  + (court?.Kind == CourtGrandeurKind.Read
                      ? $"level {court!.Level}{(court.InGrace ? " held through grace" : string.Empty)}"
                      : "unavailable")
                  + $"; {gate.ToString().ToLowerInvariant()} gate: "
                  + (band == RoyalWeaponBand.Unknown ? "ordinary weapons" : band.ToString().ToLowerInvariant());
        return new RoyalWeaponDecision(band, why);
    }

    /// <summary>
    /// A refusal carries the same band as falling short of every threshold, so Eligible is false
    /// either way.
    /// </summary>
    static RoyalWeaponDecision None(string why) => new(RoyalWeaponBand.Unknown, why);

    /// <summary>
    /// Keys are trimmed and compared regardless of case, so " Japanese " matches.
    /// </summary>
    internal static bool IsJapaneseKey(string? key)
        => string.Equals(key?.Trim(), JapaneseCulture, StringComparison.OrdinalIgnoreCase)
           || string.Equals(key?.Trim(), "ryukyuan", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// One catalogued royal weapon: the module's own item id, the culture it
/// represents, the role it fits, the year from which it may be carried, the
/// lowest band that may carry it, and whether it may be carried mounted.
/// </summary>
public sealed record RoyalWeaponEntry(
    string ItemId,
    string Culture,
    RoyalWeaponRole Role,
    int MinYear,
    RoyalWeaponBand MinBand = RoyalWeaponBand.Elite,
    bool AllowMounted = false);

/// <summary>
/// The operator's two doors for the royal-weapons awards
/// (<see cref="RoyalWeapons.Decide"/>): the prowess and the court grandeur at
/// which the Elite ones turn on; the finest ones turn on a fixed step above
/// each. Both can be lowered, down to <see cref="LowestEliteProwess"/> and
/// <see cref="LowestEliteCourt"/>, but not raised above the defaults.
/// </summary>
/// <param name="EliteProwess">CK3 prowess at which royal weapons turn on.</param>
/// <param name="EliteCourt">CK3 court grandeur at which royal weapons turn on.</param>
public sealed record RoyalWeaponThresholds(int EliteProwess, int EliteCourt)
{
    /// <summary>The defaults: prowess 40 and court grandeur 9.</summary>
    public static RoyalWeaponThresholds Default { get; } = new(40, 9);

    /// <summary>Full skill: the prowess at which the finest ones turn on too.</summary>
    public int FinestProwess => EliteProwess + FinestProwessAbove;

    /// <summary>The first court-grandeur band of the finest royal weapons.</summary>
    public int FinestCourt => EliteCourt + 1;

    /// <summary>How far above its own elite mark full skill sits.</summary>
    public const int FinestProwessAbove = 10;

    /// <summary>How far above its own elite mark the finest court grandeur sits.</summary>
    public const int FinestCourtAbove = 1;

    /// <summary>The lowest elite prowess an operator can set.</summary>
    public const int LowestEliteProwess = 25;

    /// <summary>The lowest elite court grandeur an operator can set.</summary>
    public const int LowestEliteCourt = 7;

    /// <summary>
    /// The window is 25 to 40: 50 becomes 40, and 10 becomes 25.
    /// </summary>
    public static int ClampProwess(int elite)
        => Math.Max(LowestEliteProwess, Math.Min(elite, Default.EliteProwess));

    /// <summary>
    /// The window is 7 to 9: 12 becomes 9, and 3 becomes 7.
    /// </summary>
    public static int ClampCourt(int elite)
        => Math.Max(LowestEliteCourt, Math.Min(elite, Default.EliteCourt));

    /// <summary>The thresholds held within the allowed window: no lower than the lowest, no higher than the defaults.</summary>
    public RoyalWeaponThresholds Clamped() => new(ClampProwess(EliteProwess), ClampCourt(EliteCourt));

    /// <summary>
    /// The operator's own rule in words, for the launch's log.
    /// </summary>
    public string Sentence()
        => $"Prowess {EliteProwess} or court grandeur {EliteCourt} unlocks the royal selection; "
           + $"prowess {FinestProwess} or grandeur {FinestCourt} unlocks the finest selection.";
}

/// <summary>
/// The band is Unknown both when refused and when under every threshold. Why tells the two apart.
/// </summary>
public sealed record RoyalWeaponDecision(RoyalWeaponBand Band, string Why)
{
    /// <summary>Whether the character carries royal weapons at any band.</summary>
    public bool Eligible => Band != RoyalWeaponBand.Unknown;
}
