using System.Collections.Generic;
using JalleDex.Core.Contract;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Mapping;

/// <summary>
///     One trait set: the trait it grants, the conditions under which it holds, and the pieces
///     it dresses the person in.
/// </summary>
public sealed record TraitSet(
    string Name,
    TraitConditions When,
    IReadOnlyList<IReadOnlyList<KeyValuePair<string, string>>> Kits,       // named kits: one alternative each
    IReadOnlyList<KeyValuePair<string, IReadOnlyList<string>>> Pieces,     // per-slot pick when there is no kit
    IReadOnlyCollection<string> WhereEmpty,      // slots whose pieces are sent where-empty
    IReadOnlyCollection<string> WhereItHolds);   // slots whose pieces are sent where-it-holds;
                                                 // any other slot carries no rule
