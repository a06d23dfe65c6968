namespace JalleDex.Ck3.Agent;

/// <summary>
/// One site of the catch block as the agent reports it, decoded.
/// <c>Mismatch</c> is set when the bytes at the address were not the ones
/// expected before the site was armed.
/// </summary>
public sealed record CatchSite(
    long Rva,
    bool Armed,
    bool Fired,
    bool Failed,
    ulong Hits,
    ulong Rip,
    ulong[] Registers,
    byte Original,
    bool Mismatch = false)
{
    /// <summary>A captured register by name.</summary>
    public long Of(Register register) => (long)Registers[(int)register];
}
