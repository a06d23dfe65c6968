using JalleDex.Core;
using System.Collections.Generic;

namespace JalleDex.Orchestration;

/// <summary>
/// What reading the running CK3 about one player realm, and translating what it shows, produced.
/// </summary>
/// <param name="Titles">
/// The landed titles the read swept, from <see cref="BattleReader.LandedTitleKeys"/>.
/// </param>
/// <param name="Read">
/// The titles CK3 had shown usable arms for; the rest keep their culture banners.
/// </param>
/// <param name="Translated">
/// The titles whose arms could be drawn with Bannerlord's banners and were saved in the pack.
/// Zero when no pack was saved.
/// </param>
/// <param name="Issues">What would explain an unexpected result.</param>
public sealed record LiveRealmBannerBuildResult(
    int Titles, int Read, int Translated, IReadOnlyList<Issue> Issues)
{
    /// <summary>
    /// <see langword="true"/> exactly when a pack was saved.
    /// </summary>
    public bool Succeeded => Translated > 0;
}
