using System.Collections.Generic;

namespace JalleDex.Core.Contract
{
    /// <summary>
    /// A tournament archery event: its entrants and the host's banner and realm.
    /// </summary>
    public sealed record RequestArchery(
        IReadOnlyList<RequestHero> Entrants,
        RequestRealmBanner HostBanner = null,
        string HostRealm = null);

    /// <summary>
    /// One archer's score in an archery event.
    /// </summary>
    /// <param name="Points">
    /// The points the archer was ranked on. Null when the record carried no points.
    /// </param>
    /// <param name="ShootOffScores">
    /// The shoot-off scores, in the order they were shot.
    /// </param>
    public sealed record ArcheryScore(
        string HeroId, int? Points,
        IReadOnlyList<int> ShootOffScores)
    {
        /// <summary>
        /// Seconds to the last recorded shot, or null where none was recorded.
        /// </summary>
        public float? ShootingSeconds { get; init; }
    }

    /// <summary>
    /// What went back after an archery event: every entrant's score.
    /// </summary>
    public sealed record ArcheryResult(IReadOnlyList<ArcheryScore> Scores);
}
