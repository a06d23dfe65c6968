/*
 * Builds the three confirmation messages a caller shows as a title, a headline, a body and yes and
 * no labels. One comes before a field battle, one before a siege assault, and one after a fight,
 * listing what would be written back into the CK3 save. Each factory gets a language-keyed
 * DomainText, passes every fixed phrase and interpolated line through it, and appends the lines to
 * a StringBuilder that becomes the body. The battle and siege messages describe the live sides and
 * armies through shared helpers for names, army blocks and the player's marker. The write-back
 * message reads an ApplyOutcome's proposed regiment writes, garrison losses, fates, captures and
 * siege conclusion, and several helpers build their text from raw figures when the language is not
 * english.
 */
using System.Text;
using JalleDex.Ck3;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;
using JalleDex.Core.Writeback;

namespace JalleDex.Orchestration;

/// <summary>The confirmation message the front door shows between reading and fighting.</summary>
public sealed record BattlePreview(string Title, string Headline, string Body, string Yes, string No)
{
    /// <summary>
    /// The yes and no labels shared by the battle and siege messages; each passes through the text
    /// lookup before it is shown.
    /// </summary>
    public const string Fight = "Fight in Bannerlord";
    public const string LeaveIt = "Let CK3 resolve it";

    /// <summary>Lays out what CK3 has set up, every number of it from the save.</summary>
    ///
    /// <remarks>
    /// Plain text, not a grid: the message box is a line of text per line supplied.
    /// </remarks>
    public static BattlePreview OfBattle(
        LiveBattle battle,
        int playerSideIndex,
        Ck3PersonStyler? styler = null,
        string? language = null)
    {
        var words = DomainText.For("Preview", language);
        ArgumentNullException.ThrowIfNull(battle);
        // With no styler given, people are named through the bare styler, so callers may leave it
        // out.
        var naming = styler ?? Ck3PersonStyler.Bare;
        var shows = new StringBuilder();

        // The header pairs the battle's id and upper-cased state name with Aside, which adds a
        // remark only for states 0 and 1.
        shows.AppendLine(words.Interpolated(
            $"Battle {battle.Id}   {words.Literal(battle.StateName.ToUpperInvariant())}{Aside(battle, words)}"));
        shows.AppendLine();

        foreach (var side in battle.Sides)
        {
            // The men-at-arms figure is whatever part of the starting total is not levy: a side
            // that started with 5,000, of them 3,200 levy, shows 1,800 men-at-arms below.
            var levies = side.StartingTotal - side.StartingLevy;
            // The side is named as CK3 names it: its realm, else its culture, else its number.
            shows.AppendLine(words.Interpolated(
                $"SIDE {side.Index + 1} — {LiveName(side, words)}{Yours(side, playerSideIndex, words)}"));
            // Where the realm's name was read off a title, or is missing altogether, that is said.
            if (side.RealmName is not null && side.RealmName.Display.Source == RealmNameSource.TitleApproximation)
                shows.AppendLine(words.Literal("  realm name uses the main participant's highest-tier title approximation"));
            else if (side.RealmName is null)
                shows.AppendLine(words.Literal("  realm name unavailable; showing culture or side number instead"));
            // N0 groups thousands and drops decimals, so every figure reads as whole men.
            shows.AppendLine(words.Interpolated(
                $"  started {side.StartingTotal:N0}   ({side.StartingLevy:N0} levy, {levies:N0} men-at-arms)"));
            shows.AppendLine(words.Interpolated($"  on the field now {side.CurrentTotal:N0}"));

            // Each army gets its own block, and the blank line before it keeps it apart from the
            // side totals or the previous army.
            foreach (var army in side.Armies)
            {
                shows.AppendLine();
                Army(shows, side, army, naming, words);
            }
            shows.AppendLine();
        }

        // The headline names the player's side by index through SideLabel, which still gives a
        // numbered label when no side carries that index.
        return new BattlePreview(
            words.Literal("JalleDex — a battle is waiting"),
            words.Interpolated(
                $"Your side, read from CK3: {SideLabel(battle, playerSideIndex, words)}."),
            shows.ToString(),
            words.Literal(Fight),
            words.Literal(LeaveIt));
    }

    /// <summary>The message for a set-piece siege: the fight, and what it means for the holding.</summary>
    ///
    /// <remarks>
    /// Two columns, like a battle, because a siege is one: the besiegers on one side and the
    /// walls they are storming on the other. The walls are the defender's force, and CK3 names
    /// them as it does a battle's defending force, by the holding's owner's realm.
    ///
    /// Re-reading CK3 rather than restating the tool's own plan: the assault is built from the
    /// occupying army and the holding's garrison as it is when the player says fight, which is
    /// not while they are thinking about it.
    /// </remarks>
    public static BattlePreview OfSiege(
        SiegeToStage toStage,
        Ck3PersonStyler? styler = null,
        string? place = null,
        string? language = null)
    {
        var words = DomainText.For("Preview", language);
        ArgumentNullException.ThrowIfNull(toStage);
        var siege = toStage.Siege;
        var battle = toStage.Walls;
        // A PlayerSideIndex of 1 means the player holds the walls, and any other value means
        // storming them; this decides the commander line, the after-the-fight wording and the
        // headline.
        var defended = toStage.PlayerSideIndex == 1;
        var naming = styler ?? Ck3PersonStyler.Bare;
        // Without a usable place name the siege is named by its province number, so a province of
        // 42 reads "province 42".
        var name = string.IsNullOrWhiteSpace(place) ? words.Interpolated($"province {siege.Province}") : place;
        var shows = new StringBuilder();

        // The progress is the save's own value, shown to two places and never floored here.
        shows.AppendLine(words.Interpolated(
            $"SIEGE OF {name.ToUpperInvariant()}   fort level {siege.FortLevel}, breach level {siege.BreachLevel}, progress {siege.Progress:F2} on day {siege.PhaseDay} of {siege.PhaseDays:F0}"));
        shows.AppendLine();

        // The besiegers are side index 0 and the walls index 1; a missing side leaves its section
        // out, and the headline then says "yours" instead of a name.
        var besiegers = battle.Sides.FirstOrDefault(side => side.Index == 0);
        if (besiegers is not null)
        {
            shows.AppendLine(words.Interpolated(
                $"THE BESIEGERS — {LiveName(besiegers, words)}{Yours(besiegers, toStage.PlayerSideIndex, words)}"));
            // As for a battle, men-at-arms are the starting total less the levy.
            shows.AppendLine(words.Interpolated(
                $"  {besiegers.StartingTotal:N0} men   ({besiegers.StartingLevy:N0} levy, {besiegers.StartingTotal - besiegers.StartingLevy:N0} men-at-arms)"));
            foreach (var army in besiegers.Armies)
            {
                shows.AppendLine();
                Army(shows, besiegers, army, naming, words);
            }
            shows.AppendLine();
        }

        var walls = battle.Sides.FirstOrDefault(side => side.Index == 1);
        if (walls is not null)
        {
            shows.AppendLine(words.Interpolated($"THE WALLS — {LiveName(walls, words)}{Yours(walls, toStage.PlayerSideIndex, words)}"));
            foreach (var army in walls.Armies)
            {
                // The save may lack a garrison count, which prints as a question mark, while the
                // maximum is always printed; the line repeats for each army on the walls.
                shows.AppendLine(words.Interpolated(
                    $"  the garrison CK3 counts, {siege.Garrison?.ToString("N0") ?? "?"} of {siege.GarrisonMaxMen:N0}, fielded as"));
                // Raised regiments are those neither stationed nor knights. Levies show as the
                // word "levies" and others by type key, right-aligned in six characters like the
                // army blocks.
                foreach (var regiment in army.Regiments.Where(r => !r.Stationed && r.Kind != RegimentKind.Knight))
                    shows.AppendLine(words.Interpolated($"      {regiment.Men,6:N0}          {(regiment.IsLevy ? words.Literal("levies") : regiment.TypeKey)}"));
                foreach (var regiment in army.Regiments.Where(r => r.Stationed))
                    shows.AppendLine(words.Interpolated($"  stationed there and not raised  {regiment.Men:N0} / {regiment.MaxMen:N0} {regiment.TypeKey}"));
                foreach (var champion in army.Regiments.Where(r => r.Kind == RegimentKind.Knight))
                    shows.AppendLine(words.Interpolated($"  champion at home  {naming.Knight(champion)} (prowess {Skill(champion.KnightProwess, words)})"));
                // Four cases in order: CK3's own commander; none while the player defends, where
                // the best champion or else the guard commander named by TroopNames leads; none
                // but champions present; and nobody at all.
                shows.AppendLine(army.HasCommander
                    ? words.Interpolated($"  commanded by {naming.Commander(army)} in person (prowess {Skill(army.CommanderProwess, words)})")
                    : defended ? words.Interpolated($"  no commander of CK3's: the best champion at home leads, or with none the {TroopNames.GuardName("City Guard Commander", words.Language)}")
                    : army.Regiments.Any(r => r.Kind == RegimentKind.Knight)
                      ? words.Literal("  no commander of CK3's: its holder is not at home, and the best champion at home leads")
                      : words.Literal("  commanded by nobody: its holder is not at home"));
            }
            // The garrison note is shown only when it is non-empty, and the pattern binds it for
            // the line.
            if (battle.GarrisonNote is { Length: > 0 } note)
                shows.AppendLine(words.Interpolated($"  as read: {note}"));
            shows.AppendLine();
        }

        shows.AppendLine(words.Literal("AFTER THE FIGHT"));
        shows.AppendLine(defended
            ? words.Interpolated($"  The besiegers' losses and fates are written back, and on your walls your own and your champions' fates and the stationed regiment's losses.")
            : words.Interpolated($"  The besiegers' losses and fates are written back, and the fates of the lord on the walls and his champions."));
        shows.AppendLine(words.Interpolated(
            $"  If the assault is beaten back, the garrison's dead are written into the garrison, never so many that the holding falls by them."));

        // The player's own section, used for the headline; it is null when that side index was not
        // in the battle.
        var yourSideLive = defended ? walls : besiegers;

        return new BattlePreview(
            words.Literal("JalleDex — a siege is waiting"),
            defended
                ? words.Interpolated($"Your side, read from CK3: the walls of {name}, {(yourSideLive is null ? words.Literal("yours") : LiveName(yourSideLive, words))}. You defend them.")
                : words.Interpolated($"Your side, read from CK3: the besiegers, {(yourSideLive is null ? words.Literal("yours") : LiveName(yourSideLive, words))}. You storm the walls of {name}."),
            shows.ToString(),
            words.Literal(Fight),
            words.Literal(LeaveIt));
    }

    /// <summary>
    /// The second message: what this battle would write back to the save, and the choice of
    /// whether to.
    /// </summary>
    ///
    /// <remarks>
    /// This does not own the write: the front door calls the service on Yes. What is
    /// additionally shown here is whether the fates of the people can be put to CK3 at all.
    /// </remarks>
    public static BattlePreview OfWriteBack(
        ApplyOutcome outcome,
        bool fatesCanBeAsked,
        string? language = null)
    {
        var words = DomainText.For("Preview", language);
        ArgumentNullException.ThrowIfNull(outcome);
        // The player's role comes from the request, else the plan, else the zero value of
        // SideRole.
        var yours = YourRole(outcome);
        // Only a siege in which the player defends counts here, and it shapes the holding line
        // alone.
        var defended = outcome.Siege && yours == SideRole.Defender;

        // The plan's winner is preferred. Without one, the memory's index maps 0 to attacker and 1
        // to defender, and anything else, or no memory, leaves null, which WhoWon reads as nobody
        // won.
        var winner = outcome.Plan?.Winner ?? outcome.Memory?.WinningSideIndex switch
        {
            0 => (SideRole?)SideRole.Attacker,
            1 => SideRole.Defender,
            _ => null,
        };

        var shows = new StringBuilder();
        shows.AppendLine(words.Literal("WHAT CHANGES IN CK3"));
        // With no memory there are no proposed writes, so each side prints "no regiment changes".
        var proposed = outcome.Memory?.Writes ?? [];
        // The attacker is listed before the defender whatever the player's role.
        foreach (var role in new[] { SideRole.Attacker, SideRole.Defender })
        {
            var forSide = proposed.Where(w => w.Side == role).ToList();
            shows.AppendLine();
            // Losses are summed per side, so three writes losing 120, 80 and 0 men read "3
            // regiment(s), 200 men lost".
            shows.AppendLine(forSide.Count == 0
                ? words.Interpolated($"{Named(role)}: no regiment changes")
                : words.Interpolated(
                    $"{Named(role)}: {forSide.Count} regiment(s), {forSide.Sum(w => w.Losses):N0} men lost"));
            // The label is padded to 30 characters and the before and after counts to six, so the
            // arrows line up in one column.
            foreach (var write in forSide)
                shows.AppendLine(words.Interpolated(
                    $"  {Label(write.Regiment, words),-30} {write.Before,6:N0} -> {write.After,-6:N0} {WriteReason(write, words)}"));

            if (outcome.Siege && role == SideRole.Defender)
            {
                // The garrison is not in the plan's regiments, so it is said here, with the
                // figures of what is being proposed and not yet written.
                shows.AppendLine(outcome.Garrison switch
                {
                    { WillWrite: true, Losses: { } lost } => words.Interpolated(
                        $"  {words.Literal("the garrison"),-30} {lost.Before,6:N0} -> {lost.After,-6:N0} lost {lost.Dead:N0}{(lost.Capped ? words.Literal(", capped so the holding is not handed over by it") : string.Empty)}"),
                    { Losses: { } lost } => words.Language == "english"
                        ? words.Interpolated($"  the garrison is not written: {lost.Said}")
                        : words.Interpolated($"{words.Literal("the garrison")}: no regiment changes"),
                    { Refusal: { } reason } => words.Interpolated($"  the garrison is not written: {reason}"),
                    _ => words.Literal("  the garrison is not written: CK3 sets it as it takes the holding"),
                });
            }
        }

        shows.AppendLine();
        shows.AppendLine(words.Literal("WHAT HAPPENS TO THE PEOPLE: proposed, not yet in CK3"));
        if (outcome.Fates.Count == 0)
        {
            shows.AppendLine(words.Literal("  No death, wound or maiming is written."));
        }
        else
        {
            // Fates are grouped by side. Ordering descending on whether a group is the player's
            // puts the player's side first, because true sorts after false.
            foreach (var side in outcome.Fates.GroupBy(fate => fate.Side).OrderByDescending(group => group.Key == yours))
            {
                shows.AppendLine($"{Named(side.Key)}:");
                foreach (var fate in side)
                    shows.AppendLine($"  {FateLine(fate, words)}");
            }
            // fatesCanBeAsked chooses between saying the fates go to CK3 once it runs again and
            // saying they stay in the log; the regiment losses are written either way.
            shows.AppendLine(fatesCanBeAsked
                ? words.Interpolated($"  Each death, wound and maiming is put to CK3 once it is running again, and CK3 makes it in its own update; the log says which landed. Someone already at wounded_3 dies of a fourth wound, by CK3's own rule.")
                : words.Interpolated($"  CK3's champion effects did not resolve for this fight, so none of these can be made in CK3: they are recorded in the log only. The regiments lose their men regardless."));
        }

        // Taken prisoner, named with who took them, and those who got away said apart.
        var taken = ApplyService.CapturesToWrite(outcome.Plan!);
        var away = ApplyService.GotAway(outcome.Plan!);
        if (taken.Count > 0 || away.Count > 0)
        {
            shows.AppendLine();
            shows.AppendLine(words.Literal("TAKEN PRISONER: proposed, not yet in CK3"));
            foreach (var fate in taken)
            {
                // CaptorOf yields a pair whose second item is the captor's printed name, or null
                // with cannotSay holding why nobody took them; the conclusion's siege is passed
                // when there is one.
                var captor = ApplyService.CaptorOf(fate.Side, outcome.Conclusion?.Siege, outcome.Battle, out var cannotSay);
                shows.AppendLine(captor is { } by
                    ? words.Interpolated($"  {fate.Name}, by {by.Item2}")
                    : words.Interpolated($"  {fate.Name}, by nobody: {cannotSay}"));
            }
            foreach (var fate in away)
                shows.AppendLine(words.Interpolated($"  {fate.Name} got away"));
            if (taken.Count > 0)
                shows.AppendLine(words.Interpolated(
                    $"  CK3 imprisons each once it is running again, with its own imprisonment, in the prison its own siege capture would give: house arrest for a ruler above a barony who has a liege, or his liege's family or spouse; the dungeon otherwise. The log says who was taken."));
            // The note on CK3's own capture at the fall is added only when a defender got away and
            // the siege conclusion applies.
            if (away.Any(f => f.Side == SideRole.Defender) && outcome.Conclusion?.Applies == true)
                shows.AppendLine(words.Interpolated(
                    $"  When the holding falls, CK3's own capture of those at home still runs, and may take one who got away here."));
        }

        if (outcome.Siege)
        {
            shows.AppendLine();
            shows.AppendLine(words.Literal("THE HOLDING"));
            // Holding is handed defended so that a fallen or held holding is worded from the
            // player's side.
            shows.AppendLine($"  {Holding(outcome.Conclusion, defended, words)}");
        }

        shows.AppendLine();
        shows.AppendLine(words.Literal("IF YOU SAY YES"));
        shows.AppendLine(words.Literal("  Your saves are backed up, then all of this is written into CK3."));
        shows.AppendLine(words.Literal("IF YOU SAY NO"));
        // Declining says what CK3 then does on its own, which differs for a siege and a battle.
        shows.AppendLine(words.Interpolated(
            $"  Nothing is written and no backup is taken. {(outcome.Siege ? words.Literal("CK3 carries on the siege as it was.") : words.Literal("CK3 fights the battle out itself."))}"));

        // The headline comes from WhoWon, given the local Named so that the player's side carries
        // its marker there too.
        return new BattlePreview(
            words.Literal("JalleDex — write this back?"),
            WhoWon(outcome.Siege, winner, yours, Named, words),
            shows.ToString(),
            words.Literal("Write it into CK3"),
            words.Literal("Don't write it"));

        // A local function that captures outcome, yours and words, and appends the your-side
        // marker to whatever SideName finds.
        string Named(SideRole role) =>
            SideName(outcome, role, words) + (role == yours ? words.Literal(" (your side)") : string.Empty);
    }

    /// <summary>
    /// In english the write's own reason is shown; other languages get the counts and routed men
    /// instead, such as "proposed count 400 → 310; routed 25".
    /// </summary>
    private static string WriteReason(PlannedWrite write, DomainText words) =>
        words.Language == "english"
            ? write.Reason
            : words.Interpolated($"proposed count {write.Before:N0} → {write.After:N0}; routed {write.Routed:N0}");

    /// <summary>
    /// A missing skill is a bare question mark outside english; in english, and for any present
    /// value, Ck3Skill.Describe words it.
    /// </summary>
    private static string Skill(int? value, DomainText words) =>
        value is null && words.Language != "english"
            ? "?"
            : Ck3Skill.Describe(value);

    private static string FateLine(CharacterFate fate, DomainText words)
    {
        // In english the fate's prepared line is used as it is; the rest builds the same account
        // from the fate's fields.
        if (words.Language == "english")
            return fate.Line;
        // The first half says what Bannerlord reported: unharmed, knocked out or killed, naming
        // who downed them when that is known.
        var bannerlord = fate.BattleState switch
        {
            HeroState.Active => words.Literal("came through Bannerlord unharmed"),
            HeroState.Fallen => fate.DownedBy is { Length: > 0 } downer
                ? words.Interpolated($"was knocked unconscious by {downer} in Bannerlord")
                : words.Literal("was knocked unconscious in Bannerlord"),
            HeroState.Killed => fate.DownedBy is { Length: > 0 } downer
                ? words.Interpolated($"was killed by {downer} in Bannerlord")
                : words.Literal("was killed in Bannerlord"),
            _ => words.Literal("was not reported on by Bannerlord"),
        };
        // Capture outranks getting away, and a fate marked with neither adds nothing.
        bannerlord += fate.Captured ? words.Literal(" and taken prisoner") : fate.GotAway ? words.Literal(" and got away") : string.Empty;
        // A wound rank becomes CK3's trait key, so rank 2 gives wounded_2.
        var ck3 = fate.WoundRank is int rank ? $"wounded_{rank}" : null;
        // A maim and a wound key are joined with "and"; failing that, either one alone is shown,
        // and with neither the word "nothing".
        var marks = fate.Maim is { Length: > 0 } maim && ck3 is not null
            ? words.Interpolated($"{maim} and {ck3}")
            : fate.Maim is { Length: > 0 } onlyMaim ? onlyMaim : ck3 ?? words.Literal("nothing");
        var woundKind = fate.WoundKind == "maimed" ? words.Literal("maimed") : words.Literal("wounded");
        // Each outcome splits on whether Bannerlord decided it and whether a death roll was made.
        // A fate with DeathChance 0.25, not decided in Bannerlord, that lived and was maimed reads
        // "25% death roll: lived → wound roll: maimed".
        var consequence = fate.Outcome switch
        {
            CharacterOutcome.Killed when fate.DecidedInBannerlord
                => words.Interpolated($"killed on the field, at {fate.DeathChance:P0} risk of death"),
            CharacterOutcome.Killed
                => words.Interpolated($"{fate.DeathChance:P0} death roll: died"),
            CharacterOutcome.Wounded when fate.DecidedInBannerlord
                => words.Interpolated($"went down at {fate.DeathChance:P0} risk of death and carries {marks}"),
            CharacterOutcome.Wounded when fate.DeathChance > 0 => words.Interpolated($"{fate.DeathChance:P0} death roll: lived → wound roll: {woundKind}"),
            CharacterOutcome.Wounded => words.Interpolated($"wound roll: {woundKind}"),
            CharacterOutcome.Unharmed when fate.DecidedInBannerlord
                => words.Interpolated($"went down at {fate.DeathChance:P0} risk of death and got up unmarked"),
            CharacterOutcome.Unharmed when fate.DeathChance > 0 => words.Interpolated($"{fate.DeathChance:P0} death roll: lived → wound roll: unmarked"),
            CharacterOutcome.Unharmed => words.Literal("wound roll: unmarked"),
            _ => words.Literal("no campaign casualty"),
        };
        // The name comes first, then the Bannerlord half and the consequence joined by an arrow.
        return $"{fate.Name} {bannerlord} → {consequence}";
    }

    private static string WhoWon(
        bool siege,
        SideRole? winner,
        SideRole yours,
        Func<SideRole, string> named,
        DomainText words)
    {
        // A null winner and the zero value of SideRole are both taken as no winner.
        if (winner is not { } role || role == default)
            return words.Literal("Nobody won, so nothing would be written.");
        // The loser is the opposite role; in a siege the verdict says whether the walls were taken
        // or held.
        var other = role == SideRole.Attacker ? SideRole.Defender : SideRole.Attacker;
        var verdict = siege
            ? role == SideRole.Attacker
                ? words.Interpolated($"{named(role)} took the walls from {named(other)}.")
                : words.Interpolated($"{named(role)} held the walls against {named(other)}.")
            : words.Interpolated($"{named(role)} beat {named(other)}.");
        // "You won" or "You lost" is prefixed only when the player's role matches one of the two
        // roles; otherwise the verdict stands bare.
        return yours == role
            ? words.Interpolated($"You won: {verdict}")
            : yours == other ? words.Interpolated($"You lost: {verdict}") : verdict;
    }

    /// <summary>What the message says happens to the siege and to the holding: the truth of it.</summary>
    ///
    /// <remarks>
    /// The work is routed to CK3 either way: on a concluded assault CK3 finishes the siege on
    /// its next daily tick and hands the holding over by its own siege-completed path.
    /// </remarks>
    private static string Holding(SiegeConclusionPlan? conclusion, bool defended, DomainText words)
    {
        // With no conclusion plan there is nothing to say about the holding beyond the siege
        // carrying on.
        if (conclusion is null)
            return words.Literal(
                "Nothing is planned for the holding, so the siege carries on as CK3 has it.");
        // A plan that does not apply means the walls held, worded as the player's hold when they
        // defended.
        if (!conclusion.Applies)
            return defended
                ? words.Literal("You held the walls: the siege carries on as CK3 has it, and the holding stays yours.")
                : words.Interpolated($"The assault was beaten back: the siege carries on as CK3 has it, and the holding stays with its garrison.");
        // An applying plan either concludes, handing CK3 the siege at full progress, or is
        // refused; a refusal shows its reason and says the losses are still written.
        return conclusion.WillConclude
            ? words.Interpolated($"{(defended ? words.Literal("Your walls fell. ") : string.Empty)}A yes hands CK3 the siege at its full progress, and on its next daily tick CK3 gives the holding to the besieging army's owner, by its own siege-completed path.")
            : words.Interpolated($"The assault was won, but the holding will NOT fall: {conclusion.Refusal}. The losses are still written.");
    }

    /// <summary>
    /// The first player side in the request wins over the plan's, and with neither the default role
    /// is returned.
    /// </summary>
    private static SideRole YourRole(ApplyOutcome outcome) =>
        outcome.Request?.Sides.FirstOrDefault(side => side.IsPlayerSide)?.Role
        ?? outcome.Plan?.Sides.FirstOrDefault(side => side.IsPlayerSide)?.Role
        ?? default(SideRole);

    /// <summary>
    /// The side named the way CK3 names it by the time the fight is over: from what the player
    /// agreed, which carries what CK3 was saying when they were asked; from the battle if the
    /// attempt ended without a request; and, if neither is found, still to say who the side is
    /// rather than collapse them into one indistinct figure.
    /// </summary>
    private static string SideName(ApplyOutcome outcome, SideRole role, DomainText words)
    {
        // The request's side is matched by role. Outside english, a side with neither realm name
        // nor culture gets the generic label before RequestSideName is asked.
        if (outcome.Request?.Sides.FirstOrDefault(side => side.Role == role) is { } fromRequest)
        {
            // With neither a realm name nor a culture, the player's request is the whole of what
            // is known and the unnamed fallback is right.
            if (words.Language != "english"
                && string.IsNullOrWhiteSpace(fromRequest.RealmName?.Name)
                && string.IsNullOrWhiteSpace(fromRequest.Culture))
                return role == SideRole.Attacker ? words.Literal("The attackers") : words.Literal("The defenders");
            return RequestSideName.Of(fromRequest);
        }
        // Without a request side, the live battle's side is found by index, 0 for the attacker and
        // 1 for the defender.
        var index = role == SideRole.Attacker ? 0 : 1;
        if (outcome.Battle?.Sides.FirstOrDefault(side => side.Index == index) is { } live)
            return LiveName(live, words);
        // With no source at all the label is generic, with besiegers and garrison used for a
        // siege.
        if (!outcome.Siege)
            return role == SideRole.Attacker ? words.Literal("The attackers") : words.Literal("The defenders");
        return role == SideRole.Attacker ? words.Literal("The besiegers") : words.Literal("The garrison");
    }

    // Persons and regiments: every name here came out of CK3's save.
    private static string Label(LiveRegiment regiment, DomainText words) => regiment.Kind switch
    {
        RegimentKind.Levy => words.Literal("levies"),
        RegimentKind.Knight => regiment.KnightName ?? words.Literal("a champion"),
        _ => (regiment.TypeKey ?? words.Literal("men-at-arms")) + (regiment.Stationed ? words.Literal(", stationed at home") : string.Empty),
    };

    /// <summary>Which line of the battle is the player's, as CK3 has it written.</summary>
    private static string SideLabel(LiveBattle battle, int index, DomainText words)
    {
        var side = battle.Sides.FirstOrDefault(side => side.Index == index);
        if (side is null)
            return words.Interpolated($"Side {index + 1}");

        var culture = side.CultureName ?? words.Literal("unknown culture");
        // The parenthesis says how the name was found: nothing for an exact realm, a title
        // approximation, or the fallback used, such as "(Norse, realm unavailable; culture
        // fallback)".
        var realm = side.RealmName?.Display.Source is RealmNameSource.ExactRealm
            ? string.Empty
            : side.RealmName?.Display.Source is RealmNameSource.TitleApproximation
                ? words.Literal(", title approximation")
                : string.IsNullOrWhiteSpace(side.CultureName)
                    ? words.Literal(", realm and culture unavailable; numbered-side fallback")
                    : words.Literal(", realm unavailable; culture fallback");
        // Side numbers are shown one-based, so index 0 prints as Side 1.
        return words.Interpolated($"Side {index + 1} — {LiveName(side, words)} ({culture}{realm}), {side.StartingTotal:N0} men");
    }

    /// <summary>
    /// The side's realm name if CK3's arrays carry one. Otherwise the culture, or finally the index.
    /// </summary>
    private static string LiveName(LiveSide side, DomainText words) =>
        side.RealmName?.Display.Name
        ?? side.CultureName
        ?? words.Interpolated($"Side {side.Index + 1}");

    /// <summary>
    /// Three leading spaces set the marker apart from the name it follows.
    /// </summary>
    private static string Yours(LiveSide side, int playerSideIndex, DomainText words) =>
        side.Index == playerSideIndex ? words.Literal("   (yours)") : string.Empty;

    private static void Army(StringBuilder s, LiveSide side, LiveArmy army, Ck3PersonStyler styler, DomainText words)
    {
        // The header gives the handle, any custom name in quotes, the owner and culture, and the
        // commander with prowess, or "no commander".
        s.AppendLine(words.Interpolated(
            $"  army {army.Handle}{(army.CustomName is { } name ? $" \"{name}\"" : "")}   {styler.Owner(side, army)} / {army.CultureName ?? "?"}{(army.HasCommander ? words.Interpolated($"   led by {styler.Commander(army)} (prowess {Skill(army.CommanderProwess, words)})") : words.Literal("   no commander"))}"));

        // Men-at-arms regiments are listed one by one as men over their maximum.
        foreach (var regiment in army.Regiments.Where(r => r.Kind == RegimentKind.MenAtArms))
            s.AppendLine(words.Interpolated($"      {regiment.Men,6:N0} / {regiment.MaxMen,-6:N0} {regiment.TypeKey}"));

        // Levy regiments are summed into one line, which is left out when the sum is zero.
        var levies = army.Regiments.Where(r => r.Kind == RegimentKind.Levy).Sum(r => r.Men);
        if (levies > 0)
            s.AppendLine(words.Interpolated($"      {levies,6:N0}          levies"));

        // Champions come last, each with prowess through Skill.
        foreach (var knight in army.Regiments.Where(r => r.Kind == RegimentKind.Knight))
            s.AppendLine(words.Interpolated($"          champion  {styler.Knight(knight)} (prowess {Skill(knight.KnightProwess, words)})"));
    }

    /// <summary>
    /// Only states 0 and 1 add a remark on the sides' strength; any other state adds nothing.
    /// </summary>
    private static string Aside(LiveBattle battle, DomainText words) => battle.State switch
    {
        0 => words.Literal("   — CK3 has not ticked it yet, so both sides are at full strength"),
        1 => words.Literal("   — CK3 has begun resolving it, so both sides have already taken losses"),
        _ => string.Empty,
    };
}
