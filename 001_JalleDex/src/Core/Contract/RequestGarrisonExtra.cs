using JalleDex.Core.Battlefield;
using JalleDex.Core.Mapping;
namespace JalleDex.Core.Contract;

/// <summary>
/// A single battle's contribution to a campaign's reserve: the <see cref="Kind"/> of men and
/// their <c>Men</c> count. <c>PlainLevies</c> optionally overrides the resolver used for the plain
/// levy cohort, and <c>PlainLevyYear</c> optionally pins the levy year for that override.
/// </summary>
public sealed record RequestGarrisonExtra(
    int Men,
    ExtraGarrisonMen Kind,
    TroopResolver? PlainLevies = null,
    int? PlainLevyYear = null);
