namespace JalleDex.Core.Contract
{
    /// <summary>
    /// A CK3 tournament joust: the host's banner and realm, the bracket identity
    /// the Host forwards, the lance module to stage it with, and whether it is a
    /// sparring bout.
    /// </summary>
    public sealed record RequestJoust(
        RequestRealmBanner HostBanner = null,
        string HostRealm = null,
        RequestJoustIdentity Identity = null,
        string LanceModule = null,
        bool Sparring = false);

    /// <summary>
    /// One tournament joust's bracket identity, as the Host forwards it.
    /// </summary>
    public sealed record RequestJoustIdentity(
        int Activity,
        int PhaseIndex,
        long PhaseDefinition,
        int Round,
        int Venue,
        int EventInstance,
        string EventKey,
        int PlayerHandle,
        int OpponentHandle);

    /// <summary>
    /// One jouster's result - points and how the bout ended for them, and
    /// nothing about casualties.
    /// </summary>
    public sealed record JoustScore(
        string HeroId,
        int Points,
        bool Unhorsed = false,
        bool KnockedOut = false,
        bool Disqualified = false);
}
