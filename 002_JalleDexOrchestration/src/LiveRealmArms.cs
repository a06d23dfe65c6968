using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using System.Collections.Generic;
using System.Linq;

namespace JalleDex.Orchestration;

/// <summary>
/// The arms a running CK3 shows for a realm's titles, read and ready to translate.
/// </summary>
/// <param name="Titles">
/// The number of landed titles the read swept, from <see cref="BattleReader.LandedTitleKeys"/>.
/// </param>
/// <param name="Arms">
/// The titles CK3 had shown usable arms for, by key; the rest keep their culture banners.
/// </param>
/// <seealso cref="LiveRealmBannerPackBuilder.ReadArms"/>
public sealed record LiveRealmArms(
    int Titles,
    IReadOnlyList<(string Title, LiveCoatOfArms Coat)> Arms);
