using JalleDex.Core.Contract;

namespace JalleDex.Core.Ck3;

/// <summary> The two sides of a war as the save's own ledger holds them: each a list of battle-side handles, leader first. </summary>
public sealed record Ck3WarSides(IReadOnlyList<int> First, IReadOnlyList<int> Second, string?                                 Name = null, Ck3WarLedger?        Ledger      = null, IReadOnlyDictionary<int, int>?                 Lieges = null,
                                 IReadOnlyDictionary<int, int>?  StandsFor        = null, bool GreatHolyWar = false)
{
    /// <summary>
    ///     Pairs of handles, one from each list, taken in order of how far up both lists they sit together, skipping
    ///     pairs where both handles are the same.
    /// </summary>
    public static IEnumerable<(int First, int Second)> LiegePairs(IReadOnlyList<int> first, IReadOnlyList<int> second)
    {
        // climbed is the sum of the two indices, so pairs nearer both leaders come first; starting
        // at 1 never pairs the two leaders. With counts 2 and 3 the sums run 1 to 3, and sum 1
        // gives (first[0], second[1]) then (first[1], second[0]).
        for (int climbed = 1; climbed <= first.Count + second.Count - 2; climbed++)
        {
            for (int up = 0; up <= climbed; up++)
            {
                int across = climbed - up;
                // Indices past either list's end are skipped here rather than by the loop bounds.
                if (up < first.Count && across < second.Count && first[up] != second[across])
                    yield return (first[up], second[across]);
            }
        }
    }

    /// <summary> Whether the battle counts as it stands: true when no character stands in for another. </summary>
    public bool Ck3CountsTheBattle => StandsFor is not { Count: > 0 };

    /// <summary> The character who stands for the given one, or the character itself when nobody does. </summary>
    public int ParticipantFor(int character)
        => StandsFor is not null && StandsFor.TryGetValue(character, out int participant) ? participant : character;

    /// <summary>
    ///     The war as the save's war-steward keeps it - the two sides, with each realm's banner, title, liege and
    ///     ledger figures - where nameOf turns a handle into the realm name; <see langword="null"/> for a war without a
    ///     name or with an empty side.
    /// </summary>
    public RequestWar? InWords(Func<int, string> nameOf, Func<int, RequestRealmBanner?>? bannerOf = null, Func<int, SideRealmName?>? realmOf = null)
    {
        // Checked before the name, so a null nameOf throws even for a war without a name.
        ArgumentNullException.ThrowIfNull(nameOf);
        if (string.IsNullOrWhiteSpace(Name))
            return null;

        var first  = Roster(First, Ledger?.Attackers);
        var second = Roster(Second, Ledger?.Defenders);
        if (first.Count == 0 || second.Count == 0)
            return null;

        return new RequestWar(Name.Trim(), first, second, Ledger?.InWords(), GreatHolyWar ? true : null);

        // The realms on one side, one per name, with banner, title, liege and ledger figures merged.
        List<RequestWarRealm> Roster(IReadOnlyList<int> side, Ck3WarSideLedger? ledger)
        {
            var realms = new List<RequestWarRealm>();
            // A null side counts as empty, which makes InWords return null.
            foreach (int handle in side ?? [])
            {
                string? name = nameOf(handle)?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                RequestRealmBanner? banner       = bannerOf?.Invoke(handle);
                SideRealmName?      realm        = realmOf?.Invoke(handle);
                string?             title        = string.IsNullOrWhiteSpace(realm?.TitleKey) ? null : realm.TitleKey;
                Ck3WarParticipant?  participant  = ledger?.Participants.FirstOrDefault(p => p.Handle == handle);
                string?             liegeName = Lieges is not null && Lieges.TryGetValue(handle, out int liege) ? nameOf(liege)?.Trim() : null;
                // A liege with the same name as the realm itself is dropped.
                if (string.IsNullOrWhiteSpace(liegeName) || string.Equals(liegeName, name, StringComparison.Ordinal))
                    liegeName = null;

                // Handles that share a name merge into the first entry. Its liege stays, a missing
                // banner or title is filled in, and ledger figures add up: contributions 5 and 3
                // give 8.
                int roster = realms.FindIndex(r => string.Equals(r.Name, name, StringComparison.Ordinal));
                if (roster < 0)
                    realms.Add(new RequestWarRealm(name, banner, title, title is null ? null : realm?.Tier, liegeName, participant?.Contribution, participant?.BattleLosses));
                else
                {
                    if (realms[roster].Banner is null && banner is not null)
                        realms[roster] = realms[roster] with { Banner = banner };
                    if (realms[roster].TitleKey is null && title is not null)
                        realms[roster] = realms[roster] with { TitleKey = title, Tier = realm?.Tier };
                    if (participant is not null)
                        realms[roster] = realms[roster] with
                        {
                            Contribution = (realms[roster].Contribution ?? 0) + participant.Contribution,
                            BattleLosses = (realms[roster].BattleLosses ?? 0) + participant.BattleLosses
                        };
                }
            }
            return realms;
        }
    }

    /// <summary> The leader - the first handle - of the side that holds the member; <see langword="null"/> when neither side does. </summary>
    public int? LeaderOf(int member)
    {
        // First is searched before Second, so a handle on both sides gets First's leader.
        foreach (var side in new[] { First, Second })
            if (side is { Count: > 0 } && side.Contains(member))
                return side[0];
        return null;
    }
}
