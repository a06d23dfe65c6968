/*
 * Writes or removes two optional XSLT stylesheets in a module folder, along with their file
 * entries in its project.mbproj. Project edits the project XML: it drops any entry that matches
 * one of Files by name and type, then adds the entries back only when switched on. Select writes
 * the stylesheets before the project file that names them. When switching off, it deletes them
 * only after the project no longer lists them.
 */
using System.Xml.Linq;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Optional module-data stylesheets that cap blood-decal lifetimes and flora view
/// distances in battle, and the module project entries that load them.
/// </summary>
public static class BattleSceneryProfile
{
    private const string Identity = "<xsl:template match='@*|node()'><xsl:copy><xsl:apply-templates select='@*|node()'/></xsl:copy></xsl:template>";

    /// <summary>
    /// True only when the option is chosen and the engine capacity flag also holds.
    /// </summary>
    public static bool AppliesWith(bool chosen, bool engineCapacity) => chosen && engineCapacity;

    /// <summary>
    /// Each pair is a stylesheet path relative to the module folder and the element type it
    /// transforms. Project matches existing entries on both fields, while Select uses only the
    /// file-name part of the path.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> Files { get; } =
    [
        ("ModuleData/kb_battle_decals.xsl", "decal_set"),
        ("ModuleData/kb_battle_flora.xsl", "flora_kind"),
    ];

    // Makes the blood set adaptive and caps its total and visible decal lifetimes
    // at 120 and 60.
    public static string Decals { get; } =
        "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:template match='@*|node()'><xsl:copy><xsl:apply-templates select='@*|node()'/></xsl:copy></xsl:template>\r\n" +
        "  <xsl:template match='decal_set[@name=\"blood_set\"]/@adaptive_time_limit'>\r\n" +
        "    <xsl:attribute name='adaptive_time_limit'>true</xsl:attribute>\r\n" +
        "  </xsl:template>\r\n" +
        "  <xsl:template match='decal_set[@name=\"blood_set\"]/@total_decal_life_base[number(.) &gt; 120]'>\r\n" +
        "    <xsl:attribute name='total_decal_life_base'>120</xsl:attribute>\r\n" +
        "  </xsl:template>\r\n" +
        "  <xsl:template match='decal_set[@name=\"blood_set\"]/@visible_decal_life_base[number(.) &gt; 60]'>\r\n" +
        "    <xsl:attribute name='visible_decal_life_base'>60</xsl:attribute>\r\n" +
        "  </xsl:template>\r\n" +
        "</xsl:stylesheet>";

    // Caps the view distance of grass at 100 and of every other flora kind at 1200.
    public static string Flora { get; } =
        "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:template match='@*|node()'><xsl:copy><xsl:apply-templates select='@*|node()'/></xsl:copy></xsl:template>\r\n" +
        "  <xsl:template match='flora_kind/@view_distance'>\r\n" +
        "    <xsl:attribute name='view_distance'><xsl:choose>\r\n" +
        "      <xsl:when test='../flags/flag[@name=\"is_grass\" and @value=\"true\"] and number(.) &gt; 100'>100</xsl:when>\r\n" +
        "      <xsl:when test='number(.) &gt; 1200'>1200</xsl:when>\r\n" +
        "      <xsl:otherwise><xsl:value-of select='.'/></xsl:otherwise>\r\n" +
        "    </xsl:choose></xsl:attribute>\r\n" +
        "  </xsl:template>\r\n" +
        "</xsl:stylesheet>";

    public static string? Project(string? current, bool on)
    {
        // A missing project starts as an empty base element of type solution, so the format check
        // below passes.
        var document = current is null
            ? new XDocument(new XElement("base", new XAttribute("type", "solution")))
            : XDocument.Parse(current, LoadOptions.PreserveWhitespace);
        var root = document.Root;
        // Any other root throws, and because Select computes the project before writing, nothing
        // on disk has changed at that point.
        if (root is null || root.Name != "base" || (string?)root.Attribute("type") != "solution")
            throw new System.Xml.XmlException("Unknown module project format");

        // ToArray takes the matches before any removal. Removing our entries first means repeated
        // calls never add duplicates.
        foreach (var mine in root.Elements("file")
            .Where(f => Files.Any(ours => (string?)f.Attribute("name") == ours.Name
                && (string?)f.Attribute("type") == ours.Type))
            .ToArray())
            mine.Remove();

        // Each id is built from the type, for example soln_kb_decal_set.
        if (on)
            foreach (var (name, type) in Files)
                root.Add(new XElement("file",
                    new XAttribute("id", $"soln_kb_{type}"),
                    new XAttribute("name", name),
                    new XAttribute("type", type)));

        // An empty root, such as a project created here and then switched off, yields null, so
        // Select deletes the file instead of leaving an empty solution.
        return root.Elements().Any() ? document.ToString(SaveOptions.DisableFormatting) : null;
    }

    public static void Select(string moduleData, bool on)
    {
        var path = Path.Combine(moduleData, "project.mbproj");
        var current = File.Exists(path) ? File.ReadAllText(path) : null;
        // Computing this before any write means a malformed project throws before a stylesheet is
        // created.
        var proposed = Project(current, on);

        if (on)
        {
            AtomicFile.WriteAllText(Path.Combine(moduleData, "kb_battle_decals.xsl"), Decals);
            AtomicFile.WriteAllText(Path.Combine(moduleData, "kb_battle_flora.xsl"), Flora);
        }

        // Write project.mbproj after the stylesheets it names.
        if (proposed != current)
        {
            // Null means the project would hold nothing, so the file is removed; an unchanged
            // result skips the write entirely.
            if (proposed is null) File.Delete(path);
            else AtomicFile.WriteAllText(path, proposed);
        }

        // File.Delete does nothing when the file is absent, so switching off twice needs no
        // existence check.
        if (!on)
            foreach (var (name, _) in Files)
                File.Delete(Path.Combine(moduleData, Path.GetFileName(name)));
    }
}
