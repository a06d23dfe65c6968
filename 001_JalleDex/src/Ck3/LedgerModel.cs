namespace JalleDex.Ck3;

/// <summary>
/// One row of a battle ledger: the request it belongs to, which kind of row it
/// is, the side it stands in, its handle, its address if known, and its full
/// strength.
/// </summary>
public sealed record LedgerSubject(
    string RequestId,
    LedgerRowKind Kind,
    int SideIndex,
    int Handle,
    long? Address,
    long FullStrength);

/// <summary>
/// A baseline reading for one ledger row: the row, the address read, the kill
/// and dead values, and the reason when the reading was refused.
/// </summary>
public sealed record LedgerBaseline(
    LedgerSubject Subject,
    long? Address,
    long? Kill,
    long? Dead,
    string Refusal);
