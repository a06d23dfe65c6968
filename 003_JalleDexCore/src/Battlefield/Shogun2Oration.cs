/*
 * Picks one prerecorded Shogun 2 speech line for an eligible commander and rewrites the native
 * speech plan so that it plays only that line. Usable lines are sorted by id and grouped into
 * pools by Shogun2CueCatalog.PoolFor. Generic stock openings join as one extra pool when no pool
 * is more specific than a few broad ones. Two hashes of the hero id and battle seed then choose a
 * pool and a line inside it, so the same hero in the same battle gets the same line each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield;
public static class Shogun2Oration
{
    public const string VoiceId = "shogun2";
    public static IReadOnlyList<string> ImportableIds => AllIds;
    internal const string CuePrefix = "S2_PBS_";
    public static bool IsSupportedOpening(string id) => SupportedIds.Contains(id);
    public static CommanderSpeechPlan? TryApply(
        RequestHero hero,
        CommanderSpeechContext context,
        CommanderSpeechPlan native,
        IReadOnlyList<Shogun2SpeechLine> lines,
        Shogun2SpeechFacts? facts = null)
    {
        // Returns null for a null or female hero, a role that does not command, an unknown siege
        // flag, a non-Japanese speech family or a craven trait.
        if (hero is not { Female: false } || !HeroRoles.Commands(hero.Role)
            || context.IsSiege is null || !UsesJapaneseSpeechFamily(hero) || HasTrait(hero, "craven"))
            return null;
        Shogun2SpeechFacts known = facts ?? NoFacts;
        // The ordinal sort by id fixes the pool and line order, which keeps the hash choice
        // repeatable across runs. A line needs text, an audio path and a length above 0 and at
        // most 35 seconds.
        var files = lines.Where(line => !string.IsNullOrWhiteSpace(line.Text)
            && !string.IsNullOrWhiteSpace(line.AudioPath)
            && line.DurationSeconds is > 0f and <= 35f)
            .OrderBy(line => line.Id, StringComparer.Ordinal).ToArray();
        var pools = files
            .Select(line => (Line: line, Pool: Shogun2CueCatalog.PoolFor(line.Id, hero, context, known)))
            .Where(candidate => candidate.Pool is not null)
            .GroupBy(candidate => candidate.Pool!, StringComparer.Ordinal)
            .OrderBy(pool => pool.Key, StringComparer.Ordinal)
            .ToArray();
        var candidates = pools.Select(pool => pool.Select(candidate => candidate.Line).ToArray()).ToList();
        // When there are no pools at all, All is true, so stock lines can still supply the only
        // candidate.
        if (pools.All(pool => pool.Key is "weather.fair" or "army.few_friendly_cavalry"
            || pool.Key.StartsWith("age.", StringComparison.Ordinal) || pool.Key.StartsWith("family.", StringComparison.Ordinal)))
        {
            var stock = files.Where(line => Stock.Contains(line.Id)).ToArray();
            if (stock.Length != 0) candidates.Add(stock);
        }
        if (candidates.Count == 0) return null;
        string seed = hero.Id + "|" + context.BattleSeed + "|shogun2";
        // The pool index is the hash modulo the pool count. For example, 3 pools and a hash of 10
        // give pool 1. The "|take" suffix makes the line index an independent second draw within
        // that pool.
        Shogun2SpeechLine[] selected = candidates[(int)(SpeechHash.Of(seed) % (ulong)candidates.Count)];
        int take = (int)(SpeechHash.Of(seed + "|take") % (ulong)selected.Length);
        var line = selected[take];
        // The plan becomes a single cue that starts at 0 and runs for the line's full duration,
        // and TakesDealt is cleared.
        var plan = native with
        {
            VoiceId = VoiceId,
            WritingCultureFamily = JapaneseFamily,
            VoiceCultureFamily = JapaneseFamily,
            TemporaryVoiceFallback = false,
            Cues = [new CommanderSpeechCue(CuePrefix + line.Id, line.Text, line.AudioPath, 0f, line.DurationSeconds)],
            TakesDealt = [],
        };
        return context.PreferVoicedRally ? plan : plan.WithoutVoices();
    }
    static bool HasTrait(RequestHero hero, string key)
        => hero.Traits?.Any(trait => string.Equals(trait.Key, key, StringComparison.OrdinalIgnoreCase)) is true;
    static bool UsesJapaneseSpeechFamily(RequestHero hero)
    {
        string? family = M2twPrebattleSpeeches.FamilyFor(hero.CultureKey);
        // && binds tighter than ||, so a null family counts only with a non-blank culture key and
        // a "japanese" combat culture.
        return family == JapaneseFamily || family is null && !string.IsNullOrWhiteSpace(hero.CultureKey)
            && string.Equals(hero.CombatCulture, "japanese", StringComparison.OrdinalIgnoreCase);
    }
    const string JapaneseFamily = "JAPANESE";
    const string StockOpening = "intro_stock_land_and_sea_";
    static readonly Shogun2SpeechFacts NoFacts = new(null);
    /// <summary>
    /// Takes 1 to 50 minus the sixteen excluded by IsStockTake leave 34 ids, such as
    /// "intro_stock_land_and_sea_01".
    /// </summary>
    static readonly IReadOnlyList<string> StockIds = Array.AsReadOnly(Enumerable.Range(1, 50).Where(IsStockTake)
        .Select(take => StockOpening + take.ToString("00", System.Globalization.CultureInfo.InvariantCulture)).ToArray());
    static readonly IReadOnlyList<string> AllIds = [.. StockIds, .. Shogun2CueCatalog.Ids];
    static readonly HashSet<string> SupportedIds = new(AllIds, StringComparer.Ordinal);
    static readonly HashSet<string> Stock = new(StockIds, StringComparer.Ordinal);
    static bool IsStockTake(int take) => take != 10 && take != 11 && take != 12 && take != 13 && take != 15
        && take != 16 && take != 22 && take != 26 && take != 27 && take != 32 && take != 38
        && take != 41 && take != 45 && take != 48 && take != 49 && take != 50;
}
