using JalleDex.Core.Contract;

namespace JalleDex.Core.Ck3;

/// <summary>
/// One <c>landed_titles</c> declaration (an empire or kingdom) and its
/// holder, reduced to what the plug-in needs: the ruler, who they are
/// styled as, and the armies their title maintains. A CK3 army is
/// sovereign property rather than a per-county levy, so its size is
/// already the realm total.
/// </summary>
/// <param name="RulerName">The ruler's name, empty when the holder's
/// history omits it for a dynasty not yet in the save.</param>
/// <param name="CultureName">The CK3 culture's display name, matched
/// against Knightly Decree's culture library via its alias map.</param>
/// <param name="CultureId">The culture's id in the save, stable
/// even when a mod rebrands the display name or adds a tradition stack.
/// Preferred over the name when present.</param>
/// <param name="FaithName">The CK3 faith's display name, used to pick
/// the request's religion class.</param>
/// <param name="FaithKey">The CK3 faith's identifier, for fixed doctrine
/// and faith-specific behaviour such as Muslim honorifics.</param>
/// <param name="HeritageKey">The CK3 heritage identifier of the ruler's
/// culture.</param>
/// <param name="Armies">The armies the realm's titles maintain.</param>
/// <param name="CultureKey">Internal culture identifier used by KD for
/// provenance lookups. Null when unavailable.</param>
/// <param name="RulerOf">The full title of the ruler's own liege, as
/// this title styles the ruler. "of Spain" for a king whose liege is
/// a pretender empire named Spain.</param>
/// <param name="RulerHonorific">CK3's dynasty-specific honorific (Mac,
/// O', al-, the styled "Mc" prefix). When non-empty, KD should
/// render this instead of applying its culture-level auto-prefix
/// rules. Empty for dynasties without a cosmetic honorific.</param>
/// <param name="RulerNickname">CK3's character nickname for the ruler,
/// e.g. "the Great" for a monarch who earned it. Null when the ruler
/// carries no nickname.</param>
/// <param name="RulerHouse">CK3's noble house the ruler belongs to, as
/// a dynasty-level noun phrase ("the Fitzgerald house"). Null when
/// CK3 has not authored one.</param>
/// <param name="RulerDynasty">CK3's family name for the ruler when the
/// dynasty has one set. Null for cadet dynasties with no proper
/// family name.</param>
/// <param name="RulerNameOrder">CK3's <c>name_order</c> for the ruler:
/// the ordering of given name, dynasty, and nickname that style scripts
/// render with. Defaults to <see cref="Ck3NameOrder.Default"/>.</param>
/// <param name="RulerNicknameIsPrefix">CK3's <c>nickname_prefix</c> for
/// the ruler: when true and the ruler has a nickname, the nickname is
/// rendered in front of the name.</param>
/// <param name="RealmName">Styled English realm name as CK3 renders it
/// ("Sveonacht", "West Francia"). Null when the request does not carry it,
/// in which case <see cref="RulerOf"/> is used instead.</param>
/// <param name="OwnerHandle">The new owner's CK3 in-game handle for a
/// transfer. Null where a request type carries no owner at all, and on
/// deserialisation paths that predate the field.</param>
/// <param name="LevySources">The counties the realm's levy will eventually
/// be drawn from: the realm's own demesne plus each vassal's capital county.
/// Null when the sender does not report them.</param>
/// <param name="CourtGrandeur">How much CK3 counts the court as established.
/// Null when the sender omitted the field.</param>
/// <param name="Government">CK3's <c>government_mechanic</c>, the family a
/// ruler's government specialises. Null before a version of the plug-in that
/// reports it.</param>
/// <param name="Knights">The ruler's household knights. Null before a version
/// of the plug-in that reports it.</param>
/// <param name="ArmsKey">CK3's <c>coa_id</c> for the title's coat of arms.
/// Null or empty when CK3 has no block for the title or the reader could not
/// resolve it.</param>
/// <param name="Lowborn">Whether the holder is lowborn. Null before a version
/// of the plug-in that reports it.</param>
/// <param name="PrimaryHeirHandle">The CK3 in-game handle of the realm's
/// primary heir: the character the realm's own title falls to when the ruler
/// dies. Null when the realm has no heir CK3 counts.</param>
public sealed record Ck3Realm(
    string RulerName,
    string CultureName,
    string CultureId,
    string FaithName,
    string FaithKey,
    string HeritageKey,
    IReadOnlyList<Ck3Army> Armies,
    string? CultureKey = null,
    string RulerOf = "",
    string RulerHonorific = "",
    string? RulerNickname = null,
    string? RulerHouse = null,
    string? RulerDynasty = null,
    Ck3NameOrder RulerNameOrder = Ck3NameOrder.Default,
    bool RulerNicknameIsPrefix = false,
    SideRealmName? RealmName = null,
    int? OwnerHandle = null,
    IReadOnlyList<Ck3LevySource>? LevySources = null,
    CourtGrandeur? CourtGrandeur = null,
    string? Government = null,
    RequestKnightWord? Knights = null,
    string? ArmsKey = null,
    bool? Lowborn = null,
    int? PrimaryHeirHandle = null)
{
    /// <summary>CK3's dynasty <c>name</c> key when it is not freeform: a
    /// vanilla dynasty name localisation key such as <c>dynn_Orange_Tree</c>.
    /// Null for freeform dynasty names.</summary>
    public string? RulerDynastyNameKey { get; init; }

    /// <summary>The realm's standing army: the sum of every title's army.
    /// CK3 keeps the army on the title, not on the holder, so a trade
    /// moves it untouched; here many armies may moreover stand behind
    /// one ruler, since titles with the same liege act together.</summary>
    public int Size => Armies.Sum(a => a.Size);

    /// <summary>RulerName after CK3's <c>{nickname_prefix} {name_order}
    /// {dynasty} {house}</c> rule, through the same
    /// <see cref="Ck3Character.Style"/> the player render path uses. The
    /// order is the realm's <see cref="RulerNameOrder"/>; the house and
    /// dynasty render for orders that display them.</summary>
    public string RulerStyled => Ck3Character.Style(
        RulerName, RulerHonorific, RulerNickname, RulerOf, RulerHouse, RulerDynasty,
        RulerNameOrder, RulerNicknameIsPrefix);
}
