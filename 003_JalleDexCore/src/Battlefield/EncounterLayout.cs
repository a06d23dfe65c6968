namespace JalleDex.Core.Battlefield;

/// <summary>
/// What one row of EncounterLayout.csv says about how an encounter is fought.
///
/// Two of these have to agree for the game to use an arrangement the edition wrote:
/// RetinueHost's Harmony patch reads the spreadsheet, and the shipped fallback
/// (ShippedArrangementCatalog) reads the same lines as literal tables — the one that
/// arrives when the addon's folder is missing or will not parse, which is exactly when
/// nothing can be said about the spreadsheet's upkeep. They are two parsers of one file,
/// and every consequence here is reached through a specific corner of that file: a line
/// with own columns before the RegimentFile header, cells filled out to the length of the
/// header's, every parallel list in a row the same length, and a suited range — all of
/// whose consequences
/// were checked on the line of the spreadsheet they belong to (31) before they got here, so the
/// rest of them sit where a test can see all 36:
///
///   – environment: WallSplit.Applies' line — which army's side of the ground changes mean
///     the arrangement does not apply at all (UnitPlacement.AppliesToThisEncounter).
///   – qualification: the role an entry-point slot has to have been written as at all —
///     contested ground spawns its men everywhere alike, so the arrangement can say
///     nothing about which side any of them arrive on.
///   – archery / groupMelee / joust: the three kinds of encounter excluded outright.
///   – twoFighters: which line of the freeform fight a regiment of the placements belongs
///     to. Without one nobody here ever stood, so matching one would keep ground away
///     from a line the arrangement never gave anyone.
///   – minYear / maxYear: the encounter's calendar year standing between the two the line
///     is limited to; one endpoint filled and the other not leaves that side open, a year
///     falling between the range's two pairs of side columns has neither of those two to
///     fill out.
///
/// Every entry the spreadsheet holds (36) also has to change nothing when set beside a row every
/// one of those tests passes (ArrangementTableProperties), so the header's own order
/// reaches behaviour too.
/// </summary>
public sealed record EncounterLayout(
    string Id,
    string Qualification,
    string Environment,
    string Era,
    int? MinYear = null,
    int? MaxYear = null,
    bool TwoFighters = true,
    bool GroupMelee = false,
    bool Archery = false,
    bool Joust = false);
