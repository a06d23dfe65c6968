using JalleDex.Ck3;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// A tab of the edition and the position it comes from.
/// </summary>
public sealed record ShogunateEditionTab(string Id, int From);

/// <summary>
/// The edition's sashimono troops: the position they come from, and the riders
/// and foot among them.
/// </summary>
public sealed record ShogunateEditionSashimono(int From, IReadOnlyList<string> Riders,
    IReadOnlyList<string> Foot);
