/*
 * Builds the localized text pieces of a battle chronicle: where a battle took place, a war's title
 * and sides, what one battle did to the war score, the war's running ledger, a ruler's label and a
 * ruler's lifetime tallies. Every sentence comes from the "Logs" text table for the given
 * language, with named placeholders filled from story data, and numbers use invariant-culture
 * formats. Pieces with no data are left out, and the rest are mostly joined with " · ", so some
 * methods can return an empty string. The class keeps no state of its own, and the records at the
 * end group a ruler's battle entries and totals by dynasty.
 */
using System.Globalization;
using JalleDex.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Orchestration;

public static class ChronicleNarration
{
    /// <summary>
    /// Turns a raw data value into a table key, so "terrain" and " Dense Forest" become
    /// "terrain.dense_forest". A lookup that gives back the key itself counts as a missing entry,
    /// and the untranslated value is shown instead.
    /// </summary>
    public static string Fact(string category, string value, string language)
    {
        var key = category + "." + value.Trim().ToLowerInvariant().Replace(' ', '_');
        var text = DomainText.For("Logs", language).Get(key);
        return text == key ? value : text;
    }

    /// <summary>
    /// Whole numbers get invariant thousands separators, so 12345 becomes "12,345" in every
    /// language.
    /// </summary>
    private static string N(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

    private static string T(string language, string key,
        params (string Name, string Value)[] values) => DomainText.For("Logs", language).Format(key, values);

    /// <summary>
    /// Region takes priority over Place, and Country follows it. OfType drops nulls, so a lone
    /// country still produces a clause. Terrain is left out for duels, and if no clause survives
    /// the text for "no place" is used.
    /// </summary>
    public static string Where(BattleStory story, string language)
    {
        var clauses = new List<string>();

        var region = string.Join(", ", new[] { story.Region ?? story.Place, story.Country }.OfType<string>());
        if (region.Length > 0) clauses.Add(region);

        var field = story.FieldInLanguage(language);
        if (field is not null) clauses.Add(T(language, story.IsSiege ? "story.castle" : "story.field",
            ("name", field)));
        var terrain = story.Terrain;
        if (terrain is not null && !story.IsDuel) clauses.Add(T(language, "chronicle.terrain",
            ("terrain", Fact("terrain", terrain, language))));
        var weather = story.Weather;
        if (weather is not null) clauses.Add(T(language, "chronicle.weather",
            ("weather", Fact("weather", weather, language))));

        return clauses.Count == 0 ? T(language, "chronicle.no_place") : string.Join(" · ", clauses);
    }

    public static string WarName(StoryWar war, int? player, string yourRealm, string language)
    {
        var attack = war.YouAttack;
        // When it is unknown which side you took, the war's bare name is used.
        if (attack is not { } isAttack) return war.Name;
        var yours = isAttack ? war.Attackers : war.Defenders;
        var led = yours.FirstOrDefault();
        // Whether you lead your side is decided by your character handle when any realm on your
        // side lists it, and otherwise by realm name. If neither matches, the result is null. For
        // example, when you attack inside realm B and realm A leads, the result is false.
        bool? yourSide = led is not null && player is { } handle
                && yours.Any(realm => realm.Characters?.Contains(handle) == true)
            ? led.Characters?.Contains(handle) == true
            : led is not null && !string.IsNullOrWhiteSpace(yourRealm)
                && yours.Any(realm => realm.Name == yourRealm) ? led.Name == yourRealm : null;
        // Only a definite false chooses the "join" wording. A null result is worded as if you led.
        return T(language, yourSide == false ? (isAttack ? "war.join_attack" : "war.join_defence")
            : (isAttack ? "war.attack" : "war.defend"), ("name", war.Name), ("leader", led?.Name ?? ""));
    }

    public static string WarSides(StoryWar war, string language)
    {
        // Zero names read as "nobody" and one name stands alone. A, B and C become "before" = "A,
        // B" and "last" = "C" for the table's own final conjunction.
        static string List(IEnumerable<string> names, string language)
        {
            var joinedNames = names.ToList();
            return joinedNames.Count switch
            {
                0 => T(language, "person.nobody"),
                1 => joinedNames[0],
                _ => T(language, "list.last", ("before",
                    string.Join(", ", joinedNames.Take(joinedNames.Count - 1))),
                    ("last", joinedNames[^1])),
            };
        }

    return T(language, "war.sides", ("attackers", List(war.Attackers.Select(realm => realm.Name),
            language)), ("defenders", List(war.Defenders.Select(realm => realm.Name), language)));
    }

    public static string OnTheWar(StoryWar war, bool stillWaiting, string language)
    {
        // No battle credit means the war was not kept. Credit that is still pending reads as
        // waiting or unread, depending on the caller's flag.
        if (war.Battle is not { } credit) return T(language, "war.not_kept");
        if (credit.Waiting) return T(language, stillWaiting ? "war.waiting" : "war.not_read");
        var parts = new List<string>();
        if (credit.WarScore is { } score)
        {
            // The winner is named relative to you when your side is known, and as attackers or
            // defenders otherwise. An unknown winner leaves the name empty, so the score is shown
            // without a side.
            var whoWon = credit.AttackersWon is { } atk
                ? war.YouAttack is { } atkShare
                    ? (atk == atkShare ? T(language, "side.yours") : T(language, "side.theirs"))
                    : (atk ? T(language, "side.attackers") : T(language, "side.defenders"))
                : string.Empty;
            // One decimal is kept and a trailing ".0" is dropped, so 12.34 gives "12.3" and 5.0
            // gives "5".
            var value = Math.Round(score, 1).ToString("0.#", CultureInfo.InvariantCulture);
            parts.Add(whoWon.Length == 0 ? T(language, "war.score", ("score", value))
                : T(language, "war.score_to", ("score", value), ("side", whoWon)));
        }
        // Only positive contributions are listed, largest first.
        parts.AddRange(credit.Shares.Where(share => share.Contribution > 0)
            .OrderByDescending(share => share.Contribution)
            .Select(share => T(language, "war.contribution",
                ("count", N(share.Contribution)), ("name", share.Name))));
        return parts.Count == 0 ? T(language, "war.not_read")
            : T(language, "war.this_battle", ("details", string.Join(" · ", parts)));
    }

    public static string WarBefore(StoryWar war, string language)
    {
        if (war.Ledger is not { } ledger || war.YouAttack is not { } attacking) return string.Empty;
        var yours = attacking ? ledger.Attackers : ledger.Defenders;
        var theirs = attacking ? ledger.Defenders : ledger.Attackers;
        var score = new List<string>();
        // Ledger scores are negated when you defend, so a stored 12 reads "-12". The format always
        // shows the sign, giving "+12", "-12" or "0".
        var sign = attacking ? 1 : -1;
        foreach (var (key, value) in new (string Key, int? Amount)[]
            {("battles", ledger.Score.Battles), ("objectives", ledger.Score.Objectives),
             ("prisoners", ledger.Score.Prisoners), ("occupation", ledger.Score.Occupation),
             ("total", ledger.Score.Total)})
            if (value is { } amount)
                score.Add(T(language, "war.score." + key,
                    ("score", (amount * sign).ToString("+0;-0;0", CultureInfo.InvariantCulture))));

        // Battle and loss totals appear only when both sides pass IsWhole. The ! reads below
        // assume all of those counts are present. Enemy kills are the other side's battle losses,
        // and total battles are both sides' wins added together.
        if (yours.IsWhole() && theirs.IsWhole())
        {
            score.Add(T(language, "war.battle_totals", ("won", N(yours.BattlesWon!.Value)),
                ("total", N(yours.BattlesWon!.Value + theirs.BattlesWon!.Value)),
                ("killed", N(theirs.BattleLosses!.Value)), ("lost", N(yours.BattleLosses!.Value))));
            score.Add(T(language, "war.other_losses", ("attrition", N(yours.Attrition!.Value)),
                ("knights", N(yours.KnightsLost!.Value)), ("commanders", N(yours.CommandersLost!.Value)),
                ("sieges", N(yours.DiedInSieges!.Value))));
        }
        return string.Join(" · ", score);
    }

    public static string Ruler(ChronicleRuler ruler, string language)
    {
        var player = ruler.Player;
        // The house is added after the name only when both house and dynasty are known and differ.
        var name = player.Dynasty is { } dynasty && player.House is { } house && house != dynasty
            ? player.Name + " " + house
            : player.Name;
        // Two different years give a span. Otherwise only a known start year is shown, and an end
        // year on its own is ignored.
        return ruler.From is { } start && ruler.To is { } end && start != end
            ? name + ", " + Ck3CampaignDate.YearOnly(start, language, ruler.Ck3Build) + "–"
                + Ck3CampaignDate.YearOnly(end, language, ruler.Ck3Build)
            : name + (ruler.From is { } only
                ? ", " + Ck3CampaignDate.YearOnly(only, language, ruler.Ck3Build) : "");
    }

    public static string Totals(ChronicleTotals totals, string language)
    {
        List<string> parts = [];
        // Each tally appears only when its count is above zero, so a ruler with no recorded
        // activity gets an empty string.
        if (totals.Fought > 0) parts.Add(T(language, "chronicle.battle_totals",
            ("fought", N(totals.Fought)), ("won", N(totals.Won)),
            ("theirs", N(totals.TheirDead)), ("ours", N(totals.YourDead))));
        if (totals.ChampionsKilled is > 0 and var killed)
            parts.Add(T(language, "chronicle.champions_killed", ("count", N(killed))));
        if (totals.ByYourHand > 0) parts.Add(T(language, "chronicle.by_you", ("count", N(totals.ByYourHand))));
        if (totals.Duels > 0) parts.Add(T(language, "chronicle.duel_totals",
            ("fought", N(totals.Duels)), ("won", N(totals.DuelsWon))));
        if (totals.Tournaments > 0) parts.Add(T(language, "chronicle.tournament_totals",
            ("fought", N(totals.Tournaments)), ("won", N(totals.TournamentsWon))));
        return string.Join(" · ", parts);
    }
}

/// <summary>One ruler's show in the Chronicle: the person, the battles credited, and the tally.</summary>
public sealed record ChronicleRuler(StoryPlayer Player, IReadOnlyList<int> Entries,
    int? From, int? To, ChronicleTotals Totals, string? Ck3Build = null);

/// <summary>One house, and every ruler of it.</summary>
public sealed record ChronicleDynasty(string? Name, IReadOnlyList<ChronicleRuler> Rulers);

/// <summary>The battle register, gathered into dynasties.</summary>
public sealed record ChronicleShelves(IReadOnlyList<ChronicleDynasty> Dynasties, IReadOnlyList<int> Earlier);
