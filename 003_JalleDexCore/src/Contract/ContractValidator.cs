/*
 * Checks battle requests and battle results against the contract and returns each problem its
 * checks find as a plain-English sentence; an empty list means none was found. Each public
 * Problems overload creates one list and passes it to private helpers that append to it, so
 * messages come out in the order the checks run, and checking goes on past a fault except where a
 * missing piece would make later checks meaningless. The request pass covers schema, identity,
 * source settings, sides, duel and contest terms, authored scenes, wall machines and heraldry. The
 * result pass covers outcome, sides, troop arithmetic and casualty reconciliation, and the pairing
 * overload compares the two only when each is clean on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Core.Contract
{
    /// <summary>
    /// Whether a request will do, and whether a result answers one.
    /// </summary>
    public static class ContractValidator
    {
        /// <summary>What is wrong with a request, in plain words; empty when there is nothing.</summary>
        public static IReadOnlyList<string> Problems(BattleRequest request)
        {
            // One list collects every problem; the helpers below append to it rather than
            // returning their own, so callers get all faults at once instead of the first.
            List<string> problems = new List<string>();

            // A null request yields exactly one problem and nothing else is checked, since every
            // later step reads members of the request.
            if (request is null)
            {
                problems.Add("the request is empty");
                return problems;
            }

            // The schema must match exactly, case included; any other string, or null, adds one
            // problem but checking continues so the rest of the request is still reported.
            if (!string.Equals(request.Schema, "battle-request/v1", StringComparison.Ordinal))
            {
                problems.Add(request.Schema is null
                    ? "the request declares no schema, and this build reads 'battle-request/v1'"
                    : "the request is schema '" + request.Schema + "', and this build reads 'battle-request/v1'");
            }

            if (string.IsNullOrWhiteSpace(request.BattleId))
            {
                problems.Add("the request has no battle id, so a result could not be matched back to it");
            }

            // An unset creation time is the default DateTimeOffset value; any other value, however
            // old, passes.
            if (request.CreatedUtc == default(DateTimeOffset))
            {
                problems.Add("the request has no creation time");
            }

            // The order of these calls fixes the order of the messages. Source checks get the
            // engagement because the siege ceiling and the sally-out rule depend on it; the
            // contest classes add their own problems, and the joust host's banner goes through the
            // same banner check as every other banner.
            ProblemsWithSource(request.Source, request.Engagement, problems);
            ProblemsWithSides(request, problems);
            ProblemsWithDuel(request, problems);
            problems.AddRange(MeleeContest.Problems(request));
            problems.AddRange(ArcheryContest.Problems(request));
            problems.AddRange(JoustContest.Problems(request));
            ProblemsWithRealmBanner(request.Joust?.HostBanner, "joust host", problems);
            ProblemsWithAuthoredScene(request, problems);
            ProblemsWithDefenderMachines(request, problems);

            // A heading is optional, but one that is present must carry a non-blank title.
            if (request.Heading is { } heading && string.IsNullOrWhiteSpace(heading.Title))
                problems.Add("the request's heading has no title");

            if (request.Heading?.War is { } war)
            {
                if (string.IsNullOrWhiteSpace(war.Name))
                    problems.Add("the heading's war has no name");

                // The attacking and defending lists run through one loop; the first tuple item
                // only supplies the article so the message reads "an attacking" or "a defending".
                foreach (var (side, role, realms) in new[]
                         {
                             ("an", "attacking", war.Attackers),
                             ("a", "defending", war.Defenders),
                         })
                {
                    // A side with no realms, a null entry, or an unnamed entry gets a single
                    // problem, and per-realm checks are skipped for that side because of the else.
                    if (realms is null || realms.Count == 0
                        || realms.Any(entry => entry is null || string.IsNullOrWhiteSpace(entry.Name)))
                        problems.Add($"the heading's war has {side} {role} side with nobody named on it");
                    else
                        for (int index = 0; index < realms.Count; index++)
                        {
                            // Per-realm checks use the realm's position in the list as its label,
                            // so a message reads like "the heading's war's attacking realm 0 ...".
                            ProblemsWithRealmBanner(realms[index].Banner,
                                $"the heading's war's {role} realm {index}", problems);

                            // A title key may be left out (null), but one that is present must not
                            // be blank; the same present-then-not-blank pattern applies to the
                            // vassal overlord below.
                            if (realms[index].TitleKey is { } titleKey && string.IsNullOrWhiteSpace(titleKey))
                                problems.Add("the heading's war's " + role + " realm " + index
                                    + " has a blank title key");
                            // The tier is optional; when given it must be a defined member other
                            // than Unknown, which also rejects numbers cast into the enum.
                            if (realms[index].Tier is { } tier && !WasStated(tier, RealmTier.Unknown))
                                problems.Add("the heading's war's " + role + " realm " + index
                                    + " has a title rank that is not one CK3 has");
                            if (realms[index].VassalOf is { } overlord && string.IsNullOrWhiteSpace(overlord))
                                problems.Add("the heading's war's " + role + " realm " + index
                                    + " is a vassal of a blank name");
                            // Zero contribution and zero losses are allowed; only negatives are
                            // reported.
                            if (realms[index].Contribution < 0 || realms[index].BattleLosses < 0)
                                problems.Add("the heading's war's " + role + " realm " + index
                                    + " has a contribution or losses below nothing");
                        }
                }

                // The ledger is optional, but once present each side and the war score must be
                // there.
                if (war.Ledger is { } ledger)
                {
                    foreach (var (konfiguracja, side) in new[]
                             {
                                 ("attacking", ledger.Attackers),
                                 ("defending", ledger.Defenders),
                             })
                    {
                        // A missing side and an incomplete side are separate messages; IsWhole
                        // decides the second case.
                        if (side is null)
                            problems.Add("the heading's war's ledger has no " + konfiguracja + " side");
                        else if (!side.IsWhole())
                            problems.Add("the heading's war's ledger has a count missing or below nothing"
                                         + " on its " + konfiguracja + " side");
                    }

                    // Objectives must be present; the total is only range-checked when objectives
                    // exist, because of the else-if.
                    if (ledger.Score is null)
                        problems.Add("the heading's war's ledger has no war score");
                    else
                    {
                        // What is checked is that the number exists at all, and that it is one
                        // CK3 could hold.
                        if (ledger.Score.Objectives is null)
                            problems.Add("the heading's war's ledger has no war score from objectives");
                        else if (ledger.Score.Total is { } total && (total is < -100 or > 100))
                            problems.Add("the heading's war's war score is " + ledger.Score.Total
                                         + ", past CK3's ±100");
                    }
                }
            }

            return problems;
        }

        /// <summary>
        /// The wall machines the request puts on the walls: a ballista or a catapult, plain or
        /// throwing fire. A name that is none of these, and a list longer than there are points
        /// to put them on, are the Launcher's to be told plainly before the request is sent, not
        /// something to be silently trimmed into looking right.
        /// </summary>
        private static void ProblemsWithDefenderMachines(BattleRequest request, List<string> problems)
        {
            // No scene, or a scene with no machine list, means nothing to check here.
            IReadOnlyList<string> wanted = request.Scene?.DefenderMachines;
            if (wanted is null) return;

            // Over four machines gives one count problem, and every name is still checked, so five
            // bad names yield six messages.
            if (wanted.Count > 4)
                problems.Add($"the request puts {wanted.Count} engines on the walls, and a castle has points "
                             + "for 4");

            // Each name must parse as a defensive siege engine; the parsed value is discarded,
            // since only validity matters here.
            foreach (string item in wanted)
                if (!DefensiveSiegeEquipment.TryParse(item, out _))
                    problems.Add("the request puts the engine '" + item + "' on the walls, which is none of "
                                 + "ballista, fire_ballista, catapult or fire_catapult");
        }


        private static void ProblemsWithAuthoredScene(BattleRequest request, List<string> problems)
        {
            RequestScene scene = request.Scene;
            // The scene counts as authored only when it sets a kind, a layout or a crowd culture;
            // a scene that sets none of these, even with a scene id, is not checked here.
            if (scene is null || (scene.Kind is null && scene.Layout is null && scene.CrowdCulture is null))
                return;

            // The engagement must be one of the four small fights, and the kind must be exactly
            // "duel" or "arena"; both conditions fold into this one flag.
            bool supportedEngagement = request.Engagement is EngagementKind.Duel or EngagementKind.Melee
                or EngagementKind.Archery or EngagementKind.Joust;
            if (supportedEngagement && scene.Kind is "duel" or "arena")
                supportedEngagement = true;
            else supportedEngagement = false;

            // IsStableIdentifier is false for null, so the short circuit keeps StartsWith from
            // running on a null tag. For example "sb_yard_2" with layout "sb_layout_ring" passes,
            // while "sb_Yard" fails on the capital letter and "yard_2" fails on the prefix. All
            // failures share one message.
            if (!supportedEngagement
                || !IsStableIdentifier(scene.SceneId)
                || !scene.SceneId.StartsWith("sb_", StringComparison.Ordinal)
                || !IsStableIdentifier(scene.Layout)
                || !scene.Layout.StartsWith("sb_layout_", StringComparison.Ordinal))
                problems.Add("an authored scene needs a duel, melee, archery or joust engagement, a duel or arena kind, and a safe sb_ scene and sb_layout_ tag");
            // Read as a pair: an arena must have the crowd culture "japanese", and any crowd
            // culture given must be "japanese" on an arena. So an arena with no culture, a duel
            // with "japanese", or an arena with another culture each add this problem.
            if (scene.Kind == "arena" && scene.CrowdCulture != "japanese" ||
                scene.CrowdCulture is not null && (scene.Kind != "arena" || scene.CrowdCulture != "japanese"))
                problems.Add("the authored crowd profile must be japanese and belongs only to an arena");
        }

        /// <summary>What is wrong with a result, again in plain words.</summary>
        public static IReadOnlyList<string> Problems(BattleResult result)
        {
            // Built the same way as the request check: one list, with the null case answered
            // alone.
            var problems = new List<string>();

            if (result is null)
            {
                problems.Add("the result is empty");
                return problems;
            }

            // Result schema is matched exactly, like the request schema, and a mismatch does not
            // stop the other checks.
            if (!string.Equals(result.Schema, "battle-result/v1", StringComparison.Ordinal))
            {
                problems.Add(result.Schema is null
                    ? "the result declares no schema, and this build reads 'battle-result/v1'"
                    : "the result is schema '" + result.Schema + "', and this build reads 'battle-result/v1'");
            }

            if (string.IsNullOrWhiteSpace(result.BattleId))
            {
                problems.Add("the result has no battle id, so it cannot be matched to the battle it came from");
            }

            // An Unknown outcome, or a number with no enum member, counts as not saying who won.
            if (!IsARealOutcome(result.Outcome))
            {
                problems.Add("the result does not say who won");
            }

            if (result.CompletedUtc == default(DateTimeOffset))
            {
                problems.Add("the result has no completion time");
            }

            // An abandoned battle carries nothing, and that is allowed to be nothing.
            if (result.Outcome != BattleOutcome.Abandoned || result.Sides != null)
            {
                ProblemsWithResultSides(result, problems);
            }

            return problems;
        }

        /// <summary>What is wrong with the pairing of a fight and its report.</summary>
        public static IReadOnlyList<string> Problems(BattleRequest request, BattleResult result)
        {
            // The pairing first runs both single checks, so its list starts with every request
            // problem and then every result problem.
            var problems = new List<string>();
            problems.AddRange(Problems(request));
            problems.AddRange(Problems(result));
            // Comparison only happens when both documents are individually clean; with any earlier
            // problem the contest result checks would be reading data already known to be wrong.
            if (request is null || result is null || problems.Count > 0)
            {
                return problems;
            }

            // Battle ids must match exactly and case-sensitively, since the id is what ties a
            // result to its request.
            if (!string.Equals(request.BattleId, result.BattleId, StringComparison.Ordinal))
            {
                problems.Add("this result is for battle '" + result.BattleId + "' but the request is '"
                             + request.BattleId + "'");
            }

            // Each contest class compares the request and result on its own terms and adds what it
            // finds.
            problems.AddRange(MeleeContest.ResultProblems(request, result));
            problems.AddRange(ArcheryContest.ResultProblems(request, result));
            problems.AddRange(JoustContest.ResultProblems(request, result));
            return problems;
        }

        private static void ProblemsWithSource(RequestSource source, EngagementKind engagement,
                                               List<string> problems)
        {
            // Source settings are optional as a whole; without them no setting is checked.
            if (source is null)
            {
                return;
            }

            // Scale must lie in (0, 1]. Written as a negated greater-than so NaN also fails: 0.5
            // and 1.0 pass, while 0, -0.2, 1.1 and NaN are reported.
            if (!(source.Scale > 0.0) || source.Scale > 1.0)
            {
                problems.Add("the request scales by " + source.Scale + ", which is not a fraction of CK3's men");
            }

            // The total budget must be at least one troop; there is no upper bound checked here.
            if (source.MaxTotalTroops < 1)
            {
                problems.Add("the request budgets " + source.MaxTotalTroops + " troops for the whole battle");
            }

            // A siege is held to a lower ceiling on the field than a field battle.
            bool siege = engagement == EngagementKind.Siege;

            // On-field size is optional; when given, OnFieldBudget decides validity with the siege
            // flag, and the message quotes 200-3000 for a siege or 200-6000 otherwise.
            if (source.MaxOnFieldTroops is { } onField
                && !OnFieldBudget.IsValidRequest(onField, siege))
            {
                problems.Add("the request asks for " + onField + " soldiers on the field at once, outside "
                             + $"200-{(siege ? 3000 : 6000)}");
            }

            // Levies per group are optional and judged by LevyGroups; the message quotes 100-6000.
            if (source.LeviesInOneGroup is { } perGroup
                && !LevyGroups.IsValidPerGroup(perGroup))
            {
                problems.Add("the request puts at most " + perGroup + " levies in one group, outside "
                             + "100-6000");
            }

            // Levy and men-at-arms banner sizes share one rule, so a single loop checks both and
            // labels each message with its kind.
            foreach ((int? menPerBanner, string menWho) in new[]
                     {
                         (source.LevyMenPerBanner, "levy"),
                         (source.MenAtArmsMenPerBanner, "men-at-arms"),
                     })
            {
                if (menPerBanner is { } every && !BannerPlan.IsValidMenPerBanner(every))
                {
                    problems.Add("the request gives a " + menWho + " banner to every " + every + " men, outside "
                                 + "100-500");
                }
            }

            // The battle AI name must parse; the message lists the names a request may use.
            if (source.BattleAi is { } wanted
                && !BattleAi.TryParse(wanted, out _))
            {
                problems.Add("the request asks for the battle AI '" + wanted + "', which is none of "
                             + "jalledex, jalledex2, jalledex3, bannerlord or rbm");
            }

            // Banner cloth detail is likewise parsed only to test it, and the parsed value is
            // thrown away.
            if (source.BannerClothDetail is { } clothWanted
                && !BannerClothDetail.TryParse(clothWanted, out _))
            {
                problems.Add("the request asks for the banner cloth detail '" + clothWanted + "', which is none of "
                             + "off, normal or extra");
            }

            if (source.Sashimono is { } sashimono)
            {
                // The share bounds are inclusive: 1 and 100 pass, 0 or 101 are reported.
                if (sashimono.Share is < 1 or > 100)
                    problems.Add($"the request's sashimono share is {sashimono.Share}%, outside 1–100%");
                // Both the rider list and the foot list must be non-null and non-empty, and no
                // entry in either may be blank; failing any part adds the single message below.
                if (!(sashimono.Riders is { Count: > 0 } riders && sashimono.Foot is { Count: > 0 } everyone
                      && !riders.Concat(everyone).Any(string.IsNullOrWhiteSpace)))
                    problems.Add("the request's sashimono give a rider or a man on foot no flag, or name a flag with no item");
            }

            // Speech mode is matched exactly against three lowercase words, so "On" or "OFF" are
            // reported as unknown.
            if (source.CommanderSpeeches is { } speechMode
                && speechMode is not ("on" or "subtitles" or "off"))
                problems.Add("the request names an unknown commander speech mode '" + speechMode + "'");
            // Morale and health impacts accept 0 to 200 inclusive; the minimum Martial for a
            // positive speech accepts 0 to 100.
            if (source.CommanderSpeechMoralePercent is { } speechMorale
                && speechMorale is < 0 or > 200)
                problems.Add("the request's commander speech morale impact is " + speechMorale + "%, outside 0–200%");
            if (source.CommanderSpeechHealthPercent is { } speechHealth
                && speechHealth is < 0 or > 200)
                problems.Add("the request's commander speech health impact is " + speechHealth + "%, outside 0–200%");
            if (source.CommanderSpeechPositiveMartial is { } morale
                && morale is < 0 or > 100)
                problems.Add("the request's minimum Martial for a positive speech is " + morale + ", outside 0–100");

            // The prowess-to-skill scheme arrives as several values, each with its own slider
            // range. Validate it as the values the sliders hold.
            if (source.ProwessScaling is { } prowessScaling
                && !prowessScaling.IsValid())
                problems.Add("the request's prowess scaling (starting skill " + prowessScaling.StartingSkill
                             + ", skill from prowess " + prowessScaling.SkillFromProwess
                             + ", health from prowess " + prowessScaling.HealthFromProwess
                             + ", skill cap " + prowessScaling.SkillCap + ") is outside the Battle Settings sliders' ranges "
                             + "(0–200, 0–2000, 0–400, 100–500)");

            // Valid values are 0 to 51, where 51 is the Off setting as the message puts it; 52 or
            // -1 are reported.
            if (source.MountedChampions is { } champions
                && champions is < 0 or > 51)
                problems.Add("the request's Mounted Champions is " + champions + ", outside "
                             + "0–50 and Off (51)");
            // Joust AI training is a percentage, bounded 0 to 100 inclusive.
            if (source.JoustAiTraining is { } jousting
                && jousting is < 0 or > 100)
                problems.Add("the request's jousting AI training is " + jousting + "%, outside 0–100%");

            if (source.Performance is { } performance)
            {
                // A retention policy is rejected when it is Unknown or when it is a number with no
                // enum member.
                if (performance.CorpsePolicy == CorpseRetentionMode.Unknown
                    || !Enum.IsDefined(typeof(CorpseRetentionMode), performance.CorpsePolicy))
                    problems.Add("the request names an unknown body retention policy");
                // The animation interval is not nullable here; its bounds are 100 and 500
                // milliseconds, both inclusive.
                if (performance.DistantAnimationIntervalMilliseconds is < 100 or > 500)
                    problems.Add("the request's distant animation interval is outside 100–500 milliseconds");
            }

            // Validity here means clamping leaves the value as it is, so the helper's clamp range
            // is the rule; the message states it as 30-100.
            if (source.CavalryReturnLossPercent is { } worn
                && CavalryReturn.Clamp(worn) != worn)
                problems.Add("the request has a wing of horse come back behind the line at " + worn + "% of"
                             + " its riders lost, outside 30-100");

            // Rank depth uses the same unchanged-by-clamp test.
            if (source.RankDepth is { } depth
                && RankDepth.Clamp(depth) != depth)
                problems.Add("the request has its blocks fight " + depth + " ranks deep, which is none of the"
                             + " choices");

            // Only an explicit true is checked; false or null pass for every engagement.
            if (source.SallyOut is true && engagement != EngagementKind.Field)
                problems.Add("the request says its garrison sallies out, but it is a '" + engagement
                             + "' fight, not a field battle");

            // The keep capture chance also uses the unchanged-by-clamp test, quoted as 0-100.
            if (source.KeepCaptureChance is { } chance
                && KeepCapture.Clamp(chance) != chance)
                problems.Add("the request gives a " + chance + "% chance of taking a knocked-out man in the"
                             + " keep prisoner, outside 0-100");

            // The optional CK3 process id and start time name one exact CK3 process, and
            // must appear together.
            if ((source.Ck3Pid is not null) != (source.Ck3StartedUtcTicks is not null))
                problems.Add("the request identifies only part of its CK3 process instance; pid and start time must appear together");
            // Each part of the CK3 pair must also be positive on its own, so a pid of 0 fails here
            // even when the start time is present.
            if (source.Ck3Pid is { } ck3Pid && ck3Pid <= 0)
                problems.Add($"the request names CK3 process id {source.Ck3Pid}, which is not valid");
            if (source.Ck3StartedUtcTicks is { } ck3Started && ck3Started <= 0)
                problems.Add($"the request names CK3 process start ticks {source.Ck3StartedUtcTicks}, which is not valid");

            // The Host identity's three fields must arrive together, and with the CK3
            // process they belong to.
            bool hostReference = source.HostPid is not null
                || source.HostStartedUtcTicks is not null
                || !string.IsNullOrWhiteSpace(source.HostLeaseId);
            bool completeHostReference = source.HostPid is not null
                && source.HostStartedUtcTicks is not null
                && !string.IsNullOrWhiteSpace(source.HostLeaseId);
            if (hostReference != completeHostReference)
                problems.Add("the request identifies only part of its Host operation; pid, start time and lease id must appear together");
            // A complete Host reference also needs a CK3 pid; the pairing rule above then requires
            // the CK3 start time too.
            if (completeHostReference && source.Ck3Pid is null)
                problems.Add("the request identifies a Host operation without its exact CK3 process instance");
            if (source.HostPid is { } hostPid && hostPid <= 0)
                problems.Add($"the request names Host process id {source.HostPid}, which is not valid");
            if (source.HostStartedUtcTicks is { } hostStarted && hostStarted <= 0)
                problems.Add($"the request names Host process start ticks {source.HostStartedUtcTicks}, which is not valid");
            // The lease id must parse as a GUID in the "N" format, 32 hex digits with no hyphens,
            // and must equal its own lowercase form; an uppercase hex digit fails the second test
            // even though it parses.
            if (source.HostLeaseId is { } leaseId
                && (!Guid.TryParseExact(leaseId, "N", out _)
                    || !string.Equals(leaseId, leaseId.ToLowerInvariant(), StringComparison.Ordinal)))
                problems.Add("the request names Host operation lease '" + leaseId
                             + "', which is not a lowercase 32-character id");
        }

        private static void ProblemsWithSides(BattleRequest request, List<string> problems)
        {
            // Anything other than two sides ends side checking at once, since every later step
            // here assumes two sides; a null list is reported as having 0.
            if (request.Sides is null || request.Sides.Count != 2)
            {
                problems.Add("a battle needs exactly two sides and the request has "
                             + (request.Sides?.Count ?? 0));
                return;
            }

            // A null side also ends checking here, so later lambdas can read side members without
            // null tests.
            if (request.Sides.Any(side => side is null))
            {
                problems.Add("the request has a side that is missing entirely");
                return;
            }

            // One message per side whose role is Unknown or undefined; two such sides give two
            // messages.
            foreach (RequestSide side in request.Sides.Where(
                         side => !WasStated(side.Role, SideRole.Unknown)))
            {
                problems.Add("a side does not say whether it is attacking or defending");
            }

            // With two sides, exactly one attacker and one defender means one of each; two
            // attackers fail both counts but add one message.
            if (request.Sides.Count(side => side.Role == SideRole.Attacker) != 1 ||
                request.Sides.Count(side => side.Role == SideRole.Defender) != 1)
            {
                problems.Add("a battle needs exactly one attacker and one defender");
            }

            // The message quotes the actual count, so it reads "marks 0" or "marks 2".
            if (request.Sides.Count(side => side.IsPlayerSide) != 1)
            {
                problems.Add("exactly one side is yours, and the request marks "
                             + request.Sides.Count(side => side.IsPlayerSide));
            }

            // These three lists gather across both sides so that an id or handle reused on the
            // other side is still caught; commander and knight positions are gathered per side
            // just below.
            var formationIds = new List<string>();
            var heroIds = new List<string>();
            var heroHandles = new List<int>();
            foreach (RequestSide side in request.Sides)
            {
                // The role name, such as "attacker", labels every message for this side.
                string role = Name(side.Role);
                var commanderPositions = new List<int>();
                var knightPositions = new List<int>();
                if (string.IsNullOrWhiteSpace(side.Culture))
                    problems.Add("the " + role + " side has no culture");
                CheckText(side.RealmName, "the " + role + " side");
                CheckRealmBanner(side.RealmBanner, "the " + role + " side");

                // A side with no CK3 realms uses an empty list, which makes the realm loop a no-op
                // and skips the realm-index bounds checks below.
                IReadOnlyList<RequestCk3Realm> sideRealms = side.Ck3?.Realms ?? Array.Empty<RequestCk3Realm>();
                for (int realmIndex = 0; realmIndex < sideRealms.Count; realmIndex++)
                {
                    CheckText(sideRealms[realmIndex].RealmName,
                        $"{role} realm {realmIndex}");
                    CheckRealmBanner(sideRealms[realmIndex].Banner,
                        $"{role} realm {realmIndex}");
                    CheckKnightWord(sideRealms[realmIndex].Knights,
                        $"{role} realm {realmIndex}", problems);
                    // A given owner handle must not be the absent handle.
                    if (sideRealms[realmIndex].OwnerHandle is { } ownerHandle
                        && PackedHandle.IsAbsent(ownerHandle))
                    {
                        problems.Add($"{role} realm {realmIndex} has an absent owner handle");
                    }
                    // A primary heir is reported when its handle is absent, when the realm has no
                    // present owner, or when it equals the owner, so an heir is only valid beside
                    // a distinct present owner.
                    if (sideRealms[realmIndex].PrimaryHeirHandle is { } heirHandle
                        && (PackedHandle.IsAbsent(heirHandle)
                            || !PackedHandle.IsPresent(sideRealms[realmIndex].OwnerHandle)
                            || heirHandle == sideRealms[realmIndex].OwnerHandle))
                    {
                        problems.Add($"{role} realm {realmIndex} has an invalid primary heir handle for its owner");
                    }
                    // An arms key must be "house:" followed by a number that parses and is not the
                    // absent handle. For example "house:42" passes if 42 is not absent, while
                    // "house:" alone, "House:42" and "house:x" fail; parsing uses the invariant
                    // culture and accepts a sign and surrounding white space.
                    if (sideRealms[realmIndex].ArmsKey is { } armsKey
                        && (armsKey.Length <= 6
                            || !armsKey.StartsWith("house:", StringComparison.Ordinal)
                            || !int.TryParse(armsKey.Substring(6), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out int armsHandle)
                            || PackedHandle.IsAbsent(armsHandle)))
                    {
                        problems.Add($"{role} realm {realmIndex} has an invalid house arms key");
                    }
                    // House name is optional, but blank when given is reported.
                    if (sideRealms[realmIndex].HouseName is { } houseName
                        && string.IsNullOrWhiteSpace(houseName))
                    {
                        problems.Add($"{role} realm {realmIndex} has a blank house name");
                    }
                }
                // Guard checks get the side's realms so each guard can be matched to the realm it
                // sits in.
                ProblemsWithKingsGuards(side, sideRealms, role, problems);
                // Only formations that list who raised them are passed on; the local realm-name
                // and banner checks go along as delegates so those messages land in this same
                // list.
                foreach (RequestFormation removedContingent in side.Formations ?? Array.Empty<RequestFormation>())
                {
                    if (removedContingent?.RaisedBy is { } raisedByList)
                        ProblemsWithRaisedBy(removedContingent, raisedByList, role, CheckText, CheckRealmBanner,
                            problems);
                }
                // Upper bounds on realm indexes are only checked when the side lists realms;
                // negative indexes are checked elsewhere whatever the realm count.
                if (sideRealms.Count > 0)
                {
                    foreach (var formation in side.Formations ?? Array.Empty<RequestFormation>())
                    {
                        RequestTroopSource troopSource = formation?.Ck3;
                        // A formation with no CK3 source is skipped here, because
                        // ProblemsWithFormation reports that case itself.
                        if (troopSource is not null && troopSource.RealmIndex >= sideRealms.Count)
                            problems.Add($"{role} formation '{formation.Id}' points at realm "
                                         + $"{troopSource.RealmIndex} and the side has {sideRealms.Count}");
                    }
                    foreach (var hero in side.Heroes ?? Array.Empty<RequestHero>())
                    {
                        // A hero with no realm index is not bound to a realm and is not checked
                        // here.
                        if (hero?.RealmIndex is { } heroRealm
                            && heroRealm >= sideRealms.Count)
                            problems.Add($"{role} character '{hero.Id}' fights for realm "
                                         + $"{heroRealm} and the side has {sideRealms.Count}");
                    }
                    // The player's realm index must point inside this side's realm list.
                    if (side.PlayerRealmIndex is { } playerRealm
                        && playerRealm >= sideRealms.Count)
                        problems.Add($"{role} says the player's realm is {playerRealm} "
                                     + $"and the side has {sideRealms.Count}");
                }
                foreach (var hero in side.Heroes ?? Array.Empty<RequestHero>())
                {
                    // A negative realm index or age is reported whether or not the side lists
                    // realms.
                    if (hero?.RealmIndex is { } plural && plural < 0)
                        problems.Add($"{role} character '{hero.Id}' fights for realm {hero.RealmIndex}");
                    if (hero?.Age is { } age && age < 0)
                        problems.Add($"{role} character '{hero.Id}' is {hero.Age} years old");
                    // A combat culture may be left out, but one that is given must not be blank.
                    if (hero?.CombatCulture is not null
                        && string.IsNullOrWhiteSpace(hero.CombatCulture))
                        problems.Add($"{role} character '{hero.Id}' has an empty personal combat culture");
                    if (hero?.RoyalWeapon is { } royalWeaponChoice)
                    {
                        int? heroRealm = hero.RealmIndex;
                        // The court is the hero's realm only when its index is in range; an
                        // out-of-range or missing index leaves it null, which makes the royal
                        // weapon choice invalid.
                        RequestCk3Realm court = heroRealm is { } receivingRealm
                                                && receivingRealm >= 0 && receivingRealm < sideRealms.Count
                            ? sideRealms[receivingRealm]
                            : null;
                        // The realm must be of a tier that holds court and have a present owner,
                        // and the hero must be that owner, matched by a present CK3 handle.
                        bool courtRealm = court is not null
                            && BannerPlan.HoldsCourt(court.RealmName?.Tier)
                            && PackedHandle.IsPresent(court.OwnerHandle);
                        bool courtRuler = court is not null
                            && PackedHandle.IsPresent(hero.Ck3Handle)
                            && hero.Ck3Handle == court.OwnerHandle;
                        // A royal weapon choice passes only if every part holds: band Elite or
                        // Finest, a non-blank culture, an equipment year of 867 or later, at least
                        // one catalog entry for that culture, year and band, and the court and
                        // ruler conditions above. Any single failure adds the same one message.
                        if (royalWeaponChoice.Band is not
                                (RoyalWeaponBand.Elite or RoyalWeaponBand.Finest)
                            || string.IsNullOrWhiteSpace(royalWeaponChoice.Culture)
                            || royalWeaponChoice.EquipmentYear < 867
                            || RoyalWeaponCatalog.For(royalWeaponChoice.Culture,
                                royalWeaponChoice.EquipmentYear, royalWeaponChoice.Band).Count == 0
                            || !courtRealm || !courtRuler)
                            problems.Add($"{role} character '{hero.Id}' has an invalid royal weapon choice");
                    }
                    // Each trait must be non-null with both a key and a name; one message per bad
                    // trait.
                    foreach (var personalTrait in hero?.Traits ?? Array.Empty<RequestTrait>())
                    {
                        if (personalTrait is null || string.IsNullOrWhiteSpace(personalTrait.Key)
                            || string.IsNullOrWhiteSpace(personalTrait.Name))
                            problems.Add($"{role} character '{hero.Id}' carries a trait with no key or no name");
                    }
                    foreach (var equipmentPiece in hero?.Pieces ?? Array.Empty<RequestPiece>())
                    {
                        // A piece must be non-null, use a slot listed in RequestPiece.Slots, name
                        // an item, and state its rule; all four failures share one message.
                        if (equipmentPiece is null
                            || !RequestPiece.Slots.Contains(equipmentPiece.Slot)
                            || string.IsNullOrWhiteSpace(equipmentPiece.ItemId)
                            || equipmentPiece.Only == RequestPieceRule.Unknown)
                            problems.Add($"{role} character '{hero.Id}' wears a piece with no armour slot, no item"
                                         + " or no rule it goes on by");
                    }
                }
                if (side.PlayerRealmIndex is { } claimedRealm && claimedRealm < 0)
                    problems.Add($"{role} says the player's realm is {side.PlayerRealmIndex}");
                // Only the player's side may name a player realm; the other side naming any index,
                // even a valid one, is reported.
                if (!side.IsPlayerSide && side.PlayerRealmIndex is { } notPlayer)
                    problems.Add($"{role} is not the player's side and names realm {notPlayer} as his");
                var count = side.Ck3;
                // The side's CK3 counts are optional; when present, none of soldiers, men-at-arms
                // or levies may be negative.
                if (count is not null &&
                    (count.Soldiers < 0 || count.MenAtArms < 0 || count.Levies < 0))
                {
                    problems.Add("the " + role + " side reports a negative number of men");
                }
                // A null formation list is reported, while an empty one is allowed as long as the
                // side has at least one named character, so a side of heroes only is valid.
                if (side.Formations is null)
                    problems.Add("the " + role + " side does not list its formations");
                else if (side.Formations.Count == 0 && (side.Heroes?.Count ?? 0) <= 0)
                    problems.Add("the " + role + " side has nobody to field: no regiment and no named character");
                else
                    foreach (RequestFormation formation in side.Formations)
                    {
                        if (formation is null)
                            problems.Add("the " + role + " side has a formation that is missing entirely");
                        else
                        {
                            ProblemsWithFormation(role, formation, problems);
                            // Only non-blank ids join the duplicate check; a blank id has already
                            // been reported by ProblemsWithFormation and would otherwise also show
                            // up as a duplicate.
                            if (!string.IsNullOrWhiteSpace(formation.Id))
                                formationIds.Add(formation.Id);
                        }
                    }

                if (side.Heroes is not null)
                    foreach (RequestHero hero in side.Heroes)
                    {
                        // A character with no id gets one message and none of the per-character
                        // checks, and is left out of the duplicate lists.
                        if (hero is null)
                            problems.Add("the " + role + " side has a character that is missing entirely");
                        else if (string.IsNullOrWhiteSpace(hero.Id))
                            problems.Add("the " + role + " side has a character with no id");
                        else
                        {
                            if (string.IsNullOrWhiteSpace(hero.Name))
                                problems.Add("the " + role + " side has a character, '" + hero.Id + "', with no name");
                            if (string.IsNullOrWhiteSpace(hero.TroopId))
                                problems.Add("the " + role + " side has a character, '" + hero.Id + "', with no Bannerlord troop");
                            if (!WasStated(hero.Role, HeroRole.Unknown))
                                problems.Add("the " + role + " side has a character, '" + hero.Id + "', who does not say whether they command or are a knight");

                            // A handle of exactly -1 is rejected outright; per the message, an
                            // absent character is sent as null.
                            if (hero.Ck3Handle == -1)
                                problems.Add("the " + role + " side has a character, '" + hero.Id + "', whose CK3 handle is -1 — absence must arrive as null, because -1 names the levy row");

                            RequestHeroSource source = hero.Source;
                            if (source is not null)
                            {
                                // A source must name at least one position, and the positions must
                                // agree with the role both ways: a commanding role needs a
                                // commander position and a commander position needs a commanding
                                // role, and the same pairing holds for knights.
                                if (source.CommanderIndex is null && source.KnightIndex is null)
                                    problems.Add("the " + role + " side has a character, '" + hero.Id + "', whose CK3 source names no commander or knight position");
                                if (source.CommanderIndex is < 0)
                                    problems.Add("the " + role + " side has a character, '" + hero.Id + "', with a negative commander position");
                                if (source.KnightIndex is < 0)
                                    problems.Add("the " + role + " side has a character, '" + hero.Id + "', with a negative knight position");
                                if (HeroRoles.Commands(hero.Role) && source.CommanderIndex is null)
                                    problems.Add("the " + role + " side has a character, '" + hero.Id + "', who commands but whose source has no commander position");
                                if (source.CommanderIndex is not null && !HeroRoles.Commands(hero.Role))
                                    problems.Add("the " + role + " side has a character, '" + hero.Id + "', whose source says commander but whose role does not command");
                                if (HeroRoles.HasKnightRole(hero.Role) && source.KnightIndex is null)
                                    problems.Add("the " + role + " side has a character, '" + hero.Id + "', who has a knight role but whose source has no knight position");
                                if (source.KnightIndex is not null && !HeroRoles.HasKnightRole(hero.Role))
                                    problems.Add("the " + role + " side has a character, '" + hero.Id + "', whose source says knight but whose role has no knight capability");

                                // Only non-negative positions are kept for the duplicate check;
                                // negatives are already reported above.
                                if (source.CommanderIndex is int commanderPosition and >= 0)
                                    commanderPositions.Add(commanderPosition);
                                if (source.KnightIndex is int knightPosition and >= 0)
                                    knightPositions.Add(knightPosition);
                            }

                            heroIds.Add(hero.Id);
                            // Only present handles join the handle list, so absent ones never
                            // count as duplicates of each other.
                            if (PackedHandle.IsPresent(hero.Ck3Handle))
                                heroHandles.Add(hero.Ck3Handle.Value);
                        }
                    }

                // Positions are unique within a side, so commander 0 on the attacking side and
                // commander 0 on the defending side are both allowed.
                foreach (int duplicated in Duplicates(commanderPositions))
                    problems.Add($"the {role} side's commander position {duplicated} is claimed by more than one character");
                foreach (int duplicated in Duplicates(knightPositions))
                    problems.Add($"the {role} side's knight position {duplicated} is claimed by more than one character");
            }

            // Ids and handles are checked after both sides are gathered, so a clash across the two
            // sides is found; each repeated value is reported once however many times it recurs.
            foreach (string duplicated in Duplicates(formationIds))
            {
                problems.Add("formation id '" + duplicated + "' is used more than once, and it is what a result is reported against");
            }

            foreach (string duplicated in Duplicates(heroIds))
            {
                problems.Add("character id '" + duplicated + "' is used more than once, and it is what a fate is reported against");
            }

            foreach (int duplicated in Duplicates(heroHandles))
            {
                problems.Add($"CK3 character handle {duplicated} is used more than once; one person must have one request hero");
            }

            // Everything a realm-name record must be in order to mean something on the other side.
            void CheckText(SideRealmName candidate, string whose)
            {
                // A realm-name record is optional; each given one must have a name, a stated
                // source, a non-blank title key if a key is given, and a defined tier if a tier is
                // given.
                if (!(candidate is { } realm))
                    return;

                if (string.IsNullOrWhiteSpace(realm.Name))
                    problems.Add(whose + " has a realm-name record with no name");
                if (!WasStated(realm.Source, RealmNameSource.Unknown))
                    problems.Add(whose + " does not say how its realm name was selected");
                if (realm.TitleKey is { } titleKey && string.IsNullOrWhiteSpace(titleKey))
                    problems.Add(whose + " has a realm-name record with no title key");
                if (realm.Tier is { } tier && !WasStated(tier, RealmTier.Unknown))
                    problems.Add(whose + " has a realm-name record whose title rank is not one CK3 has");
            }

            // Wraps the shared banner check so it can be passed as a delegate that writes into
            // this method's list.
            void CheckRealmBanner(RequestRealmBanner candidate, string whose) =>
                ProblemsWithRealmBanner(candidate, whose, problems);
        }

        private static void ProblemsWithDuel(BattleRequest request, List<string> problems)
        {
            RequestDuel duel = request.Duel;
            // Duel terms on a non-duel fight are reported first; the else-if chain means the
            // death-rule checks only run when the engagement is a duel.
            if (duel is not null)
            {
                if (request.Engagement != EngagementKind.Duel)
                    problems.Add("a fight that is not a duel carries a duel's terms");
                else if (duel.Fatality is not null
                         && !DuelEligibility.Fatalities.Contains(duel.Fatality, StringComparer.Ordinal))
                    problems.Add("the duel's death rule '" + duel.Fatality + "' is not one CK3's duel knows");
                // A bout is never fought to a death rule.
                else if (duel.Tournament is true && duel.Fatality is not null)
                    problems.Add("a tournament bout carries a death rule ('" + duel.Fatality
                                 + "'), and a bout is never fought to one");
                // A sparring kit belongs to a tournament bout and nowhere else.
                if (request.Engagement == EngagementKind.Duel && duel.Sparring is true && duel.Tournament != true)
                    problems.Add("a single combat carries a tournament's sparring kit, and only a bout is fought with one");
            }

            // A malformed side list has already been reported by ProblemsWithSides, so the
            // per-side duel checks are skipped instead of repeating it.
            if (request.Sides is null || request.Sides.Count != 2 || request.Sides.Any(side => side is null))
            {
                return;
            }

            // Jousts share the duel's two-people rules, which is why the messages below say duel
            // for both.
            bool duelOrJoust = request.Engagement == EngagementKind.Duel || request.Engagement == EngagementKind.Joust;
            foreach (RequestSide side in request.Sides)
            {
                string role = Name(side.Role);
                IReadOnlyList<RequestHero> heroes = side.Heroes ?? Array.Empty<RequestHero>();

                if (!duelOrJoust)
                {
                    // Outside duels and jousts no character may have a duelling role, and
                    // tournament contestants are allowed only in melee and archery; after these
                    // checks the side moves on, skipping the one-a-side rules.
                    foreach (RequestHero hero in heroes.Where(hero => hero is not null && HeroRoles.Duels(hero.Role)))
                        problems.Add("the " + role + " side has a duellist, '" + hero.Id + "', in a fight that is not a duel");
                    if (request.Engagement is not EngagementKind.Melee and not EngagementKind.Archery && heroes.Any(hero => hero?.Role == HeroRole.Contestant))
                        problems.Add("the " + role + " side has a tournament contestant outside a melee or archery contest");
                    continue;
                }

                IReadOnlyList<RequestFormation> formations = side.Formations;
                // In a duel or joust any formation at all is reported, with its count; a null or
                // empty list passes.
                if (formations is not null && formations.Count > 0)
                    problems.Add($"the {role} side of a duel brings {formations.Count} formation(s), and a duel is "
                                 + "fought by two people alone");

                // The count includes null entries, so a side with one hero and one null entry
                // fails here.
                if (heroes.Count != 1)
                    problems.Add($"the {role} side of a duel has {heroes.Count} people, and a duel has one a side");

                foreach (RequestHero hero in heroes.Where(hero => hero is not null))
                {
                    if (!HeroRoles.Duels(hero.Role))
                        problems.Add($"the {role} side of a duel has '{hero.Id}' as a {hero.Role}, not a duellist");
                    // Each duellist needs a present CK3 handle and a prowess value; the two are
                    // reported separately.
                    if (!PackedHandle.IsPresent(hero.Ck3Handle))
                        problems.Add("the " + role + " side's duellist '" + hero.Id + "' has no CK3 handle, and the"
                                     + " duel's winner goes back to CK3 by it");
                    if (hero.Prowess is not { } prowess)
                        problems.Add("the " + role + " side's duellist '" + hero.Id + "' has no prowess, and a"
                                     + " duellist fights as well as his prowess says");
                }

                // A KingsGuard on any realm of the side is reported once for that side.
                if (side.Ck3?.Realms is { } dueliscingRealms
                    && dueliscingRealms.Any(realm => realm?.KingsGuard is not null))
                    problems.Add("the " + role + " side of a duel fields a KingsGuard, and nobody but the two of"
                                 + " them takes the field");
            }
        }

        private static void CheckKnightWord(RequestKnightWord knights, string whose, List<string> problems)
        {
            if (knights is null)
                return;

            // The key must be one of RequestKnightWord.Keys exactly; a null key is looked up as an
            // empty string instead of throwing.
            if (Array.IndexOf(RequestKnightWord.Keys, knights.Key ?? string.Empty) < 0)
                problems.Add(whose + "'s knight word has the key '" + knights.Key + "', which is none of CK3's"
                             + " rule's answers");
            if (string.IsNullOrWhiteSpace(knights.One))
                problems.Add(whose + "'s knight word has no singular");
            if (string.IsNullOrWhiteSpace(knights.Many))
                problems.Add(whose + "'s knight word has no plural");
        }

        /// <summary>
        /// Whether a tag is not empty and made only of lowercase letters, digits and underscores.
        /// </summary>
        internal static bool IsStableIdentifier(string value) =>
            !string.IsNullOrEmpty(value) && value.All(character =>
                character is >= 'a' and <= 'z' || character is >= '0' and <= '9' || character == '_');

        private static void ProblemsWithKingsGuards(RequestSide side, IReadOnlyList<RequestCk3Realm> realms,
                                                    string role, List<string> problems)
        {
            IReadOnlyList<RequestHero> sidesPeople = side.Heroes ?? Array.Empty<RequestHero>();
            // Shared across all realms of one side, so two guards anywhere on the side following
            // the same person are caught; the other side keeps its own set.
            var followed = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < realms.Count; index++)
            {
                RequestKingsGuard guard = realms[index]?.KingsGuard;
                if (guard is null)
                    continue;
                string whose = $"{role} realm {index}'s guard";
                // Both level bounds are inclusive; level 0 or TopLevel plus one is reported.
                if (guard.Level < 1 || guard.Level > KingsGuardPlan.TopLevel)
                    problems.Add($"{whose} is drawn from grandeur level {guard.Level}, and a guard's level is "
                                 + $"1 to {KingsGuardPlan.TopLevel}");
                if (guard.Men < 1)
                    problems.Add($"{whose} has {guard.Men} men");
                if (string.IsNullOrWhiteSpace(guard.TroopId))
                    problems.Add($"{whose} names no Bannerlord troop");
                if (string.IsNullOrWhiteSpace(guard.DisplayName))
                    problems.Add($"{whose} has no name");
                if (guard.RiderTroopId is { } mount && string.IsNullOrWhiteSpace(mount))
                    problems.Add($"{whose} takes its horses from a troop with no name");
                // Grandeur is optional; when present a NaN or negative value or expected value, or
                // a negative raw level, is reported with one message.
                if (guard.Grandeur is { } output
                    && (double.IsNaN(output.Value) || output.Value < 0 || double.IsNaN(output.Expected) || output.Expected < 0 || output.RawLevel < 0))
                    problems.Add($"{whose} carries a court grandeur that is not one CK3 could show");
                if (string.IsNullOrWhiteSpace(guard.Follows))
                    problems.Add($"{whose} follows nobody");
                else
                {
                    // Add returns false for a name already in the set, which is how the second
                    // guard following the same person is spotted.
                    if (!followed.Add(guard.Follows))
                        problems.Add($"two guards on the {role} side follow '{guard.Follows}'");
                    // The leader is only looked up when the side lists heroes; with none, the
                    // follow target cannot be checked and only the duplicate rule applies.
                    if (sidesPeople.Count > 0)
                    {
                        RequestHero leader = sidesPeople.FirstOrDefault(
                            hero => hero is not null && string.Equals(hero.Id, guard.Follows, StringComparison.Ordinal));
                        if (leader is null)
                            problems.Add($"{whose} follows '{guard.Follows}', who is not on the {role} side");
                        else if (!HeroRoles.Commands(leader.Role))
                            problems.Add($"{whose} follows '{guard.Follows}', who commands nothing");
                        else if (leader.RealmIndex is { } domain && domain != index)
                            problems.Add($"{whose} follows '{guard.Follows}', who fights for realm {domain}");
                    }
                }
            }
        }

        private static void ProblemsWithFormation(string role, RequestFormation formation, List<string> problems)
        {
            if (string.IsNullOrWhiteSpace(formation.Id))
                problems.Add("the " + role + " side has a formation with no id");
            if (string.IsNullOrWhiteSpace(formation.TroopId))
                problems.Add(role + " formation '" + formation.Id + "' names no Bannerlord troop");
            // Zero or negative men in the Bannerlord count are reported; the CK3 count below is
            // held to the same minimum of one.
            if (formation.Count < 1)
                problems.Add(role + " formation '" + formation.Id + "' fields " + formation.Count + " men");

            if (formation.Ck3 is null)
            {
                // The CK3 source is needed by every check below, so its absence ends this
                // formation's checks.
                problems.Add(role + " formation '" + formation.Id + "' does not say which CK3 men it stands for");
                return;
            }

            if (!WasStated(formation.Ck3.Kind, TroopSourceKind.Unknown))
                problems.Add(role + " formation '" + formation.Id + "' does not say whether it is men-at-arms or levies");
            if (formation.Ck3.Count < 1)
                problems.Add(role + " formation '" + formation.Id + "' stands for " + formation.Ck3.Count + " CK3 men");
            // Only negative realm indexes are caught here; the upper bound is checked by the
            // caller against the side's realm count.
            if (formation.Ck3.RealmIndex < 0)
                problems.Add(role + " formation '" + formation.Id + "' points at realm " + formation.Ck3.RealmIndex);

            // Each extra-kits entry must be non-null, name a module, and list at least one piece
            // whose item and replacement are both non-blank; one message per bad entry.
            foreach (RequestExtraKits extra in formation.ExtraKits ?? Array.Empty<RequestExtraKits>())
                if (extra is null || string.IsNullOrWhiteSpace(extra.Module)
                    || extra.Pieces is not { Count: > 0 }
                    || extra.Pieces.Any(piece => piece is null || string.IsNullOrWhiteSpace(piece.Item)
                                                 || string.IsNullOrWhiteSpace(piece.With)))
                    problems.Add(role + " formation '" + formation.Id + "' has extra kits that do not say whose"
                                 + " they are or what they change");

            if (formation.Mount is { } requestedMount)
            {
                if (string.IsNullOrWhiteSpace(requestedMount.ItemId))
                    problems.Add(role + " formation '" + formation.Id + "' has a mount that does not say what it is");
            }

            if (formation.Bow is { } bow)
            {
                // A bow needs an item, ammunition and a skill of at least 1, and a bow-of name
                // that is not blank if given; any failure adds one message.
                if (string.IsNullOrWhiteSpace(bow.ItemId) || string.IsNullOrWhiteSpace(bow.AmmoId) ||
                    bow.Skill < 1 || (bow.BowOf is not null && string.IsNullOrWhiteSpace(bow.BowOf)))
                {
                    problems.Add(role + " formation '" + formation.Id + "' has a bow that does not say what it is,"
                                 + " what it shoots or how well");
                }

                // Apart from its own fields, a bow is only accepted on a levy formation.
                if (formation.Ck3.Kind != TroopSourceKind.Levies)
                    problems.Add(role + " formation '" + formation.Id
                                 + "' is given a bow, and only a levy's men are");
            }

            // Only an explicit true is checked; a garrison's extra men must be levies.
            if (formation.GarrisonExtra == true && formation.Ck3.Kind != TroopSourceKind.Levies)
                problems.Add(role + " formation '" + formation.Id + "' is a garrison's extra men, "
                             + "and those stand as levies");
        }

        private static void ProblemsWithRaisedBy(RequestFormation formation, IReadOnlyList<RequestLevySource> raisedBy,
                                                 string role, Action<SideRealmName, string> checkRealmName,
                                                 Action<RequestRealmBanner, string> checkRealmBanner,
                                                 List<string> problems)
        {
            string whose = role + " formation '" + formation.Id + "'";
            // A formation with no CK3 source has a null kind, which is not Levies, so it is
            // reported here and its lords are not checked.
            if (formation.Ck3?.Kind != TroopSourceKind.Levies)
            {
                problems.Add(whose + " says whose lands it was raised on, and only levies are raised on a lord's lands");
                return;
            }

            // An empty list is reported rather than accepted; a formation without lords should
            // leave the list out.
            if (raisedBy.Count == 0)
            {
                problems.Add(whose + " lists nobody its levies were raised by; leave the list out instead");
                return;
            }

            // Title keys must be unique among the lords of one formation only; the same key in
            // another formation is not compared.
            var titleKeys = new HashSet<string>(StringComparer.Ordinal);
            for (int index = 0; index < raisedBy.Count; index++)
            {
                RequestLevySource lord = raisedBy[index];
                string who = $"{whose} lord {index}";
                if (lord is null)
                    problems.Add(who + " is missing");
                else
                {
                    // Each lord must have raised at least one man, and its realm name and banner
                    // go through the same checks as the side's own.
                    if (lord.Men < 1)
                        problems.Add($"{who} raised {lord.Men} men");
                    checkRealmName(lord.RealmName, who);
                    checkRealmBanner(lord.Banner, who);
                    // Blank keys are not added, so two lords with blank title keys are not
                    // reported as repeats here.
                    if (lord.RealmName?.TitleKey is { } titleKey && !string.IsNullOrWhiteSpace(titleKey)
                        && !titleKeys.Add(titleKey))
                        problems.Add(who + " names '" + titleKey + "' a second time");
                }
            }
        }

        private static void ProblemsWithRealmBanner(RequestRealmBanner candidate, string whose,
                                                    List<string> problems)
        {
            if (!(candidate is { } banner))
                return;

            // A given banner must say how it was resolved; an Unknown or undefined source is
            // reported.
            if (!WasStated(banner.Source, RealmBannerSource.Unknown))
                problems.Add(whose + " does not say how its realm banner was resolved");
            // A fingerprint is optional; when given it must be non-blank, at most 256 characters
            // long, and free of carriage return and line feed, so it stays on one line.
            if (banner.HeraldryFingerprint is { } fingerprint &&
                (string.IsNullOrWhiteSpace(fingerprint) || fingerprint.Length > 256 ||
                 fingerprint.IndexOfAny(new[] { '\r', '\n' }) >= 0))
                problems.Add(whose + " has an invalid CK3 heraldry fingerprint");
        }

        private static void ProblemsWithResultSides(BattleResult result, List<string> problems)
        {
            // Like the request, a result with anything other than two non-null sides stops here,
            // since the later checks assume two sides.
            if (result.Sides is null || result.Sides.Count != 2)
            {
                problems.Add("a result needs exactly two sides and it has " + (result.Sides?.Count ?? 0));
                return;
            }

            if (result.Sides.Any(side => side is null))
            {
                problems.Add("the result has a side that is missing entirely");
                return;
            }

            foreach (ResultSide side in result.Sides.Where(
                         side => !WasStated(side.Role, SideRole.Unknown)))
            {
                problems.Add("a result has a side that does not say whether it was attacking or defending");
            }

            // The same one-attacker, one-defender rule as the request applies to the result.
            if (result.Sides.Count(side => side.Role == SideRole.Attacker) != 1 ||
                result.Sides.Count(side => side.Role == SideRole.Defender) != 1)
            {
                problems.Add("a result needs exactly one attacker and one defender");
            }

            foreach (ResultSide side in result.Sides)
            {
                string role = Name(side.Role);
                // A null troop list is reported and the side's characters and casualties are then
                // skipped, because they sit in the else branch.
                if (side.Troops is null)
                {
                    problems.Add("the " + role + " side reports no troops at all");
                }
                else
                {
                    foreach (ResultTroop troop in side.Troops)
                    {
                        if (troop is null)
                            problems.Add("the " + role + " side reports a troop that is missing entirely");
                        else
                            ProblemsWithTroop(role, troop, problems);
                    }
                    if (side.Heroes is not null)
                        foreach (ResultHero hero in side.Heroes)
                        {
                            if (hero is null)
                                problems.Add("the " + role + " side reports a character that is missing entirely");
                            else if (string.IsNullOrWhiteSpace(hero.Id))
                                problems.Add("the " + role + " side reports a character with no id");
                            else
                            {
                                // Every character with an id must report a defined state other
                                // than Unknown.
                                if (!WasStated(hero.State, HeroState.Unknown))
                                    problems.Add("the " + role + " side reports a character, '" + hero.Id
                                                 + "', without saying what happened to them");
                                // Captured is a three-way flag: true means taken prisoner and
                                // false means got away, and either way the character must be
                                // Wounded; null means no capture roll and is not checked.
                                if (hero.Captured == true && hero.State != HeroState.Wounded)
                                    problems.Add("the " + role + " side reports '" + hero.Id + "' as taken prisoner and as "
                                                 + $"{hero.State.ToString().ToLowerInvariant()}: a captive is one knocked out");
                                if (hero.Captured == false && hero.State != HeroState.Wounded)
                                    problems.Add("the " + role + " side reports '" + hero.Id + "' as getting away from capture and"
                                                 + $" as {hero.State.ToString().ToLowerInvariant()}: only one knocked out is rolled for");
                            }
                        }

                    // Casualties are reconciled against the troop and character lists read above.
                    ProblemsWithCasualties(role, side, problems);
                }
            }

            // There is one event counter for the whole fight, so the numbers the two sides
            // report together must be distinct as well as positive.
            ProblemsWithCasualtyOrder(result, problems);
        }

        private static void ProblemsWithCasualtyOrder(BattleResult result, List<string> problems)
        {
            // Sequence numbers from both sides are pooled, skipping sides with no events and null
            // events, so a number used once on each side is caught.
            var numbers = result.Sides
                .Where(side => side?.Casualties?.Events is not null)
                .SelectMany(side => side.Casualties.Events)
                .Where(@event => @event is not null)
                .Select(@event => @event.Seq)
                .ToList();

            // One message per repeated number, giving how often it appears; for example seq 4 on
            // each side yields one message saying 2 events are numbered 4.
            foreach (var repeated in numbers.GroupBy(seq => seq).Where(group => group.Count() > 1))
                problems.Add("the result numbers " + repeated.Count() + " casualty events " + repeated.Key
                             + ", and they come from a single mission-wide counter — so either they were"
                             + " numbered per side or one of them was never numbered at all");
        }

        /// <summary>
        /// The casualties a side reports, against the counts it reports about itself.
        /// </summary>
        private static void ProblemsWithCasualties(string role, ResultSide side, List<string> problems)
        {
            ResultCasualties casualties = side.Casualties;
            // A side with no casualty block has nothing to reconcile.
            if (casualties is null)
                return;

            IReadOnlyList<FatalAttribution> rows = casualties.Fatal;
            foreach (FatalAttribution row in rows ?? Array.Empty<FatalAttribution>())
            {
                if (row is null)
                    problems.Add("the " + role + " side reports a fatal attribution that is missing entirely");
                else
                {
                    if (string.IsNullOrWhiteSpace(row.VictimId))
                        problems.Add("the " + role + " side attributes a kill to nobody in particular");
                    // Zero or negative kill counts are reported; each row must stand for at least
                    // one death.
                    if (row.Count <= 0)
                        problems.Add("the " + role + " side attributes " + row.Count + " kills against '"
                                     + row.VictimId + "', which is not a number of men");
                    // A null killer is allowed and marks uncredited kills, but an empty string is
                    // reported.
                    if (row.KillerId is { Length: 0 })
                        problems.Add("the " + role + " side names an empty killer against '" + row.VictimId
                                     + "' — the uncredited bucket is a null killer, not an empty one");
                }
            }

            // Rows are grouped by the pair of killer and victim, with all null killers in one
            // group, so two uncredited rows for the same victim are also a repeat.
            foreach (var repeated in (rows ?? Array.Empty<FatalAttribution>())
                     .Where(row => row is not null)
                     .GroupBy(row => (row.KillerId, row.VictimId))
                     .Where(group => group.Count() > 1))
                problems.Add("the " + role + " side reports '" + (repeated.Key.KillerId ?? "(uncredited)")
                             + "' killing '" + repeated.Key.VictimId + "' in more than one row, so the total"
                             + " is ambiguous");

            // Without attribution rows there is nothing to compare counts against, so only the
            // event stream is checked.
            if (rows is null)
            {
                ProblemsWithCasualtyEvents(role, side, casualties, problems);
                return;
            }

            // Sums attributed deaths per victim id. For example rows ("k1", "t", 2) and (null,
            // "t", 1) give "t" 3, which must equal troop t's Killed count.
            var claimedByName = (rows ?? Array.Empty<FatalAttribution>())
                .Where(row => row is not null && !string.IsNullOrWhiteSpace(row.VictimId))
                .GroupBy(row => row.VictimId, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Sum(row => row.Count), StringComparer.Ordinal);

            foreach (ResultTroop troop in side.Troops ?? Array.Empty<ResultTroop>())
            {
                if (troop is null || string.IsNullOrWhiteSpace(troop.TroopId))
                    continue;
                // A victim with no rows reads as 0 attributed. Each id is then removed, so
                // whatever is left after troops and characters are checked are ids the side never
                // reported.
                claimedByName.TryGetValue(troop.TroopId, out int attributed);
                claimedByName.Remove(troop.TroopId);
                if (attributed != troop.Killed)
                    problems.Add("the " + role + " side says '" + troop.TroopId + "' lost " + troop.Killed
                                 + " killed and " + "attributes " + attributed + " of them to a killer");
            }

            foreach (ResultHero hero in side.Heroes ?? Array.Empty<ResultHero>())
            {
                if (hero is null || string.IsNullOrWhiteSpace(hero.Id))
                    continue;
                claimedByName.TryGetValue(hero.Id, out int attributed);
                claimedByName.Remove(hero.Id);

                // A slain character must have exactly one fatal row and any other state exactly
                // zero; two rows against a slain character, or one against a wounded one, are
                // reported.
                int expected = hero.State == HeroState.Slain ? 1 : 0;
                if (attributed != expected)
                    problems.Add("the " + role + " side says '" + hero.Id + "' was " + hero.State.ToString().ToLowerInvariant()
                                 + " and attributes " + attributed + " fatal blow(s) to them, where " + expected + " is"
                                 + " the only possible number");
            }

            // Leftover ids are reported in ordinal order so the messages keep the same order from
            // run to run.
            foreach (string stray in claimedByName.Keys.OrderBy(name => name, StringComparer.Ordinal))
                problems.Add("the " + role + " side attributes " + claimedByName[stray] + " kill(s) against '"
                             + stray + "', which is neither a troop nor a character it reported");

            ProblemsWithCasualtyEvents(role, side, casualties, problems);
        }

        /// <summary>
        /// The named casualty stream, against the named-hero outcomes already written.
        /// </summary>
        private static void ProblemsWithCasualtyEvents(string role, ResultSide side,
                                                       ResultCasualties casualties, List<string> problems)
        {
            // Every named hero the side reported, by id, with what it reported that they became.
            var heroesById = side.Heroes is null || side.Heroes.Count == 0
                ? null
                : side.Heroes.Where(hero => hero is not null && !string.IsNullOrWhiteSpace(hero.Id))
                    .GroupBy(hero => hero.Id, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First().State,
                                  StringComparer.Ordinal);

            // Ids already seen in this side's event stream, so a second event for the same victim
            // is caught.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (HeroCasualtyEvent @event in casualties.Events ?? Array.Empty<HeroCasualtyEvent>())
            {
                // Null events and events with no victim are skipped here and reported by
                // ProblemsWithEventShape.
                if (@event is null || string.IsNullOrWhiteSpace(@event.VictimId))
                    continue;

                if (!seen.Add(@event.VictimId))
                    problems.Add("the " + role + " side reports more than one casualty event for '"
                                 + @event.VictimId + "', and a named victim goes down once");

                if (heroesById is null)
                    continue;
                // An event must name a reported character whose state matches the event's; for
                // example a character reported Wounded with a Slain event is reported.
                if (!heroesById.TryGetValue(@event.VictimId, out HeroState reported))
                    problems.Add("the " + role + " side reports a casualty event for '" + @event.VictimId
                                 + "', who is not one of the characters it reported on");
                else if (reported != @event.State)
                    problems.Add("the " + role + " side says '" + @event.VictimId + "' was "
                                 + $"{reported.ToString().ToLowerInvariant()} and records the event as "
                                 + $"{@event.State.ToString().ToLowerInvariant()}");
            }

            // The reverse check: each Slain or Wounded character needs an event. It only runs when
            // the side sent an event list at all, so a side with no list is not asked for events.
            if (heroesById is not null && casualties.Events is not null)
                foreach (ResultHero hero in side.Heroes.Where(hero => hero is not null
                         && !string.IsNullOrWhiteSpace(hero.Id)
                         && hero.State is HeroState.Slain or HeroState.Wounded)
                         .Where(hero => !seen.Contains(hero.Id)))
                    problems.Add("the " + role + " side says '" + hero.Id + "' was "
                                 + $"{hero.State.ToString().ToLowerInvariant()} and records no casualty event for them");

            ProblemsWithEventShape(role, casualties, problems);
        }

        /// <summary>What the event list owes its reader besides the names on it.</summary>
        private static void ProblemsWithEventShape(string role, ResultCasualties casualties,
                                                   List<string> problems)
        {
            // Starting below any int lets the first event pass the ordering test. Each event is
            // compared with the one before it: 1, 3, 2 reports 2 after 3.
            int last = int.MinValue;
            foreach (HeroCasualtyEvent @event in casualties.Events ?? Array.Empty<HeroCasualtyEvent>())
            {
                if (@event is null)
                    continue;
                // Zero or negative numbers get their own message instead of the ordering one;
                // since last is still updated, the next event is compared with that bad number.
                if (@event.Seq <= 0)
                    problems.Add("the " + role + " side reports a casualty event for '" + @event.VictimId
                                 + "' numbered " + @event.Seq + " — the order counter is one-based, and"
                                 + " zero means nobody wrote one");
                else if (@event.Seq <= last)
                    problems.Add("the " + role + " side reports casualty event " + @event.Seq + " after event "
                                 + last + ", so the order things happened in cannot be read back");
                last = @event.Seq;
            }

            // A second pass reports null events, which the ordering pass skipped, and checks that
            // each event is a Slain or Wounded one with a victim.
            foreach (HeroCasualtyEvent @event in casualties.Events ?? Array.Empty<HeroCasualtyEvent>())
            {
                if (@event is null)
                {
                    problems.Add("the " + role + " side reports a casualty event that is missing entirely");
                    continue;
                }
                if (string.IsNullOrWhiteSpace(@event.VictimId))
                    problems.Add("the " + role + " side reports a casualty event with no victim");
                if (@event.State is not (HeroState.Slain or HeroState.Wounded))
                    problems.Add("the " + role + " side reports a casualty event for '" + @event.VictimId
                                 + "' in state " + $"'{@event.State}', which is not something that happens to"
                                 + " somebody");
            }
        }

        private static void ProblemsWithTroop(string role, ResultTroop troop, List<string> problems)
        {
            // The label used in messages quotes the id, or says the troop has none.
            string who = string.IsNullOrWhiteSpace(troop.TroopId) ? "a troop with no id" : "'" + troop.TroopId + "'";
            if (string.IsNullOrWhiteSpace(troop.TroopId))
                problems.Add("the " + role + " side reports a troop with no id");

            // Any negative count ends this troop's checks, so the sums below never mix in negative
            // numbers.
            if (troop.Deployed < 0 || troop.Survivors < 0 || troop.Killed < 0 || troop.Wounded < 0 || troop.Routed < 0)
            {
                problems.Add(role + " " + who + " reports a negative count");
                return;
            }

            // Routed men are a subset of survivors, so more routed than survivors is reported.
            if (troop.Routed > troop.Survivors)
                problems.Add(role + " " + who + " says " + troop.Routed + " ran but only " + troop.Survivors + " came out alive");

            // Survivors, killed and wounded must add up to deployed, with routed already inside
            // survivors. For example 100 deployed with 60 alive, 25 dead and 10 down accounts for
            // 95 and is reported.
            if (troop.Survivors + troop.Killed + troop.Wounded != troop.Deployed)
                problems.Add(role + " " + who + " put " + troop.Deployed + " on the field but accounts for "
                             + (troop.Survivors + troop.Killed + troop.Wounded) + " of them "
                             + "(" + troop.Survivors + " alive, " + troop.Killed + " dead, " + troop.Wounded + " down)");
        }

        /// <summary>
        /// Whether a wire enum holds a defined value other than its unknown one.
        /// </summary>
        private static bool WasStated<T>(T value, T unknown) where T : struct, Enum =>
            Enum.IsDefined(typeof(T), value) && !value.Equals(unknown);

        /// <summary>
        /// Whether a result's outcome is one of the real values.
        /// </summary>
        public static bool IsARealOutcome(BattleOutcome outcome) => WasStated(outcome, BattleOutcome.Unknown);

        /// <summary>
        /// Each repeated value is yielded once however often it recurs: a, b, a, a yields a alone.
        /// Strings compare ordinally, so "A" and "a" differ.
        /// </summary>
        private static IEnumerable<string> Duplicates(IEnumerable<string> ids) =>
            ids.GroupBy(id => id, StringComparer.Ordinal).Where(group => group.Count() > 1).Select(group => group.Key);

        private static IEnumerable<int> Duplicates(IEnumerable<int> ids) =>
            ids.GroupBy(id => id).Where(group => group.Count() > 1).Select(group => group.Key);

        /// <summary>
        /// The role's member name in lowercase, for example Attacker becomes "attacker".
        /// </summary>
        private static string Name(SideRole role) => role.ToString().ToLowerInvariant();
    }
}
