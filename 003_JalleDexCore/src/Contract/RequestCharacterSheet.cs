/*
 * Carries a character's optional skills, resources and faith for a request.
 */
namespace JalleDex.Core.Contract;

/// <summary>
/// Every member defaults to null, so an omitted value stays distinct from zero.
/// </summary>
public sealed record RequestCharacterSheet( int? Diplomacy = default, int? Martial = default, int? Stewardship = default, int? Intrigue = default, int? Learning = default, int? Dread = default, int? Gold = default, int? Prestige = default, int? Piety = default, string Faith = default )
{
}
