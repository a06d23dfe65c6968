/*
 * Computes ContinueShown from build and work states, and declares records that group roster and
 * troop data.
 */
using JalleDex.Ck3;

namespace JalleDex.Orchestration.ShogunsBlade;

public static class ShogunsBladePrologue {
    /// <summary>
    /// True only when the blade is built and nothing is working; if an edition was chosen, that
    /// edition must also be built with shaders prepared, so editionChosen true with shadersPrepared
    /// false gives false.
    /// </summary>
    public static bool ContinueShown(
        ShogunsBladeBuilt shogunsBlade, bool editionChosen, ShogunateEditionBuilt edition,
        bool shadersPrepared, bool working) =>
        shogunsBlade == ShogunsBladeBuilt.Yes && !working &&
        (!editionChosen || edition == ShogunateEditionBuilt.Yes && shadersPrepared);
}
public sealed record ShogunsBladeRosterData(
    string Prefix,
    IReadOnlyList<PyDict> Troops,
    IReadOnlyList<string> ShokuhoIds,
    IReadOnlyList<string> Profiles);
public sealed record ShogunsBladeTroops(
    IReadOnlyList<EtElement> Items,
    IReadOnlyList<EtElement> Troops,
    IReadOnlyDictionary<string, byte[]> Cultures);
