using System.Globalization;
using System.Text;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Writeback;

/// <summary>
/// Writes a writeback plan as a CK3 run file: a script the player executes by hand.
/// It first verifies that every recorded position still holds the regiment it was
/// recorded against, then writes the regiment losses and the character fates, and
/// leaves CK3 to fight the rest of the battle out.
///
/// Nothing here is run. A file that nobody executes changes nothing, which is what
/// makes writing one on spec safe.
/// </summary>
public static class RunFileWriter
{
    private const string SideVar = "cb_w_side";
    private const string RealmVar = "cb_w_realm";
    private const string ArmyVar = "cb_w_army";
    private const string RegimentVar = "cb_w_regiment";
    private const string CommanderVar = "cb_w_commander";
    private const string KnightVar = "cb_w_knight";
    private const string OkVar = "cb_w_ok";

    /// <summary>
    /// Everything here that can fail is decided BEFORE the first form is emitted.
    /// Inside the file the precondition is global_var:cb_pending_combat, checked once
    /// up front, so a refusal never leaves a half-written save behind.
    /// </summary>
    public static string Write(WritebackPlan plan, DateTimeOffset generatedUtc)
    {
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        if (!plan.IsSafeToWrite)
            throw new InvalidOperationException(
                "a plan that is not safe to write must not be turned into a run file; check IsSafeToWrite first");

        var sb = new Builder();

        Header(sb, plan, generatedUtc);

        sb.Comment("Declared up front so CK3's description pass has them. See RunFileWriter.");
        foreach (var name in new[] { SideVar, RealmVar, ArmyVar, RegimentVar, CommanderVar, KnightVar })
            sb.Line($"set_global_variable = {{ name = {name} value = 0 days = 1 }}");
        sb.Line("set_global_variable = { name = cb_w_ok value = yes days = 1 }");
        sb.Blank();

        sb.Line("if = {");
        sb.Indent();
        sb.Line("limit = { NOT = { exists = global_var:cb_pending_combat } }");
        sb.Comment("Already applied, or expired, or this file belongs to a different session.");
        sb.Line($"debug_log = \"CB|write|refused|no stored combat for battle {plan.BattleId}\"");
        sb.Outdent();
        sb.Line("}");
        sb.Line("else = {");
        sb.Indent();
        sb.Line("global_var:cb_pending_combat = { save_scope_as = cb_combat }");
        sb.Blank();

        VerifyPass(sb, plan);
        WritePass(sb, plan);

        sb.Outdent();
        sb.Line("}");
        return sb.ToString();
    }

    private static void Header(Builder s, WritebackPlan plan, DateTimeOffset generatedUtc)
    {
        var winner = plan.Winner!.Value.ToString().ToLowerInvariant();

        s.Comment("JalleDex - apply a battle fought in Bannerlord to the CK3 campaign.");
        s.Comment("");
        s.Comment($"Battle:    {plan.BattleId}");
        s.Comment($"Generated: {generatedUtc.ToUniversalTime():yyyy-MM-dd HH:mm:ss}Z");
        s.Comment($"Bannerlord's verdict: {winner} won");
        s.Comment("");
        s.Comment("GENERATED FILE - do not edit. Everything here was decided by the orchestrator,");
        s.Comment("where it could be tested; this only writes down what it decided.");
        s.Comment("");
        s.Comment("THIS FILE DOES NOT END THE BATTLE. It writes the casualties in and then leaves");
        s.Comment("CK3 to fight the rest out - unpause and let it run. Ending a battle from script");
        s.Comment("destroys the losing army outright, whatever numbers were written first.");
        s.Comment("");
        s.Comment("So CK3 decides the winner. These casualties are what steers it that way, and");
        s.Comment("the fight goes on afterwards, so expect the final numbers to differ. When it is");
        s.Comment("over, run `effect cb_emit_post_effect = yes` and generate the correction.");
        s.Comment("");

        foreach (var side in plan.Sides)
        {
            var role = side.Role.ToString().ToLowerInvariant();
            s.Comment($"{role}: {side.MenAtArmsLost} men-at-arms lost across {side.Regiments.Count} regiment(s)");

            foreach (var r in side.Regiments.Where(r => r.Losses > 0))
                s.Comment($"  {r.Path}: {r.BaseType} {r.Before} -> {r.After}");

            foreach (var fate in side.Dead)
                s.Comment($"  {fate.Name} dies (prowess {fate.Prowess}, rolled against {fate.DeathChance:P0})");

            foreach (var fate in side.Characters.Where(c => c.Outcome == CharacterOutcome.Wounded))
                s.Comment($"  {fate.Name} survives {fate.WoundKind}; CK3 picks the trait");

            if (side.LeviesLost > 0)
                s.Comment($"  {side.LeviesLost} levies lost, NOT written - CK3 has no effect for it");
        }
        s.Comment("");
    }

    // ---------------------------------------------------------------------------
    // The verify pass. Nothing is written until every position still holds the
    // regiment it was recorded against, by type AND size.
    // ---------------------------------------------------------------------------
    private static void VerifyPass(Builder s, WritebackPlan plan)
    {
        s.Comment("--- verify -----------------------------------------------------------------");
        s.Comment("Nothing is written until every position still holds the regiment recorded for");
        s.Comment("it. A regiment IS its base type and its full strength; its current count is");
        s.Comment("only what it has left, and the battle may have moved that.");
        s.Blank();
        s.SetGlobal(OkVar, "yes");
        s.Blank();

        Walk(s, plan.Sides.SelectMany(side => side.Regiments).ToList(), (_, regiment) =>
        {
            s.Line("if = {");
            s.Indent();
            s.Line($"limit = {{ NOT = {{ AND = {{ is_unit_type = {regiment.BaseType} maa_max_troops_count = {regiment.Max} }} }} }}");
            s.SetGlobal(OkVar, "no");
            s.Line($"debug_log = \"CB|write|mismatch|{regiment.Path}|expected|{regiment.BaseType}|max|{regiment.Max}\"");
            s.Outdent();
            s.Line("}");
        });

        s.Blank();
    }

    // ---------------------------------------------------------------------------
    // The write pass, ordered for CK3.
    // ---------------------------------------------------------------------------
    private static void WritePass(Builder s, WritebackPlan plan)
    {
        s.Comment("--- write ------------------------------------------------------------------");
        s.Blank();
        s.Line("if = {");
        s.Indent();
        s.Line("limit = { global_var:cb_w_ok = no }");
        s.Line("debug_log = \"CB|write|refused|the battle has changed since it was dumped; nothing written\"");
        s.Outdent();
        s.Line("}");
        s.Line("else = {");
        s.Indent();

        s.Comment("LET THE LOSERS RUN. This is the line that stops a defeat being an extermination.");
        s.Comment("");
        s.Comment("MIN_DAYS_BEFORE_MANUAL_RETREAT is 14, and set_allow_early_retreat defaults to no,");
        s.Comment("so a battle decided in its first days leaves the losing side unable to retreat -");
        s.Comment("and set_disallowed_retreat is documented as 'they will take hard casualties'.");
        s.Comment("That is what wiped a 6,000-man army three times on 2026-08-19: not the numbers");
        s.Comment("we wrote, but a side that lost a battle it was forbidden to withdraw from.");
        s.Line("scope:cb_combat = { every_combat_side = { set_allow_early_retreat = yes set_skip_pursuit = yes } }");
        s.Blank();

        var withLosses = plan.Sides.SelectMany(side => side.Regiments).Where(r => r.Losses > 0).ToList();
        if (withLosses.Count == 0)
        {
            s.Comment("No regiment lost anybody.");
        }
        else
        {
            Walk(s, withLosses, (_, regiment) =>
            {
                s.Line($"set_global_variable = {{ name = cb_target value = {regiment.After} days = 1 }}");
                s.Line("change_maa_troops_count = cb_sv_to_target");
                s.Line($"debug_log = \"CB|write|regiment|{regiment.Path}|{regiment.BaseType}|to|{regiment.After}\"");
            });
        }

        s.Blank();
        Characters(s, plan);

        s.Blank();
        s.Comment("NOTHING DECIDES THE BATTLE. The old file ended here by forcing the win, and that");
        s.Comment("is what killed everyone: force_win is 'Happens instantly' and set_winner is");
        s.Comment("'regardless of number of soldiers left' - both end a days-long fight on the spot,");
        s.Comment("with the loser unable to retreat out of it. So the battle is left to be fought.");
        s.Comment("CK3 resolves it over the following days, the mauled side loses on its own, and");
        s.Comment("its survivors retreat like survivors of any other battle.");
        s.Comment("");
        s.Comment("The consequence, stated plainly: CK3 picks the winner, not Bannerlord. The");
        s.Comment("casualties above are the steering, and the fight goes on after this file ends.");
        s.Line($"debug_log = \"CB|write|done|{plan.BattleId}|expected|{plan.Winner!.Value.ToString().ToLowerInvariant()}\"");

        s.Blank();
        s.Comment("Watch for the battle finishing, so nobody has to sit and watch for it. This");
        s.Comment("event checks once a day whether the fighting has stopped and then logs what");
        s.Comment("survived - which is what the correction pass is generated from. It writes");
        s.Comment("nothing itself; the correction is still a file you run deliberately.");
        s.Line("set_global_variable = { name = cb_wait value = 0 days = 120 }");
        s.Line("trigger_event = { id = cb_battle.0002 days = 1 }");

        s.Blank();
        s.Comment("Spend the battle, so running this file twice cannot apply it twice. (The writes");
        s.Comment("above are idempotent anyway - a target does not move when it is re-applied -");
        s.Comment("but the character rolls are not, and they have already happened.)");
        s.Line("remove_global_variable = cb_pending_combat");

        s.Outdent();
        s.Line("}");
        s.Blank();
        s.Comment("The counters are left to expire on their own (days = 1). Removing them here");
        s.Comment("breaks the description CK3 builds from this file afterwards.");
    }

    /// <summary>
    /// Walks every men-at-arms regiment of every army in combat, realm by realm, counting
    /// side, realm, army and regiment, and writes the body once for each recorded position.
    /// A realm shared by several commanders is walked once, marked by cb_w_walked.
    /// </summary>
    private static void Walk(Builder s, IReadOnlyList<RegimentCasualty> regiments, Action<Builder, RegimentCasualty> body)
    {
        s.Line("scope:cb_combat = {");
        s.Indent();
        s.Line("every_combat_side = {");
        s.Indent();

        s.Line("if = {");
        s.Indent();
        s.Line("limit = { is_combat_side_attacker = yes }");
        s.SetGlobal(SideVar, "0");
        s.Outdent();
        s.Line("}");
        s.Line("else = {");
        s.Indent();
        s.SetGlobal(SideVar, "1");
        s.Outdent();
        s.Line("}");
        s.Blank();

        s.SetGlobal(RealmVar, "0");
        s.Line("every_side_commander = {");
        s.Indent();
        s.Line("if = {");
        s.Indent();
        s.Line("limit = { exists = top_liege }");
        s.Line("top_liege = {");
        s.Indent();
        s.Line("if = {");
        s.Indent();
        s.Line("limit = { NOT = { has_variable = cb_w_walked } }");
        s.Comment("Several commanders share a liege; the realm is walked once. Cleared below.");
        s.Line("set_variable = { name = cb_w_walked value = yes days = 1 }");
        s.Blank();

        s.SetGlobal(ArmyVar, "0");
        s.Line("every_army = {");
        s.Indent();
        s.Line("limit = { is_army_in_combat = yes }");
        s.SetGlobal(RegimentVar, "0");
        s.Line("every_army_maa_regiment = {");
        s.Indent();

        var first = true;
        foreach (var regiment in regiments)
        {
            var side = regiment.Side == SideRole.Attacker ? 0 : 1;
            s.Line($"{(first ? "if" : "else_if")} = {{");
            first = false;
            s.Indent();
            s.Line($"limit = {{ global_var:{SideVar} = {side} global_var:{RealmVar} = {regiment.RealmIndex} global_var:{ArmyVar} = {regiment.ArmyIndex} global_var:{RegimentVar} = {regiment.RegimentIndex} }}");
            body(s, regiment);
            s.Outdent();
            s.Line("}");
        }

        s.ChangeGlobal(RegimentVar, 1);
        s.Outdent();
        s.Line("}");
        s.ChangeGlobal(ArmyVar, 1);
        s.Outdent();
        s.Line("}");
        s.ChangeGlobal(RealmVar, 1);
        s.Outdent();
        s.Line("}");
        s.Outdent();
        s.Line("}");
        s.Outdent();
        s.Line("}");
        s.Outdent();
        s.Line("}");
        s.Outdent();
        s.Line("}");
        s.Outdent();
        s.Line("}");

        s.Blank();
        s.Comment("Clear the once-per-realm flags, or a second battle the same day skips them.");
        s.Line("scope:cb_combat = { every_combat_side = { every_side_commander = { if = { limit = { exists = top_liege } top_liege = { remove_variable = cb_w_walked } } } } }");
    }

    /// <summary>
    /// The characters this battle killed or wounded, walked per combat side. Commanders
    /// and knights are counted separately, each with its own plain global counter.
    /// </summary>
    private static void Characters(Builder s, WritebackPlan plan)
    {
        var acted = plan.Sides.SelectMany(side => side.Characters)
            .Where(c => c.Outcome is CharacterOutcome.Died or CharacterOutcome.Wounded)
            .ToList();

        if (acted.Count == 0)
        {
            s.Comment("No character was killed or marked by this battle.");
            return;
        }

        s.Comment("Characters. Commanders and knights are counted separately, in the order the");
        s.Comment("emitter walked them.");
        s.Line("scope:cb_combat = {");
        s.Indent();
        s.Line("every_combat_side = {");
        s.Indent();

        s.Line("if = {");
        s.Indent();
        s.Line("limit = { is_combat_side_attacker = yes }");
        s.SetGlobal(SideVar, "0");
        s.Outdent();
        s.Line("}");
        s.Line("else = {");
        s.Indent();
        s.SetGlobal(SideVar, "1");
        s.Outdent();
        s.Line("}");
        s.Blank();

        CharacterLoop(s, acted, HeroKind.Commander);
        s.Blank();
        CharacterLoop(s, acted, HeroKind.Knight);

        s.Outdent();
        s.Line("}");
        s.Outdent();
        s.Line("}");
    }

    /// <summary>
    /// One pass over one kind of hero. Commanders iterate every_side_commander and
    /// knights every_side_knight; each record is matched by its side and its roster index.
    /// </summary>
    private static void CharacterLoop(Builder s, IReadOnlyList<CharacterFate> acted, HeroKind kind)
    {
        var prefix = kind == HeroKind.Commander ? "cmd" : "kt";
        var list = kind == HeroKind.Commander ? "every_side_commander" : "every_side_knight";
        var counter = kind == HeroKind.Commander ? CommanderVar : KnightVar;

        List<(CharacterFate Fate, int Index)> selected = acted
            .Select(c => (Fate: c, Index: SourceIndex(c, kind, prefix)))
            .Where(x => x.Index >= 0)
            .OrderBy(x => x.Index)
            .ToList();

        if (selected.Count == 0) return;

        s.SetGlobal(counter, "0");
        s.Line($"{list} = {{");
        s.Indent();

        var first = true;
        foreach (var (fate, index) in selected)
        {
            var side = fate.Side == SideRole.Attacker ? 0 : 1;
            s.Line($"{(first ? "if" : "else_if")} = {{");
            first = false;
            s.Indent();
            s.Line($"limit = {{ global_var:{SideVar} = {side} global_var:{counter} = {index} }}");

            // The character is named in the log before anything happens to it. Separated
            // by | because the log is also read back as a machine record.
            if (fate.Outcome == CharacterOutcome.Died)
            {
                s.Comment($"{fate.Name}, prowess {fate.Prowess}, rolled against {fate.DeathChance:P0}");
                s.Line($"debug_log = \"CB|write|death|{Escape(fate.Name)}|is|[THIS.Char.GetNameNoTooltip]\"");
                s.Line("death = { death_reason = " + (fate.Decapitated ? "death_head_ripped_off" : "death_battle") + " }");
            }
            else
            {
                s.Comment($"{fate.Name} went down and lived");
                s.Line($"debug_log = \"CB|write|wound|{Escape(fate.Name)}|is|[THIS.Char.GetNameNoTooltip]|{fate.WoundKind}\"");

                if (fate.DecidedInBannerlord)
                {
                    // Named after the wound, by the orchestrator, not chosen here.
                    if (!string.IsNullOrEmpty(fate.Maim))
                        s.Line($"add_trait = {fate.Maim}");
                    if (fate.WoundRank is { } rank)
                        s.Line($"change_trait_rank = {{ trait = wounded rank = {rank.ToString(CultureInfo.InvariantCulture)} max = 3 }}");
                }
                else if (string.Equals(fate.WoundKind, "maimed", StringComparison.Ordinal))
                    s.Line("maimed_in_battle_effect = yes");
                else
                    s.Line("increase_wounds_effect = { REASON = fight }");
            }

            s.Outdent();
            s.Line("}");
        }

        s.ChangeGlobal(counter, 1);
        s.Outdent();
        s.Line("}");
    }

    /// <summary>
    /// The Bannerlord roster index this record was grown from, or -1 if it maps to none.
    /// Records without a usable roster index are left out rather than guessed at - a
    /// wrong index is worse than none, because it puts the hurt on whoever is in the slot.
    /// Only a record with no source at all falls back to the index carried in its id.
    /// </summary>
    private static int SourceIndex(CharacterFate fate, HeroKind kind, string legacyPrefix)
    {
        var source = fate.Source;
        if (source is not null)
        {
            if (HeroRoles.Commands(fate.Role) && source.CommanderIndex is { } c)
                return kind == HeroKind.Commander ? c : -1;
            if (HeroRoles.HasKnightRole(fate.Role) && source.KnightIndex is { } kt)
                return kind == HeroKind.Knight ? kt : -1;

            return -1;
        }

        return LegacyIndexFromId(fate.Id, legacyPrefix);
    }

    /// <summary>
    /// The roster index out of a ContractId - the number after the last "-prefix-" -
    /// or -1 when there is not one. Only for records that carry no source.
    /// </summary>
    private static int LegacyIndexFromId(string id, string prefix)
    {
        var marker = "-" + prefix + "-";
        var at = id.LastIndexOf(marker, StringComparison.Ordinal);
        if (at < 0) return -1;

        return int.TryParse(id.Substring(at + marker.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
            ? index
            : -1;
    }

    private static string Escape(string text)
        => text.Replace("\"", "'").Replace("|", "/");

    private enum HeroKind { Commander, Knight }

    /// <summary>
    /// Tab-indented lines of CK3 script, with helpers for comments and global variables.
    /// </summary>
    private sealed class Builder
    {
        private readonly StringBuilder text = new();
        private int depth;

        public void Indent() => depth++;
        public void Outdent() => depth = Math.Max(0, depth - 1);

        public void Line(string line) => text.Append('\t', depth).Append(line).Append('\n');

        public void Comment(string comment)
            => text.Append('\t', depth).Append(comment.Length == 0 ? "#" : "# " + comment).Append('\n');

        public void Blank() => text.Append('\n');

        public void SetGlobal(string name, string value)
            => Line($"set_global_variable = {{ name = {name} value = {value} days = 1 }}");

        public void ChangeGlobal(string name, int add)
            => Line($"change_global_variable = {{ name = {name} add = {add} }}");

        public override string ToString() => text.ToString();
    }
}
