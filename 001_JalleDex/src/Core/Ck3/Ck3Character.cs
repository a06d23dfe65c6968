using JalleDex.Core.Contract;

namespace JalleDex.Core.Ck3;

/// <summary>
/// One character on a battle side: the parts its name is composed from
/// (given name, honorific, nickname, house, dynasty, place), its stats and
/// traits, and the character sheet it carries.
/// </summary>
public sealed record Ck3Character(
    string Name,
    int? Prowess,
    bool? Female = null,
    string? Nickname = null,
    string Of = "",
    string Honorific = "",
    bool? Landed = null,
    int? Handle = null,
    string? House = null,
    string? Dynasty = null,
    Ck3NameOrder NameOrder = Ck3NameOrder.Default,
    bool NicknameIsPrefix = false,
    int? Martial = null,
    int? WoundRank = null,
    IReadOnlyList<string>? Maimings = null,
    int? RealmIndex = null,
    bool CommandsTheSide = false,
    int? Age = null,
    IReadOnlyList<string>? Traits = null,
    RequestCharacterSheet? Sheet = null,
    string? CultureKey = null,
    string? Religion = null,
    string? DynastyNameKey = null)
{
    /// <summary>
    /// The composed display name, e.g. "Name", "Name 'Nick'", "Name of Place",
    /// or "Name 'Nick' of Place" with the default ordering. Other orderings
    /// (see <see cref="Ck3NameOrder"/>) put the dynasty before the given name.
    /// </summary>
    public string Styled => Style(Name, Honorific, Nickname, Of, House, Dynasty, NameOrder, NicknameIsPrefix);

    /// <summary>
    /// Picks the slot template per ordering, per presence of a place and per
    /// kind of nickname (quoted after the name, or standing before it as a
    /// prefix), then fills the slots and collapses the spacing.
    /// </summary>
    public static string Style(string name, string honorific, string nickname, string of, string? house = null,
        string? dynasty = null, Ck3NameOrder order = Ck3NameOrder.Default, bool nicknameIsPrefix = false)
    {
        // A whitespace-only place still picks a template with $OF$, and Fill then blanks it. A
        // whitespace-only nickname counts as no nickname.
        bool hasOf = !string.IsNullOrEmpty(of), byname = !string.IsNullOrWhiteSpace(nickname);
        // The prefix flag is ignored when there is no nickname, so the plain template for that
        // case is used.
        bool prefix = byname && nicknameIsPrefix;
        bool reordered = order != Ck3NameOrder.Default;
        // Arms are tried in order, so an arm with a wildcard for the nickname is reached only when
        // a nickname exists.
        var template = (reordered, hasOf, byname, prefix) switch
        {
            (true, true, false, _) => "$TIER$ $DYNASTY$ $NAME$ $OF$",
            (true, true, _, false) => "$TIER$ $DYNASTY$ $NAME$ '$NICK$' $OF$",
            (true, true, _, _)     => "$TIER$ $NICK$ $DYNASTY$ $NAME$ $OF$",

            (true, _, false, _) => "$DYNASTY$ $NAME$",
            (true, _, _, false) => "$DYNASTY$ $NAME$ '$NICK$'",
            (true, _, _, _)     => "$DYNASTY$ $NICK$ $NAME$",

            (_, true, false, _) => "$TIER$ $NAME$ $OF$",
            (_, true, _, false) => "$TIER$ $NAME$ '$NICK$' $OF$",
            (_, true, _, _)     => "$TIER$ $NICK$ $NAME$ $HOUSE$ $OF$",

            (_, _, false, _) => "$NAME$ $HOUSE$",
            (_, _, _, false) => "$NAME$ '$NICK$' $HOUSE$",
            (_, _, _, _)     => "$NICK$ $NAME$ $HOUSE$",
        };
        return Fill(template,
            ("$TIER$", honorific),
            ("$NICK$", nickname),
            ("$DYNASTY$", dynasty),
            ("$NAME$", name),
            ("$HOUSE$", house),
            ("$OF$", of));
    }

    private static string Fill(string template, params (string Slot, string? Text)[] slots)
    {
        var line = template;
        foreach (var slot in slots)
        {
            // Null or blank text becomes empty and other text is trimmed, so padding in a part
            // cannot add spaces.
            var text = string.IsNullOrWhiteSpace(slot.Text) ? "" : slot.Text.Trim();
            // An empty nickname removes the slot along with its quotes, so no stray '' is left in
            // the line.
            line = slot.Slot == "$NICK$" && text.Length == 0
                ? line.Replace("'$NICK$'", "")
                : line.Replace(slot.Slot, text);
        }

        // Empty slots leave doubled or edge spaces, and splitting then rejoining collapses them.
        // For example, "$NAME$ $HOUSE$" with no house becomes "Name " and then "Name".
        return string.Join(' ', line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
