/*
 * Pairs two intro champions with duel terms and an optional host banner, realm and heading.
 */
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;

public sealed record IntroDuelCard(
    IntroChampion Yours,
    IntroChampion Theirs,
    string Terms,
    RequestRealmBanner? HostBanner = null,
    string? HostRealm = null,
    string? Heading = null);
