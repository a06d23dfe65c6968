using JalleDex.Core.Ck3;

namespace JalleDex.Core.Writeback;

/// <summary>
/// One report folded down to the two numbers the ledger keeps and the side the battle came out for.
/// </summary>
public sealed record LedgerRow(
    string     RequestId,
    SideRole   Side,
    int        Dead,
    int?       Kills);
