namespace JalleDex.Core.Battlefield;

using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

/// <summary>
/// The champions pasted into the outcome: every champion the battle fielded,
/// and every one it was sent but left out, in order of id.
///
/// A sent champion already among the fielded, or one without an id, is not
/// added again; the rest are entered as serving.
/// </summary>
public static class ResultChampions
{
    public static IReadOnlyList<ResultHero> Everyone(IEnumerable<ResultHero> fielded, IEnumerable<RequestHero> sent)
    {
        if (fielded == null) throw new ArgumentNullException(nameof(fielded));
        if (sent == null) throw new ArgumentNullException(nameof(sent));
        // Null fielded entries are dropped. Fielded champions that share an id are all kept.
        var everyone = fielded.Where(hero => hero != null).ToList();
        var seen = new HashSet<string>(everyone.Select(hero => hero.Id), StringComparer.Ordinal);
        foreach (var hero in sent)
        {
            // seen.Add both tests and records the id. A champion sent twice, or sent after being
            // fielded, is therefore added only once.
            if (hero == null || string.IsNullOrEmpty(hero.Id) || !seen.Add(hero.Id)) continue;
            // An unfielded champion carries no outcome details, only his id, name and the serving
            // state.
            everyone.Add(new ResultHero(hero.Id, hero.Name, HeroState.Serving, null, null, null, false, false, null));
        }

        // OrderBy is stable, so fielded duplicates keep their relative order.
        return everyone.OrderBy(hero => hero.Id, StringComparer.Ordinal).ToList();
    }
}
