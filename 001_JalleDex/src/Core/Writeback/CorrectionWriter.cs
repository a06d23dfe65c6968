using System.Text;

namespace JalleDex.Core.Writeback;

/// <summary>
/// Writes the file that puts the campaign where Bannerlord's battle actually ended.
///
/// <para>
/// Addressed by position in <c>every_maa_regiment</c>: a base type names the kind of unit,
/// not which regiment was hurt, and between two regiments of the same kind only the
/// position is unambiguous. The script checks the base type and the full strength before
/// it writes anything, so a file cut out for a different character quietly does nothing.
/// </para>
///
/// <para>
/// The target is put in a global and turned into a count by <c>cb_sv_to_target</c>,
/// which resolves it against the regiment's strength at the instant of the write.
/// That is why the count is exact and why running the file twice does no harm: the
/// second run resolves the same target again.
/// </para>
/// </summary>
public static class CorrectionWriter
{
    /// <summary>
    /// The script's running position within every_maa_regiment, compared with each correction's
    /// Index.
    /// </summary>
    const string IndexVar = "cb_c_index";

    /// <param name="plan">the regiments that need to move, from <see cref="CorrectionPlan"/>.</param>
    /// <param name="generatedUtc">when this file was produced; only the summary uses it.</param>
    public static string Write(
        CorrectionPlan plan,
        DateTimeOffset generatedUtc)
    {
        if (plan is null) throw new ArgumentNullException(nameof(plan));

        var sb    = new StringBuilder();
        // Only regiments that move get a branch in the script; the rest appear in the summary
        // alone.
        var drift = plan.Drifted.ToList();

        sb.Append("# JalleDex - correct the campaign to what Bannerlord actually decided.\n");
        sb.Append("#\n");
        sb.Append("# Battle:    ").Append(plan.BattleId).Append('\n');
        sb.Append("# Generated: ").Append(generatedUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss")).Append("Z\n");
        sb.Append("# Read from: ").Append(plan.Character).Append('\n');
        sb.Append("#\n");
        sb.Append("# The first write went in while the battle was still being fought, because ending a\n");
        sb.Append("# battle from script destroys the losing army outright. CK3 then fought it out and\n");
        sb.Append("# killed more men on its own. This is the difference.\n");
        sb.Append("#\n");

        foreach (var c in plan.Corrections)
        {
            // Drift is shown as a positive count. If CK3 left 300 and Bannerlord said 250, Drift
            // is −50 and is printed "take off 50".
            var how = c.Drift == 0 ? "already right"
                    : c.Drift  > 0  ? $"give back {c.Drift}"
                    :               $"take off {-c.Drift}";

            sb.Append($"#   regiment {c.Index}: {c.RawBaseType} of {c.Max} - CK3 left {c.Current}, Bannerlord said {c.Target} ({how})\n");
        }

        foreach (var gone in plan.Unmatched)
            sb.Append($"#   regiment {gone.Index}: {gone.RawBaseType} of {gone.Max} - not in this battle, left alone\n");

        sb.Append("#\n");

        if (drift.Count == 0)
        {
            sb.Append("# NOTHING TO DO. Every regiment already stands where Bannerlord left it.\n");
            sb.Append("# Running this file changes nothing, which is why it writes nothing.\n");
            // Still logged, so a run of a file with nothing to do can be seen.
            sb.Append($"debug_log = \"CB|correct|nothing|{plan.BattleId}\"\n");
            return sb.ToString();
        }

        sb.Append("# Regiments are addressed by their position in every_maa_regiment and checked by base\n");
        sb.Append("# type and full strength before anything is written, the same rule the write-back uses.\n");
        sb.Append("# The target goes into a global and cb_sv_to_target resolves it against the regiment's\n");
        sb.Append("# strength at the moment of the write, so this is exact and re-running it is harmless.\n");
        sb.Append("\n");

        // Reset to 0 before the loop, so the first regiment visited is position 0, as Index
        // counts.
        sb.Append($"set_global_variable = {{ name = {IndexVar} value = 0 days = 1 }}\n");
        sb.Append($"if = {{\n\tlimit = {{ exists = global_var:{IndexVar} }}\n");

        sb.Append("every_maa_regiment = {\n");
        var first = true;
        foreach (var c in drift)
        {
            // An if/else_if chain, so at most one correction applies to any one regiment.
            sb.Append($"\t{(first ? "if" : "else_if")} = {{\n");
            first = false;
            // All three must hold; a regiment at the right position but of another type or
            // strength is left alone.
            sb.Append($"\t\tlimit = {{ global_var:{IndexVar} = {c.Index} is_unit_type = {c.RawBaseType} maa_max_troops_count = {c.Max} }}\n");
            // Set inside its own branch just before the change, so cb_sv_to_target reads this
            // regiment's target, not an earlier one.
            sb.Append($"\t\tset_global_variable = {{ name = cb_target value = {c.Target} days = 1 }}\n");
            sb.Append("\t\tchange_maa_troops_count = cb_sv_to_target\n");
            sb.Append($"\t\tdebug_log = \"CB|correct|regiment|{c.Index}|{c.RawBaseType}|to|{c.Target}\"\n");
            sb.Append("\t}\n");
        }
        // Outside every branch, so the counter moves on for each regiment visited, matched or not,
        // and stays equal to its position.
        sb.Append($"\tchange_global_variable = {{ name = {IndexVar} add = 1 }}\n");
        sb.Append("}\n");
        sb.Append("}\n");

        sb.Append($"debug_log = \"CB|correct|done|{plan.BattleId}\"\n");
        return sb.ToString();
    }
}
