using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Orchestration;

/// <summary>
/// The keeps of the game's castles, read off its settlements XML: each settlement's <c>center</c>
/// location names the castle scene, and its <c>lordshall</c> location names the keep scene per level.
/// Settlements without both locations add nothing.
/// </summary>
public static class BannerlordKeeps
{
    /// <summary>The settlements file, relative to the game's root.</summary>
    public static readonly string SettlementsPath = Path.Combine("Modules", "SandBox", "ModuleData", "settlements.xml");

    /// <summary>
    /// The keeps of the game at <paramref name="bannerlordRoot"/>, read fresh: keyed by the castle
    /// scene, three keep scenes in level order - so <c>[level - 1]</c> is the keep at level
    /// <c>level</c>. Empty when the file is missing or does not read.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Load(string bannerlordRoot)
    {
        string file = Path.Combine(bannerlordRoot, SettlementsPath);
        try
        {
            // Even the empty result ignores case, so lookups behave the same whether or not the
            // file read.
            return File.Exists(file) ? Parse(File.ReadAllText(file)) : new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or XmlException)
        {
            // Only file and XML failures become an empty result; any other exception propagates.
            return new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Reads a settlements XML's keeps. The castle scene is the <c>center</c> location's
    /// <c>scene_name</c> (or <c>scene_name_1</c>); the keep scenes are the <c>lordshall</c> location's
    /// <c>scene_name_1</c> to <c>scene_name_3</c>, each falling back to its <c>scene_name</c>. The first
    /// settlement naming a castle scene wins.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Parse(string xml)
    {
        var keeps = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        // Called directly, malformed XML throws XmlException here; only Load turns it into an
        // empty result.
        foreach (var settlement in XDocument.Parse(xml).Descendants("Settlement"))
        {
            var locations = settlement.Element("Locations")?.Elements("Location").ToList();
            if (locations is null) continue;

            var castle = locations.FirstOrDefault(l => (string?)l.Attribute("id") == "center");
            var hall = locations.FirstOrDefault(l => (string?)l.Attribute("id") == "lordshall");
            string? scene = Scene(castle, "scene_name") ?? Scene(castle, "scene_name_1");
            // The dictionary ignores case, so a later settlement naming the same castle scene in
            // other casing is skipped too.
            if (scene is null || hall is null || keeps.ContainsKey(scene)) continue;

            // A level the hall does not name keeps the hall's plain scene.
            string? head = Scene(hall, "scene_name");
            // With scene_name "h" and only scene_name_2 "h2", the levels are [h, h2, h].
            string?[] levels = [Scene(hall, "scene_name_1") ?? head, Scene(hall, "scene_name_2") ?? head, Scene(hall, "scene_name_3") ?? head];
            // An entry needs just one named level. Other levels may stay null, so For can return
            // null even for a known castle and level.
            if (levels.Any(l => l is not null))
                keeps[scene] = levels!;
        }
        return keeps;
    }

    /// <summary>
    /// <paramref name="castleScene"/>'s keep at <paramref name="level"/> (1..3). Null where the castle
    /// scene is blank or unknown, or the level is out of range.
    /// </summary>
    public static string? For(IReadOnlyDictionary<string, IReadOnlyList<string>> keeps, string? castleScene, int level)
        => keeps is not null && !string.IsNullOrWhiteSpace(castleScene) && level >= 1 && level <= 3
            && keeps.TryGetValue(castleScene, out var scenes) ? scenes[level - 1] : null;

    /// <summary>
    /// The keep, only where some module on disk holds its scene; null otherwise.
    /// </summary>
    public static string? OnDisk(string bannerlordRoot, string? castleScene, int level)
    {
        // Rereads and reparses the settlements file on every call.
        string? name = For(Load(bannerlordRoot), castleScene, level);
        return name is not null && BannerlordScenes.ModuleOfScene(bannerlordRoot, name) is not null ? name : null;
    }

    static string? Scene(XElement? location, string attribute)
    {
        string? scene = (string?)location?.Attribute(attribute);
        // A blank or whitespace-only attribute counts as missing, so the fallback attribute is
        // tried.
        return string.IsNullOrWhiteSpace(scene) ? null : scene;
    }
}
