/*
 * Builds the captions shown for an army's owner, its commander and a regiment's knight by passing
 * their name parts to Ck3Character.Style. The culture table chooses the name order, and the
 * nickname table decides whether a nickname comes before the name. Either table may be null, and
 * Bare uses neither.
 */
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Turns a game's own words for a person into the caption the game would show:
/// cultural name order, and a nickname that leads a name instead of following it.
/// </summary>
public sealed class Ck3PersonStyler
{
    private readonly Ck3CultureHeritage? _cultures;
    private readonly Ck3Nicknames? _nicknames;

    public Ck3PersonStyler(Ck3CultureHeritage? cultures, Ck3Nicknames? nicknames)
    {
        _cultures = cultures;
        _nicknames = nicknames;
    }

    public Ck3CultureHeritage? Cultures => _cultures;

    public Ck3Nicknames? Nicknames => _nicknames;

    /// <summary>Styles with the default name order and no leading nicknames.</summary>
    public static readonly Ck3PersonStyler Bare = new(null, null);

    public static Ck3PersonStyler Load(Ck3Files files) =>
        new(Ck3CultureHeritage.Load(files), Ck3Nicknames.Load(files));

    /// <summary>
    /// Each of the army's own owner fields is used when present and falls back on its own to the
    /// side ruler's identity. OwnerOf and OwnerHonorific have no fallback.
    /// </summary>
    public string Owner(LiveSide side, LiveArmy army)
    {
        LiveSideIdentity? identity = LiveSideRuler.IdentityFor(side, army);
        return Style(
            army.OwnerName ?? identity?.Name,
            army.OwnerOf,
            army.OwnerHonorific,
            army.OwnerNickname ?? identity?.Nickname,
            army.OwnerHouse ?? identity?.House,
            army.OwnerDynasty ?? identity?.Dynasty,
            army.OwnerCultureKey ?? identity?.CultureKey,
            army.OwnerNicknameKey ?? identity?.NicknameKey);
    }

    public string Commander(LiveArmy army) =>
        Style(army.CommanderName, army.CommanderOf, army.CommanderHonorific, army.CommanderNickname,
            army.CommanderHouse, army.CommanderDynasty, army.CommanderCultureKey, army.CommanderNicknameKey);

    public string Knight(LiveRegiment regiment) =>
        Style(regiment.KnightName, regiment.KnightOf, regiment.KnightHonorific, regiment.KnightNickname,
            regiment.KnightHouse, regiment.KnightDynasty, regiment.KnightCultureKey, regiment.KnightNicknameKey);

    /// <summary>
    /// A missing name is shown as "?". A missing table, or a null answer from it, gives the default
    /// name order and a nickname that does not lead.
    /// </summary>
    private string Style(string? name, string? of, string? honorific, string? nickname, string? house,
        string? dynasty, string? cultureKey, string? nicknameKey) =>
        Ck3Character.Style(name ?? "?", honorific, nickname, of, house, dynasty,
            _cultures?.NameOrderOf(cultureKey) ?? Ck3NameOrder.Default,
            _nicknames?.IsPrefix(nicknameKey) ?? false);
}
