/*
 * Describes a duel request as an immutable record. Only Fatality must be given, and every other
 * option defaults to null, which leaves it unset.
 */
namespace JalleDex.Core.Contract
{
    public sealed record RequestDuel(
        string Fatality,
        bool? AttackerStripped = null,
        bool? DefenderStripped = null,
        bool? Tournament = null,
        RequestRealmBanner HostBanner = null,
        string HostRealm = null,
        bool? Sparring = null,
        bool? WinnerControlsLoser = null,
        bool? Armoured = null)
    {
    }
}
