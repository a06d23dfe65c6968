/*
 * Turns a BattleStory into lines of readable text in the player's language. Each line comes from a
 * key in the "Logs" text domain, filled with named values through T. Before writes the opening
 * account and hands tournament contests to ContestBefore. After writes the verdict, losses, most
 * kills, fates and untouched counts, or only a short notice when the fight ended in neither
 * victory nor defeat. Title, TitleOnPage and JoustRoundLines share one joust-round lookup, and N
 * formats every count with invariant-culture thousands separators.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Localization;

namespace JalleDex.Orchestration
{
    /// <summary>
    /// The readable account of a battle, siege, duel or tournament contest, in the player's language.
    /// </summary>
    public static class StoryNarration
    {
        public static string SiegeEnding(bool defended, bool concluded, bool besiegersWon, int? garrisonLeft, string language)
        {
            // The checks run in a fixed order: a concluded siege falls, then an unconcluded siege
            // the besiegers won, then a held siege with or without a garrison count. For example,
            // concluded false, besiegersWon false, garrisonLeft 120 and defended true give
            // "siege.held.count.yours".
            var outcome = concluded
                ? defended ? "siege.falls.enemy" : "siege.falls.yours"
                : besiegersWon
                    ? defended ? "siege.not_concluded.defended" : "siege.not_concluded.attacked"
                    : garrisonLeft is not null
                        ? defended ? "siege.held.count.yours" : "siege.held.count.theirs"
                        : defended ? "siege.held.yours" : "siege.held.theirs";
            // The count is always passed, as "0" when garrisonLeft is null, so every key gets the
            // same placeholder whether or not its text uses it.
            return T(language, outcome, ("count", N(garrisonLeft ?? 0)));
        }
        /// <summary>Thousands grouped with commas.</summary>
        private static string N(int value) => value.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Looks the key up in the "Logs" domain for the language and fills its placeholders from
        /// the name and value pairs.
        /// </summary>
        private static string T(string language, string key, params (string Name, string Value)[] values)
            => DomainText.For("Logs", language).Format(key, values);

        /// <summary>
        /// The encounter's title: the CK3 battle name when a battle has one, the recorded title in
        /// English, and otherwise a translated title built from the kind and the place.
        /// </summary>
        public static string Title(BattleStory story, string language)
        {
            // A battle with a non-blank CK3 name keeps that name in every language, because this
            // check runs before the English one.
            if (story.Kind == "battle" && !string.IsNullOrWhiteSpace(story.Ck3BattleName)) return story.Ck3BattleName!;
            // English readers get the recorded title unchanged; only other languages reach the
            // translated title below.
            if (JalleDexLanguages.Resolve(language) == "english") return story.Title;
            // A joust round's lines are joined with a space here, while TitleOnPage joins the same
            // lines with newlines.
            var round = JoustRoundLines(story, language);
            if (round is not null) return string.Join(" ", round);
            // Tournaments, sieges and duels use only Place. Battles fall back from Named to Place
            // to County.
            var place = story.IsTournament || story.IsSiege || story.IsDuel
                ? story.Place : story.Named ?? story.Place ?? story.County;
            // Contest kinds keep their own keys, and any other kind becomes a duel, siege or
            // battle by the story's flags.
            var kind = story.Kind switch
            {
                "tournament bout" => "bout",
                "archery" => "archery",
                "melee" => "melee",
                "joust" => "joust",
                _ => story.IsDuel ? "duel" : story.IsSiege ? "siege" : "battle",
            };
            // Without a place the ".unknown" variant is used with an empty place. For example, a
            // siege with no place uses "title.siege.unknown", and a melee with a place uses
            // "title.melee".
            return T(language, $"title.{kind}" + (place is null ? ".unknown" : string.Empty),
                ("place", place ?? string.Empty));
        }

        /// <summary>
        /// The title as shown on the page: a joust round's title on separate lines, every other kind
        /// the same as <see cref="Title"/>.
        /// </summary>
        public static string TitleOnPage(BattleStory story, string language)
        {
            // JoustRoundLines returns null for anything that is not a named joust round, so those
            // stories fall through to Title.
            var lines = JoustRoundLines(story, language);
            return lines is null ? Title(story, language) : string.Join("\n", lines);
        }

        /// <summary>A joust round's title lines, or null when the story is not a named joust round.</summary>
        internal static IReadOnlyList<string>? JoustRoundLines(BattleStory story, string language)
        {
            // Returns null for any kind other than a joust, and for a joust without a round
            // number.
            if (story.Kind != "joust" || story.JoustRound is not { } number) return null;
            // Also returns null when RoundName has no name for this number in this language.
            if (JoustContest.RoundName(number, language) is not { } round) return null;
            // Always two lines: the generic joust title, then the round with its place, or the
            // bare round name when there is no place.
            return new[]
            {
                T(language, "title.joust.unknown"),
                story.Place is { } place ? T(language, "title.round", ("round", round), ("place", place)) : round,
            };
        }

        /// <summary>What was brought in: the sides, the commanders, the place and the day.</summary>
        public static IReadOnlyList<string> Before(BattleStory story, string language)
        {
            // Tournament contests get their own shorter layout.
            if (story.IsContest) return ContestBefore(story, language);
            var lines = new List<string> { Title(story, language).ToUpperInvariant() };
            if (story.DateInLanguage(language) is { } date) lines.Add(date);
            // Terrain is left out for duels.
            if (story.Terrain is { } terrain && !story.IsDuel) lines.Add(T(language, "chronicle.terrain", ("terrain", ChronicleNarration.Fact("terrain", terrain, language))));
            if (story.Weather is { } weather) lines.Add(T(language, "chronicle.weather", ("weather", ChronicleNarration.Fact("weather", weather, language))));
            if (story.You is { } you) lines.Add(T(language, "story.player", ("name", you)));
            foreach (var side in story.Sides)
            {
                lines.Add(T(language, side.IsYours ? "story.your_side" : "story.other_side", ("name", side.Name)));
                if (side.Commander is { } commander)
                    lines.Add(T(language, "story.commander", ("name", commander)));
                // The army breakdown is left out for duels.
                if (!story.IsDuel)
                    lines.Add(T(language, "story.army", ("men", N(side.Brought)), ("maa", N(side.MenAtArms)), ("levies", N(side.Levies)), ("champions", N(side.Champions))));
                // A standing line is added only when fewer men remain than were brought.
                if (side.Men < side.Brought)
                    lines.Add(T(language, "story.standing", ("men", N(side.Men))));
                // Realms are listed only when a side is made up of more than one realm.
                if (side.Realms.Count > 1)
                    lines.Add(T(language, "story.realms", ("names", string.Join(", ", side.Realms.Select(realm => realm.Name)))));
            }
            // Only the first side marked as the player's and the first side not marked are
            // compared, and only when both exist.
            var ours = story.Sides.FirstOrDefault(side => side.IsYours);
            var theirs = story.Sides.FirstOrDefault(side => !side.IsYours);
            if (ours is not null && theirs is not null)
                lines.Add(T(language, "story.fielded", ("ours", N(ours.OnField)), ("theirs", N(theirs.OnField)), ("ourChampions", N(ours.Champions)), ("theirChampions", N(theirs.Champions))));
            // Uses the translated field name, with the castle key for sieges and the field key
            // otherwise.
            if (story.FieldInLanguage(language) is { } field)
                lines.Add(T(language, story.IsSiege ? "story.castle" : "story.field", ("name", field)));
            if (story.Siege?.Holder is { } holder)
                lines.Add(T(language, "story.holder", ("name", holder)));
            return lines;
        }

        /// <summary>
        /// A tournament contest's account: what was done and where, the weather, the player, the
        /// opponent or the field of contestants, and the arena.
        /// </summary>
        private static IReadOnlyList<string> ContestBefore(BattleStory story, string language)
        {
            var lines = new List<string> { Title(story, language).ToUpperInvariant() };
            if (story.DateInLanguage(language) is { } date) lines.Add(date);
            if (story.Weather is { } weather) lines.Add(T(language, "chronicle.weather", ("weather", ChronicleNarration.Fact("weather", weather, language))));
            if (story.You is { } you) lines.Add(T(language, "story.player", ("name", you)));
            if (story.Kind is "joust")
            {
                // The rival is the first side that is not the player's, named by its Duellist and
                // falling back to the side's name.
                if (story.Sides.FirstOrDefault(side => !side.IsYours) is { } rival)
                    lines.Add(T(language, "story.joust.against", ("name", rival.Duellist ?? rival.Name)));
                lines.Add(T(language, "story.joust.rules"));
            }
            else
            {
                // The field size is the sum of champions over all sides. Archery counts the
                // others, so one is taken off and the result is floored at zero: 8 champions give
                // 7, and 0 gives 0. Melee reports the full sum.
                var seenFields = story.Sides.Sum(side => side.Champions);
                var asked = story.Kind is "archery" ? T(language, "story.archery.field", ("others", N(Math.Max(0, seenFields - 1)))) : T(language, "story.melee.field", ("count", N(seenFields)));
                lines.Add(asked);
            }
            // Uses the raw Field, not the translated name that Before uses.
            if (story.Field is { } field) lines.Add(T(language, "story.arena", ("name", field)));
            return lines;
        }

        /// <summary>What came of it: the verdict, the forces' losses, the Most Kills and each named person's fate.</summary>
        public static IReadOnlyList<string> After(BattleStory story, string language)
        {
            // A story without a result produces no lines at all.
            if (story.Result is not { } result) return Array.Empty<string>();
            // The verdict always comes first. Any outcome other than "victory" or "defeat" uses
            // the unfinished key.
            var lines = new List<string>
            {
                T(language, result.Outcome == "victory" ? "outcome.victory" : result.Outcome == "defeat" ? "outcome.defeat" : "outcome.unfinished", ("title", Title(story, language))),
            };
            // An unfinished fight gets only its reason, when that is non-empty, and the afterwards
            // lines; losses, kills and fates are skipped.
            if (result.Outcome is not ("victory" or "defeat"))
            {
                var notice = result.WhyInLanguage(language);
                if (notice is { Length: > 0 }) { lines.Add(notice); }
                lines.AddRange(result.AfterwardsInLanguage(language));
                return lines;
            }
            foreach (var loss in result.Losses)
                lines.Add(T(language, loss.IsYours ? "loss.yours" : "loss.theirs", ("lost", N(loss.Lost)), ("of", N(loss.Of)), ("maa", N(loss.MenAtArms)), ("levies", N(loss.Levies))));
            if (result.MostKills.Count > 0)
                lines.Add(T(language, "story.most_kills", ("names", string.Join(", ", result.MostKills.Select(killer => (killer.IsYou ? T(language, "person.you") : killer.Name) + " " + N(killer.Kills))))));
            foreach (var fate in result.Fates)
                lines.Add(Fate(fate, language));
            // Untouched slot 0 is the player's side and slot 1 the other side. Each line is added
            // only when its slot exists and holds more than zero.
            if (result.Untouched.Count > 0 && result.Untouched[0] > 0)
                lines.Add(T(language, "story.your_untouched", ("count", N(result.Untouched[0]))));
            if (result.Untouched.Count > 1 && result.Untouched[1] > 0)
                lines.Add(T(language, "story.their_untouched", ("count", N(result.Untouched[1]))));
            lines.AddRange(result.AfterwardsInLanguage(language));
            return lines;
        }

        /// <summary>One named person's fate, written the way every other line of the account reads.</summary>
        public static string Fate(StoryFate fate, string language)
        {
            // Without details, or in English, the prerecorded line is returned unchanged.
            if (fate.Details is not { } details || JalleDexLanguages.Resolve(language) == "english") return fate.Line;
            var name = fate.IsYou ? T(language, "person.you") : fate.Name;
            // A death outranks any outcome. A wound of rank 3 or more is grave, rank 2 is bad, and
            // any other rank, including a missing one, is a plain wound.
            var body = fate.Died is true ? "fate.killed"
                : details.Outcome is "Wounded" ? details.WoundRank is >= 3 ? "fate.gravely_wounded" : details.WoundRank == 2 ? "fate.badly_wounded" : "fate.wounded"
                : details.Outcome is "KnockedDown" ? "fate.knocked_down"
                : details.Outcome is "Survived" ? "fate.unhurt"
                : null;
            // An outcome not handled above falls back to the prerecorded line.
            if (body is null) return fate.Line;
            var sentences = new List<string> { T(language, body, ("name", name)) };
            // The injury, translated when the dictionary has it, else the raw name with spaces.
            if (details.Maim is { Length: > 0 } maim)
            {
                var key = "maim." + maim;
                var injury = DomainText.For("Logs", language).Get(key);
                // A missing entry is detected by Get handing back the key itself. In that case
                // "broken_arm" would be shown as "broken arm".
                sentences.Add(T(language, "fate.injury", ("name", name), ("injury", injury == key ? maim.Replace('_', ' ') : injury)));
            }
            // Being downed by the player takes precedence over a named downer, who gets the troops
            // key when the downer was among the player's troops.
            if (details.DownedByYou)
                sentences.Add(T(language, "fate.by_you"));
            else if (details.DownedBy is { Length: > 0 } downed)
                sentences.Add(T(language, details.DownedByYourTroops ? "fate.by_your_troops" : "fate.by", ("name", downed)));
            // Prisoner lines appear only for a taken prisoner, and a prison line only for the two
            // known prison kinds.
            if (fate.TakenPrisoner)
            {
                sentences.Add(T(language, "fate.prisoner", ("name", name)));
                if (details.Captor is { Length: > 0 } captor) sentences.Add(T(language, "fate.captor", ("name", captor)));
                if (details.Prison is "Dungeon" or "HouseArrest") sentences.Add(T(language, details.Prison == "Dungeon" ? "prison.dungeon" : "prison.house_arrest"));
            }
            // All sentences are joined with spaces into one line, matching the other lines of the
            // account.
            return string.Join(" ", sentences);
        }
    }
}
