/*
 * Holds what one edition run gathers for stamping: thirteen init-only properties, set once by the
 * constructor and read back positionally by Deconstruct, so a caller can build a stamp and unpack
 * it with a tuple pattern.
 */
namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// Everything the edition's run says, read once and carried to the stamping step. The module
/// files travel as bytes, not as parsed trees.
/// </summary>
public sealed record ShogunateEditionStamp
{
    /// <summary>
    /// The parameters share the property names exactly, so each assignment below needs this. to
    /// tell the property from the parameter of the same name.
    /// </summary>
    public ShogunateEditionStamp(
        IReadOnlyList<string> Lock,
        IReadOnlyList<string> Policy,
        IReadOnlyList<string> Roster,
        IReadOnlyList<string> SoundsLock,
        IReadOnlyList<string> ArmourPolicy,
        IReadOnlyList<string> TemplateIds,
        IReadOnlyList<string> Tabs,
        byte[] SubModule,
        byte[] Credits,
        string MadeFrom,
        IReadOnlyList<string> DreamsOfLegendsLock,
        IReadOnlyList<string> DreamsOfLegendsRoster,
        byte[] DreamsOfLegendsCredits)
    {
        // The lists and byte arrays are stored as the references passed in, so a caller that later
        // changes one of those arrays changes this stamp too.
        this.Lock = Lock;
        this.Policy = Policy;
        this.Roster = Roster;
        this.SoundsLock = SoundsLock;
        this.ArmourPolicy = ArmourPolicy;
        this.TemplateIds = TemplateIds;
        this.Tabs = Tabs;
        this.SubModule = SubModule;
        this.Credits = Credits;
        this.MadeFrom = MadeFrom;
        this.DreamsOfLegendsLock = DreamsOfLegendsLock;
        this.DreamsOfLegendsRoster = DreamsOfLegendsRoster;
        this.DreamsOfLegendsCredits = DreamsOfLegendsCredits;
    }

    /// <summary>
    /// Because this is a record, its generated equality compares these properties with their own
    /// Equals, so two stamps holding byte arrays with the same contents but separate instances
    /// count as different.
    /// </summary>
    public IReadOnlyList<string> Lock { get; init; }
    public IReadOnlyList<string> Policy { get; init; }
    public IReadOnlyList<string> Roster { get; init; }
    public IReadOnlyList<string> SoundsLock { get; init; }
    public IReadOnlyList<string> ArmourPolicy { get; init; }
    public IReadOnlyList<string> TemplateIds { get; init; }
    public IReadOnlyList<string> Tabs { get; init; }
    public byte[] SubModule { get; init; }
    public byte[] Credits { get; init; }
    public string MadeFrom { get; init; }
    public IReadOnlyList<string> DreamsOfLegendsLock { get; init; }
    public IReadOnlyList<string> DreamsOfLegendsRoster { get; init; }
    public byte[] DreamsOfLegendsCredits { get; init; }

    /// <summary>
    /// The outputs come in the constructor's order, so a new property has to go at the same
    /// position in both, or callers that unpack a stamp positionally get their values shifted.
    /// </summary>
    public void Deconstruct(
        out IReadOnlyList<string> Lock,
        out IReadOnlyList<string> Policy,
        out IReadOnlyList<string> Roster,
        out IReadOnlyList<string> SoundsLock,
        out IReadOnlyList<string> ArmourPolicy,
        out IReadOnlyList<string> TemplateIds,
        out IReadOnlyList<string> Tabs,
        out byte[] SubModule,
        out byte[] Credits,
        out string MadeFrom,
        out IReadOnlyList<string> DreamsOfLegendsLock,
        out IReadOnlyList<string> DreamsOfLegendsRoster,
        out byte[] DreamsOfLegendsCredits)
    {
        Lock = this.Lock;
        Policy = this.Policy;
        Roster = this.Roster;
        SoundsLock = this.SoundsLock;
        ArmourPolicy = this.ArmourPolicy;
        TemplateIds = this.TemplateIds;
        Tabs = this.Tabs;
        SubModule = this.SubModule;
        Credits = this.Credits;
        MadeFrom = this.MadeFrom;
        DreamsOfLegendsLock = this.DreamsOfLegendsLock;
        DreamsOfLegendsRoster = this.DreamsOfLegendsRoster;
        DreamsOfLegendsCredits = this.DreamsOfLegendsCredits;
    }
}
