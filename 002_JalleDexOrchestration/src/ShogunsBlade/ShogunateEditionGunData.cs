/*
 * Groups one result: a Carried flag, element lists for usage sets, movement sets, actions and
 * sounds, name lists, and a report.
 */
using System.Collections.Generic;

namespace JalleDex.Orchestration.ShogunsBlade;

internal sealed record ShogunateEditionGunData(
    bool Carried, List<EtElement> UsageSets, List<EtElement> FullMovementSets,
    List<EtElement> MovementSets, List<EtElement> ActionTypes, List<EtElement> ActionSets,
    List<EtElement> Sounds, List<string> Clips, List<string> Particles, List<string> Wavs, PyDict Report);
