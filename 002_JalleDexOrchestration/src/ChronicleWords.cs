using System.Globalization;
using JalleDex.Core.Battlefield;
using JalleDex.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Orchestration;

/// <summary>
/// The words the chronicle prints about a battle, a war, a contest and a reign - one arrangement for
/// the paper copy and the screen alike. In any language but English the narration words them instead.
/// </summary>
public static class ChronicleWords
{
    /// <summary>
    /// The heading over the earlier battles, kept in English whatever the language;
    /// <see cref="EarlierHeadingInLanguage"/> words it for a reader.
    /// </summary>
    public const string EarlierHeading = "EARLIER BATTLES";

    /// <summary>
    /// What one realm put into a battle - its men, or at a tournament those who stood for it - with
    /// "yours · " before it for the player's own realm. Empty where there is nothing to print.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="story"/> or <paramref name="realm"/> is <c>null</c>.</exception>
    public static string RealmContribution(BattleStory story, StoryRealm realm, string? language = null)
    {
        if (story == null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        if (realm == null)
        {
            throw new ArgumentNullException(nameof(realm));
        }

        DomainText t = DomainText.For("Screens", language);

        // A realm with no men read prints "0 men". A tournament realm with no entrants gives an
        // empty force, so nothing is printed.
        string force = story.IsTournament
            ? string.Join(", ", Entrants(story, realm.Contestants ?? [], realm.ContestSkills, language))
            : t.Interpolated($"{realm.Men ?? 0:N0} men");

        // The "yours · " mark is never printed without a force after it.
        return force.Length == 0
            ? string.Empty
            : (realm.IsYours ? t.Literal("yours · ") : string.Empty) + force;
    }

    /// <summary>
    /// How the contest came out - the melee's winning team, or where the player placed in the archery
    /// and who won it. Empty when the story holds no contest to put one on.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="story"/> is <c>null</c>.</exception>
    public static string ContestOutcome(BattleStory story, string? language = null)
    {
        if (story == null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        DomainText t = DomainText.For("Screens", language);

        if (story.Kind == "melee")
        {
            // A victory in the melee means the player's team won. Any other outcome names the
            // winner only if the winner was a team.
            if (story.Result?.Outcome == "victory")
            {
                return t.Literal("your team won");
            }

            StoryTournamentWinner? winner = ChronicleTournament.WinnerOf(story);
            return winner is { Team: true } ? t.Interpolated($"{winner.Name} won") : string.Empty;
        }

        if (story.Kind == "archery" && story.Result?.ArcheryStandings is { Count: > 0 } standings)
        {
            int? place = ChronicleArchery.PlaceOfYou(story);
            var clauses = new List<string>();

            if (place is { } ours)
            {
                int many = standings.Count;
                // Test the last two digits before the last one, because 11, 12 and 13 take "th"
                // even though they end in 1, 2 or 3. So 12 gives "12th", 22 gives "22nd" and 113
                // gives "113th".
                clauses.Add(ours % 100 is 11 or 12 or 13 ? t.Interpolated($"you came {ours}th of {many}")
                    : ours % 10 == 1 ? t.Interpolated($"you came {ours}st of {many}")
                    : ours % 10 == 2 ? t.Interpolated($"you came {ours}nd of {many}")
                    : ours % 10 == 3 ? t.Interpolated($"you came {ours}rd of {many}")
                    : t.Interpolated($"you came {ours}th of {many}"));
            }
            // If the player won, the winner's name would repeat the player, so it is left out. A
            // null place (the player is not in the standings) still names the winner. The
            // standings are read as ordered with the winner first.
            if (place != 1)
            {
                clauses.Add(t.Interpolated($"won by {standings[0].Name}"));
            }
            return string.Join(" · ", clauses);
        }

        return string.Empty;
    }

    /// <summary>What one side sent to a tournament - who stood for it, laid under the record. Empty for
    /// anything but a tournament.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="story"/> or <paramref name="side"/> is <c>null</c>.</exception>
    public static string TournamentContestants(BattleStory story, StorySide side, string? language = null)
    {
        if (story == null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        if (side == null)
        {
            throw new ArgumentNullException(nameof(side));
        }

        return story.IsTournament
            ? string.Join(", ", Entrants(
                story,
                side.Contestants ?? (string.IsNullOrEmpty(side.Duellist) ? [] : [side.Duellist!]),
                side.Contestants == null ? null : side.ContestSkills,
                language))
            : string.Empty;
    }

    /// <summary>
    /// An archery or melee competitor's name, its <paramref name="skills"/> beside the one the contest
    /// tested -  <c>"Karl (Bow 18)"</c> - since the bout is the month's whole small story, and a body
    /// count cannot say how well these shot. Where the log carries no skills, or is not a competition,
    /// the names as the contest had them.
    /// </summary>
    private static IReadOnlyList<string> Entrants(
        BattleStory story,
        IReadOnlyList<string> names,
        IReadOnlyList<int?>? skills,
        string? language)
    {
        // Skills are paired with names by position, so they are used only when there is exactly
        // one skill per name. Otherwise every name prints without a skill.
        if (skills == null
            || skills.Count != names.Count
            || story.Kind is not ("archery" or "melee"))
        {
            return names;
        }

        DomainText text = BattleText.For(language);
        // A name whose skill is null prints bare, while the others still show theirs.
        return names.Select((name, at) => skills[at] is { } skill
            ? name + " (" + (story.Kind == "archery"
                ? text.Interpolated($"Bow {skill}")
                : text.Interpolated($"Melee {skill}")) + ")"
            : name).ToArray();
    }

    /// <summary>The place as the record words it - region and country, the ground, the field and the
    /// weather.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="story"/> is <c>null</c>.</exception>
    public static string Where(BattleStory story, string? language = null)
    {
        if (story == null)
        {
            throw new ArgumentNullException(nameof(story));
        }

        if (Translated(language))
        {
            return ChronicleNarration.Where(story, language);
        }

        var pieces = new List<string>();
        // Region is preferred over Place. Missing parts are dropped, so a country alone still
        // prints.
        var region = new[] { story.Region ?? story.Place, story.Country }.OfType<string>().ToList();
        if (region.Count > 0)
        {
            pieces.Add(string.Join(", ", region));
        }
        if (story.Terrain is { } terrain && !story.IsDuel)
        {
            pieces.Add(terrain); // a duel is no battle
        }
        if (story.FieldInLanguage("english") is { } field)
        {
            // A siege names the castle, a tournament bout the place it was held, and anything else
            // the field fought on.
            pieces.Add(story.IsSiege ? "the castle of " + field
                : story.Kind == "tournament bout" ? "in " + field
                : "fought on " + field);
        }
        if (story.Weather is { } weather)
        {
            pieces.Add(weather);
        }
        // Every piece was missing, so a sentence is printed instead of an empty line.
        return pieces.Count == 0 ? "Where it was fought was not kept." : string.Join(" · ", pieces);
    }

    /// <summary>
    /// The war's name with which side of it the player fought on - and, when the player only joined a
    /// side another realm leads, whose side that was. A war the realm is not seen to have joined keeps
    /// its name alone.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="war"/> is <c>null</c>.</exception>
    public static string WarName(StoryWar war, int? player = null, string? yourRealm = null, string? language = null)
    {
        if (war == null)
        {
            throw new ArgumentNullException(nameof(war));
        }

        if (Translated(language))
        {
            return ChronicleNarration.WarName(war, player, yourRealm, language);
        }

        if (war.YouAttack is not { } side)
        {
            return war.Name;
        }

        IReadOnlyList<StoryWarRealm> ours = side ? war.Attackers : war.Defenders;
        StoryWarRealm? first = ours.FirstOrDefault();
        bool? byCharacter = null;
        // A match on the player's character is tried before a match on the realm's name. If
        // neither matches, byCharacter stays null, and the war reads as though the player led the
        // side.
        if (first != null && player is { } handle
            && ours.Any(realm => realm.Characters?.Contains(handle) == true))
        {
            byCharacter = first.Characters?.Contains(handle) == true;
        }
        else if (first != null
            && !string.IsNullOrWhiteSpace(yourRealm)
            && ours.Any(realm => string.Equals(realm.Name, yourRealm, StringComparison.Ordinal)))
        {
            byCharacter = string.Equals(first.Name, yourRealm, StringComparison.Ordinal);
        }

        // Only false means the player joined a side another realm leads. It is set only where
        // first is not null, so first! cannot be null on that branch.
        return byCharacter != false
            ? war.Name + " · you " + (side ? "attack" : "defend")
            : $"{war.Name} · you joined the {(side ? "attack" : "defence")}, led by {new StoryRealm(first!.Name, true).InProse}";
    }

    /// <summary>
    /// The two sides of the war - the attackers against the defenders.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="war"/> is <c>null</c>.</exception>
    public static string WarSides(StoryWar war, string? language = null)
    {
        if (war == null)
        {
            throw new ArgumentNullException(nameof(war));
        }

        if (Translated(language))
        {
            return ChronicleNarration.WarSides(war, language);
        }

        static string List(IReadOnlyList<StoryWarRealm> realms)
        {
            var names = realms.Select(r => r.Name).ToList();
            // Example: three realms read "A, B and C". An empty side reads "nobody".
            return names.Count switch
            {
                0 => "nobody",
                1 => names[0],
                _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
            };
        }

        return List(war.Attackers) + " against " + List(war.Defenders);
    }

    /// <summary>
    /// What this battle put on the war - the war score it moved and the contribution it credited.
    /// While CK3 has not yet counted the battle into the war, <paramref name="stillWaiting"/> says
    /// whether it still will, so the line says so rather than that it was not read back.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="war"/> is <c>null</c>.</exception>
    public static string OnTheWar(StoryWar war, bool stillWaiting, string? language = null)
    {
        if (war == null)
        {
            throw new ArgumentNullException(nameof(war));
        }

        if (Translated(language))
        {
            return ChronicleNarration.OnTheWar(war, stillWaiting, language);
        }

        if (war.Battle is not { } credit)
        {
            return "What this battle put on the war was not kept.";
        }

        // The battle is not yet counted into the war. stillWaiting decides between "counts on its
        // next day" and "not read back".
        if (credit.Waiting)
        {
            return stillWaiting
                ? "CK3 counts this battle in the war on its next day."
                : "What this battle put on the war was not read back.";
        }

        var clauses = new List<string>();
        if (credit.WarScore is { } score)
        {
            // When the player's side is known, the winner is named from the player's view.
            // Otherwise it is named as attackers or defenders. If the winner is unknown, no one is
            // named.
            var captor = credit.AttackersWon is { } won
                ? war.YouAttack is { } attacking
                    ? (won == attacking ? "your side" : "their side")
                    : (won ? "the attackers" : "the defenders")
                : null;
            clauses.Add("+" + Points(score) + "% war score" + (captor == null ? string.Empty : " to " + captor));
        }
        // Only positive contributions are listed, the largest first. Equal contributions keep the
        // order of the record.
        foreach (var share in credit.Shares.Where(s => s.Contribution > 0)
            .OrderByDescending(s => s.Contribution))
        {
            clauses.Add("contribution +" + share.Contribution.ToString("N0", CultureInfo.InvariantCulture) + " to " + share.Name);
        }
        // A credit that was read but holds neither a score nor any positive contribution.
        return clauses.Count == 0 ? "What this battle put on the war could not be read back."
            : "This battle: " + string.Join(" · ", clauses);
    }

    /// <summary>
    /// Before this battle, in the record's own numbers - the score and the men each side had put into
    /// the war. Empty where the ledger has not been read back.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="war"/> is <c>null</c>.</exception>
    public static string WarBefore(StoryWar war, string? language = null)
    {
        if (war == null)
        {
            throw new ArgumentNullException(nameof(war));
        }

        if (Translated(language))
        {
            return ChronicleNarration.WarBefore(war, language);
        }

        RequestWarLedger? ledger = war.Ledger;
        // Without knowing which side the player took, there is no "ours" to set against "theirs".
        if (ledger == null || war.YouAttack is not { } we)
        {
            return string.Empty;
        }

        RequestWarSideLedger ours = we ? ledger.Attackers : ledger.Defenders;
        RequestWarSideLedger theirs = we ? ledger.Defenders : ledger.Attackers;

        var clauses = new List<string>();
        var goal = IntroWar.ScoreInWords(ledger.Score, we);
        if (!string.IsNullOrEmpty(goal))
        {
            clauses.Add(goal);
        }
        var totals = IntroWar.TotalsInWords(ours, theirs);
        if (totals is { Count: > 0 })
        {
            // Only the first clause of the totals is printed here.
            clauses.Add(totals[0]);
        }
        return string.Join(" · ", clauses);
    }

    /// <summary>
    /// The units a side committed, men-at-arms first and levies next, each with its men and - where the
    /// losses were read - how many fell. Units of one kind and name are put together, with how many
    /// there were beside the name unless they are levies.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="side"/> is <c>null</c>.</exception>
    public static IReadOnlyList<ChronicleUnit> Units(StorySide side, StoryLoss? loss)
    {
        if (side == null)
        {
            throw new ArgumentNullException(nameof(side));
        }

        if (side.Units is not { Count: > 0 } units)
        {
            return Array.Empty<ChronicleUnit>();
        }

        // Losses are summed per unit id, since one id can appear more than once. With no loss
        // units read, died stays null, so every fell is unknown rather than 0.
        Dictionary<string, int>? died = loss?.Units?.GroupBy(u => u.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Sum(u => u.Died), StringComparer.Ordinal);

        // The original position is kept so that groups of the same kind follow the order the units
        // first appeared in. Men-at-arms come first, then levies, then any other kind.
        return units.Select((unit, at) => new { unit, at })
            .GroupBy(x => (x.unit.Kind, x.unit.Name))
            .OrderBy(g => g.Key.Kind switch
            {
                StoryUnitKind.MenAtArms => 0,
                StoryUnitKind.Levies => 1,
                _ => 2
            })
            .ThenBy(g => g.Min(x => x.at))
            .Select(g =>
            {
                // Example: three units of the same men-at-arms read "Pikemen (3)". Levies never
                // carry a count.
                var count = g.Count() > 1 && g.Key.Kind != StoryUnitKind.Levies
                    ? $"{g.Key.Name} ({g.Count()})"
                    : g.Key.Name;
                var men = g.Sum(x => x.unit.Men);
                // A unit id with no loss entry counts as 0 fallen, once any losses were read.
                var fell = died is null ? (int?)null : g.Sum(x => died.TryGetValue(x.unit.Id, out var n) ? n : 0);
                return new ChronicleUnit(count, men, fell);
            })
            .ToList();
    }

    /// <summary>
    /// A commander's speech laid out as the chronicle's rows - who spoke, how well, its effect, why an
    /// effect was withheld, and what the score was made of.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="told"/> is <c>null</c>.</exception>
    public static IReadOnlyList<ChronicleSpeechLine> Speech(
        StorySpeech told, string? commandedBy = null, string? language = null)
    {
        if (told == null)
        {
            throw new ArgumentNullException(nameof(told));
        }

        ResultSpeech speech = told.Speech;

        DomainText text = DomainText.For("Screens", language);
        string? score = speech.Score is int value ? Signed(value) : null;

        var lines = new List<ChronicleSpeechLine>();
        // The speaker's name is left out when it is the commander already named above the speech.
        if (!string.IsNullOrWhiteSpace(speech.Name) && !string.Equals(speech.Name, commandedBy, StringComparison.Ordinal))
        {
            lines.Add(new ChronicleSpeechLine(speech.Name!, Aside: false));
        }
        // A quality not listed here gives no quality line. So does a speech with no score.
        if (score != null && speech.Quality is { } quality
            && (quality switch
            {
                "Inspiring" => text.Interpolated($"Inspiring speech, score {score}"),
                "Effective" => text.Interpolated($"Effective speech, score {score}"),
                "Ordinary" => text.Interpolated($"Ordinary speech, score {score}"),
                "Weak" => text.Interpolated($"Weak speech, score {score}"),
                "Poor" => text.Interpolated($"Poor speech, score {score}"),
                _ => null
            }) is { } qualityLine)
        {
            lines.Add(new ChronicleSpeechLine(qualityLine, Aside: false));
        }
        if (EffectOf(speech, language) is { } effect)
        {
            // The effect is marked as supporting only for the player's own speech, and only when
            // it lowered morale or health.
            lines.Add(new ChronicleSpeechLine(effect, told.IsYours
                    && (speech.MoraleDelta < 0 || speech.HealthMultiplier < 1)));
        }
        if (speech.SergeantsTookCommand)
        {
            lines.Add(new ChronicleSpeechLine(text.Literal("Your sergeants took command"), Aside: false));
        }
        // If Martial is read but the Martial needed is not, no reason is printed.
        if (speech.Withheld switch
        {
            SpeechWithheld.BelowMartial when speech.Martial is { } martial
                && speech.MartialNeeded is { } needed
                => text.Interpolated($"No bonus: Martial {martial} is under the {needed} it needs"),
            SpeechWithheld.BelowMartial when speech.Martial is null
                => text.Literal("No bonus: Martial could not be read"),
            SpeechWithheld.UnmarkedAddress => text.Literal("No effect: only the plain address was given"),
            SpeechWithheld.ImpactSlider => text.Literal("No effect: Battle Settings has its impact at 0%"),
            _ => null
        } is { } withheld)
        {
            lines.Add(new ChronicleSpeechLine(withheld, Aside: true));
        }

        var causes = new List<string>();
        if (speech.MartialPoints != 0 && speech.Martial is { } martialTerm)
        {
            causes.Add(CharacterSheetWords.Skills(null, martialTerm, language) + " " + Signed(speech.MartialPoints));
        }
        if (speech.DiplomacyPoints != 0 && speech.Diplomacy is { } diplomacyTerm)
        {
            causes.Add(CharacterSheetWords.Skills(new(Diplomacy: diplomacyTerm), language: language) + " " + Signed(speech.DiplomacyPoints));
        }
        var traits = speech.Traits.Where(trait => trait is not null && !string.IsNullOrWhiteSpace(trait.Name) && trait.Points != 0).ToList();
        causes.AddRange(traits.Select(trait => trait.Name + " " + Signed(trait.Points)));
        if (causes.Count > 0)
        {
            // Non-breaking spaces keep each cause such as "Martial +3" whole when the row wraps.
            var joined = string.Join(" · ", causes.Select(cause => cause.Replace(' ', '\u00A0'))); // one unit: no line ends inside a cause
            lines.Add(new ChronicleSpeechLine(text.Interpolated($"From {joined}"), Aside: true));
        }
        // This line shows only when the traits listed add up to more, in size, than the trait
        // points the speech declared. Example: traits of +4 and +3 make 7 against a declared +5,
        // so the line reads "Traits count at most +5".
        if (speech.TraitPoints is { } declared
            && Math.Abs(traits.Sum(trait => trait.Points)) > Math.Abs(declared))
        {
            var cap = Signed(declared);
            lines.Add(new ChronicleSpeechLine(text.Interpolated($"Traits count at most {cap}"), Aside: true));
        }
        return lines;
    }

    /// <summary>The words for a speech's effect - morale and health together, or whichever of them the
    /// speech moved.</summary>
    private static string? EffectOf(ResultSpeech speech, string? language)
    {
        // When both values were read, both are worded as they are. When only one was read, it is
        // worded only if it actually moved: morale by at least 0.001, or health by at least 0.0001
        // from 1. The other value is filled in as no change (0 morale, 1 health).
        return speech.MoraleDelta is { } morale && speech.HealthMultiplier is { } health ? CommanderSpeechPlan.EffectWords(morale, health, language)
            : speech.MoraleDelta is { } moraleOnly && Math.Abs(moraleOnly) >= 0.001f ? CommanderSpeechPlan.EffectWords(moraleOnly, 1f, language)
            : speech.HealthMultiplier is { } healthOnly && Math.Abs(healthOnly - 1f) >= 0.0001f ? CommanderSpeechPlan.EffectWords(0f, healthOnly, language)
            : null;
    }

    /// <summary>The chronicle's top title - the war's name in capitals, or the chronicle's own title
    /// when the war has none.</summary>
    /// <param name="war">The chronicle's war; a missing or empty name reads as no name of its own.</param>
    public static string TopLine(StoryWar war, string? language = null)
    {
        // A null war reads like a war with no name rather than throwing, unlike the other wordings
        // here.
        return string.IsNullOrEmpty(war?.Name)
            ? (Translated(language) ? DomainText.For("Logs", language).Get("chronicle.heading") : "ILLUMINATED CHRONICLES")
            : war!.Name.ToUpperInvariant();
    }

    /// <summary>The top title for a tournament whose name is not known.</summary>
    public static string TournamentTopLine(string? language = null)
    {
        return DomainText.For("Logs", language).Get("title.tournament.unknown").ToUpperInvariant();
    }

    /// <summary>A dynasty heading - the dynasty's name in capitals.</summary>
    /// <param name="dynasty">The name received; blank is not a dynasty and reads <c>DYNASTY NOT KNOWN</c>.</param>
    public static string DynastyHeading(string? dynasty, string? language = null)
    {
        return string.IsNullOrWhiteSpace(dynasty)
            ? (Translated(language) ? DomainText.For("Logs", language).Get("chronicle.no_dynasty") : "DYNASTY NOT KNOWN")
            : dynasty.ToUpperInvariant();
    }

    /// <summary>The heading over the earlier battles in the reader's language - <see cref="EarlierHeading"/>
    /// in English.</summary>
    public static string EarlierHeadingInLanguage(string language)
    {
        return Translated(language) ? DomainText.For("Logs", language).Get("chronicle.earlier") : EarlierHeading;
    }

    /// <summary>One ruler of a chronicle - the name, the house where it differs from the dynasty, and
    /// the years of rule.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="ruler"/> is <c>null</c>.</exception>
    public static string Ruler(ChronicleRuler ruler, string? language = null)
    {
        if (ruler == null)
        {
            throw new ArgumentNullException(nameof(ruler));
        }

        if (Translated(language))
        {
            return ChronicleNarration.Ruler(ruler, language);
        }

        StoryPlayer player = ruler.Player;
        // The house is added only when both the house and the dynasty are known and the two
        // differ.
        string name = player.Dynasty is { } dynasty && player.House is { } house && house != dynasty
            ? player.Name + " " + house
            : player.Name;
        // A rule that began and ended in the same year prints that year once. Otherwise it prints
        // "…, 1066–1087 AD".
        return ruler.From is { } from
            ? ruler.To is { } to && from != to ? $"{name}, {from}–{to} AD" : $"{name}, {from} AD" : name;
    }

    /// <summary>
    /// The chronicle's totals: the battles fought and won, the enemy and your own dead, the champions
    /// killed and those by your hand, the duels and the tournament contests. Empty where nothing was
    /// fought and no contest was entered.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="totals"/> is <c>null</c>.</exception>
    public static string Totals(ChronicleTotals totals, string? language = null)
    {
        string N(int number) => number.ToString("N0", CultureInfo.InvariantCulture);
        // Example: 1 gives "1 battle" and 2 gives "2 battles".
        string Count(int number, string word) => N(number) + " " + word + (number == 1 ? string.Empty : "s");

        if (totals == null)
        {
            throw new ArgumentNullException(nameof(totals));
        }

        if (Translated(language))
        {
            return ChronicleNarration.Totals(totals, language);
        }

        var clauses = new List<string>();
        // Without any battle fought, the dead counts are left out rather than printed as 0.
        if (totals.Fought > 0)
        {
            clauses.Add(Count(totals.Fought, "battle") + ", " + N(totals.Won) + " won");
            clauses.Add("enemy dead " + N(totals.TheirDead));
            clauses.Add("yours " + N(totals.YourDead));
        }
        // This is true only for a value above zero.
        if (totals.ChampionsKilled is > 0 and var killed)
        {
            clauses.Add(Count(killed, "champion") + " killed");
        }
        if (totals.ByYourHand > 0)
        {
            clauses.Add(N(totals.ByYourHand) + " by your hand");
        }
        if (totals.Duels > 0)
        {
            clauses.Add(Count(totals.Duels, "duel") + ", " + N(totals.DuelsWon) + " won");
        }
        if (totals.Tournaments > 0)
        {
            clauses.Add(Count(totals.Tournaments, "tournament contest") + ", " + N(totals.TournamentsWon) + " won");
        }
        return string.Join(" · ", clauses);
    }

    /// <summary>
    /// Scores within 0.05 of a whole number print with no decimal; the rest print with one.
    /// Example: 12.96 prints "13" and 12.94 prints "12.9".
    /// </summary>
    private static string Points(double score)
    {
        double whole = Math.Round(score);
        double rounded = Math.Round(score, 1);
        return rounded.ToString(Math.Abs(score - whole) < 0.05 ? "0" : "0.0", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Only English is worded here. Every other language goes to the narration.
    /// </summary>
    private static bool Translated(string? language) => JalleDexLanguages.Resolve(language, null) != "english";

    /// <summary>A number always signed, in the invariant culture.</summary>
    internal static string Signed(int number) => number.ToString("+0;-0;0", CultureInfo.InvariantCulture);
}
