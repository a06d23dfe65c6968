/*
 * Arms catches on code sites, reads caught sites back, and clears them.
 */
using System.Collections.Generic;

namespace JalleDex.Ck3.Agent;

public interface ICatchPort
{
    bool Arm(IReadOnlyList<Ck3CodeSite> sites, out string problem);

    IReadOnlyList<CatchSite> Read(out string problem);

    bool Clear(out string problem);
}
