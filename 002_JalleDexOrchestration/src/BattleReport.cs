using System.Globalization;
using JalleDex.Ck3;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Writeback;

namespace JalleDex.Orchestration;

/// <summary>
/// The trace of what <c>take_battle</c> actually did — by side, formation and troop, with losses
/// and deaths — as curator speech.  The lines are yielded one at a time.
/// </summary>
public static class BattleReport
{
    /// <param name="place">
    /// The settlement or landmark the field is over, resolved from the live location.  Null when
    /// it could not be named.
    /// </param>
    public static IEnumerable<string> Staging(
        BattleRequest request, LiveBattle live,
        string? place, string terrain, string scene)
    {
        // Where is the fight?  Without a named place only the terrain is given.
        yield return place is null
            ? $"WHERE: {terrain}"
            : $"WHERE: {place} — {terrain}";
        yield return $"FIELD: {scene}";

        foreach (var side in live.Sides)
        {
            // Index is zero-based, so the first side is shown as side 1.
            yield return $"LORDS: side {side.Index + 1} — {Landed(side, live.LandednessNote)}";

            var realmName = side.RealmName;
            if (realmName is not null && realmName.Participant != RealmParticipantSource.MainParticipant)
                yield return $"   NAME: side {side.Index + 1} is named from {Participant(realmName.Participant)}, because CK3's declared main " +
                    "participant for this side could not be resolved.";
        }

        // Source is optional and ArmouredLevies may be unset; only an explicit true prints the
        // line.
        if (request.Source?.ArmouredLevies == true)
        {
            // Said once for the whole battle rather than per formation.
            yield return "ARMOURED LEVIES: both sides field their culture's spearmen — mail and a helmet — in place of levies in a tunic. " +
                "A rung below men-at-arms, and the enemy's levies are armoured too.";
        }

        foreach (var side in request.Sides)
        {
            var role = side.Role.ToString().ToLowerInvariant();
            var fielded = side.Formations.Sum(f => f.Count);
            var champions = side.Heroes.Count;
            var name = RequestSideName.Of(side);
            // When the side's name is just its culture, the culture is shown once instead of
            // twice.
            var who = string.Equals(name, side.Culture, StringComparison.Ordinal)
                ? side.Culture
                : $"{name} · {side.Culture} troops";

            var ck3 = side.Ck3;
            yield return ck3 is null
                ? $"SIDE {Number(side.Role)} {role} · {who} · {champions} champion(s) → {fielded:N0} on the field"
                : $"SIDE {Number(side.Role)} {role} · {who} · {ck3.Soldiers:N0} men " +
                  $"({ck3.MenAtArms:N0} men-at-arms, {ck3.Levies:N0} levies, {champions} champion(s)) → {fielded:N0} on the field";

            var diagnostic = RequestSideName.Diagnostic(side);
            if (diagnostic is not null)
                yield return $"   NAME: {diagnostic}.";

            // Largest CK3 formations are listed first; a troop count is shown as its CK3 size,
            // then the scaled count on the field.
            foreach (var formation in side.Formations.OrderByDescending(f => f.Ck3.Count))
            {
                var kind = formation.Ck3.Kind == TroopSourceKind.Levy ? "levies" : "men-at-arms";
                var shown = formation.DisplayName ?? formation.Ck3.BaseType ?? "?";
                yield return $"   {formation.Id,-14} {kind,-11} {formation.Ck3.Count,7:N0} → {formation.Count,6:N0}   \"{shown}\" → {formation.TroopId}";
            }

            if (side.Heroes.Count > 0)
            {
                yield return "   champions     " + string.Join(", ", side.Heroes.Select(h =>
                    h.Name
                    + (h.Female == true ? " (she)" : "")
                    + (h.Prowess is { } prowess ? $" ({prowess})" : "")
                    + (h.IsPlayer == true ? " YOU" : "")));
            }
        }

        var request_source = request.Source;
        if (request_source is not null)
            yield return $"SCALED: ×{request_source.Scale.ToString("0.####", CultureInfo.InvariantCulture)} to fit {request_source.MaxTotalTroops:N0} — combat {live.Id}, {live.StateName}";
    }

    /// <summary>after the fight: who lost how many, every champion's fate, and what apply wrote back.</summary>
    public static IEnumerable<string> Applying(
        BattleRequest request, BattleResult result, WritebackPlan plan)
    {
        yield return $"OUTCOME: {result.Outcome} — {string.Join("  ·  ", plan.Sides.Select(
            s => $"{s.Role.ToString().ToLowerInvariant()} lost {s.Lost:N0}"))}";

        foreach (var side in plan.Sides)
        {
            // Null when the request has no side of this role, which leaves every regiment row's
            // "fought" column blank.
            var asked = request.Sides.FirstOrDefault(s => s.Role == side.Role);
            // The result may report no sides at all, so this can be null too.
            var reported = result.Sides?.FirstOrDefault(s => s.Role == side.Role);
            var role = side.Role.ToString().ToLowerInvariant();

            yield return $"SIDE {Number(side.Role)} {role} — {side.MenAtArmsLost:N0} men-at-arms and {side.LeviesLost:N0} levies lost";

            // A side is beaten when a winner was decided and it is not this side.
            bool beaten = plan.Winner is { } winner && side.Role != winner;
            // A beaten side always gets a line, even with nobody counted as routed.
            if (side.Routed > 0 || beaten)
            {
                yield return beaten
                    ? $"         BEATEN SIDE: every survivor is written as routed — soft casualties are CK3's retreat pool, and men left standing get pursued. " +
                      $"Bannerlord counted {side.Routed:N0} routed."
                    : $"         of the survivors, {side.Routed:N0} RAN rather than died — CK3's " +
                      "soft casualties, the pool a retreat comes out of.";
            }

            foreach (var r in side.Regiments)
            {
                var f = Fought(asked, reported, r);
                yield return $"   {f}{r.BaseType,-20} {r.Before,7:N0} → {r.After,7:N0}  (−{r.Losses:N0})";
            }
            foreach (var l in side.Levies)
            {
                // Levies carry no after-count, so it is derived: 1,200 before with 300 lost shows
                // 900. The blank 24-wide pad stands in for the "fought" column of regiment rows.
                yield return $"   {"",-24}{"levies",-20} {l.Before,7:N0} → {l.Before - l.Losses,7:N0}  (−{l.Losses:N0})";
            }

            // `side.Characters` holds every rolled character, including the unharmed ones, so
            // only those with another fate are shown.
            var champions = side.Characters.Where(c => c.Outcome != CharacterOutcome.Unharmed).ToList();
            yield return champions.Count == 0
                ? "   champions     all unharmed"
                : "   champions     " + string.Join(", ", champions.Select(f =>
                    $"{f.Name} {f.Outcome.ToString().ToUpperInvariant()}" +
                    (f.DeathChance > 0 ? $" ({f.DeathChance:P0} chance of death)" : "")))
                + "   — rolled; a knight's DEATH is written into their own result row, nothing else has a target (#2)";
        }
    }

    /// <summary>Who a side's name was taken from, as curator speech.</summary>
    private static string Participant(RealmParticipantSource source) => source switch
    {
        RealmParticipantSource.MainParticipant => "the character at the head of the side",
        RealmParticipantSource.ArmyOwner => "one of its armies' owners — so a side drawn from more than one realm may be named after only the first of them",
        _ => source.ToString()
    };

    /// <summary>
    /// Whether a side's named commanders and knights hold land.  Every value is nullable, so a
    /// character whose landedness could not be read is counted as unread rather than as
    /// holding none.
    /// </summary>
    private static string Landed(LiveSide side, string? why)
    {
        // Keyed by handle so a character who both commands an army and leads a regiment is counted
        // once; the later entry's landedness overwrites the earlier one.
        var named = new Dictionary<int, bool?>();
        foreach (var army in side.Armies)
        {
            if (army.HasCommander)
                named[army.CommanderHandle] = army.CommanderLanded;
            foreach (var r in army.Regiments)
                if (PackedHandle.IsPresent(r.KnightHandle) && r.KnightName is not null)
                    named[r.KnightHandle] = r.KnightLanded;
        }

        if (named.Count == 0)
            return "nobody fielded by name — CK3 is leading this side itself";

        var landed = named.Values.Count(held => held == true);
        var unread = named.Values.Count(held => held is null);

        // Checked before the landed counts so an all-unread side is never reported as holding no
        // land.
        if (unread == named.Count)
            return $"{named.Count} fielded, landedness UNREAD — {why ?? "CK3's titles could not be established"}";

        // Blank when every character was read, so the reason is only shown beside an unread count.
        var gap = unread > 0 ? $", {unread} unread" + (why is null ? "" : $" ({why})") : "";
        return landed == named.Count ? $"{named.Count} fielded, all hold land"
            : landed == 0            ? $"{named.Count} fielded, NONE hold land{gap}"
            :                          $"{named.Count} fielded, {landed} hold land{gap}";
    }

    /// <summary>
    /// Attacker is always side 1 and defender side 2, matching the numbering in Staging.
    /// </summary>
    private static string Number(SideRole role) => role switch
    {
        SideRole.Attacker => "1",
        SideRole.Defender => "2",
        _ => "?"
    };

    /// <summary>
    /// How many of a regiment's troops fought and died on the field, padded to a fixed width.
    /// The regiment is matched to its formation by realm, army and regiment index; the reported
    /// troop is looked up by the formation's Id first and by its troop name after that.  Blank
    /// when any of these cannot be found.
    /// </summary>
    private static string Fought(RequestSide? asked, ResultSide? reported, RegimentCasualty regiment)
    {
        // Twenty-four spaces is the width of the "fought …, … died  " text when each count fits in
        // four characters, so the regiment columns stay aligned whether or not a match is found.
        if (asked is null || reported is null)
            return new string(' ', 24);
        var row = asked.Formations.FirstOrDefault(
            f => f.Ck3.RealmIndex == regiment.RealmIndex
                 && f.Ck3.ArmyIndex == regiment.ArmyIndex
                 && f.Ck3.RegimentIndex == regiment.RegimentIndex);
        if (row is null)
            return new string(' ', 24);

        // Id is tried before TroopId, so when both match different troops the formation's own Id
        // wins.
        var troop = reported.Troops.FirstOrDefault(t => string.Equals(t.TroopId, row.Id, StringComparison.Ordinal))
                    ?? reported.Troops.FirstOrDefault(t => string.Equals(t.TroopId, row.TroopId, StringComparison.Ordinal));
        return troop is null
            ? new string(' ', 24)
            : $"fought {troop.Deployed,4:N0}, {troop.Killed,4:N0} died  ";
    }
}
