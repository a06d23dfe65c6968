using System.Collections.Generic;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Mapping;

/// <summary>
///     The culture and heritage a side fights as.
/// </summary>
public sealed record FightsAs(
    string Culture,
    string Heritage);

/// <summary>
///     A person's condition-bearing identity: one record carried through the trait sets, so
///     no long argument list is needed.
/// </summary>
public sealed record TraitPerson(
    int Prowess,
    bool? Female,                        // null when unknown
    IReadOnlyCollection<string> Traits,  // may be null
    string Religion,                     // CK3 religion key; null when undeclared
    bool SideCommander,
    string Government,
    string Seed);                        // a stable caller-supplied string; the same seed is the
    //                                     same person, so the same kit
