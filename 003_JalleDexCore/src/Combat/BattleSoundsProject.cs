using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace JalleDex.Core.Combat;

/// <summary>
/// The battle-sounds project file the launcher plants in a Bannerlord module:
/// which sound files it lists, and what a start has to do about it.
/// </summary>
public static class BattleSoundsProject
{
    /// <summary>
    /// The files the project lists, in order, each with its type.
    /// </summary>
    public static IReadOnlyList<(string Name, string Type)> Files { get; } =
    [
        ("ModuleData/Sounds/combat_sounds.xml", "module_sound"),
        ("ModuleData/Sounds/horse_sounds.xml", "module_sound"),
        ("ModuleData/Sounds/human_sounds.xml", "module_sound"),
        ("ModuleData/voice_definitions.xsl", "voice_definitions"),
    ];

    public const string FileName = "project.mbproj";
    public const string DisplayName = "Realistic Battle Sounds";

    /// <summary>
    /// The project, byte for byte: CRLF endings and no byte-order mark.
    /// </summary>
    public static string Content { get; } =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
        "<base type=\"solution\">\r\n" +
        string.Concat(
            from f in Files
            select $"\t<file id=\"soln_{f.Type}\" name=\"{f.Name}\" type=\"{f.Type}\" />\r\n") +
        "</base>\r\n";

    /// <summary>
    /// Whether a project's text lists every one of its files, each with its own
    /// type. A list that will not parse says no: there is nothing to vouch for
    /// in one the game refuses to read.
    /// </summary>
    public static bool LoadsSounds(string? text)
    {
        // Null or blank text answers false here, before Parse is reached, because that exception
        // would not be caught as an XmlException.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            // Only direct children of the root named file, with no namespace, are read; an
            // attribute that is absent reads as null.
            var listed = XDocument.Parse(text).Root?
                .Elements("file")
                .Select(f => ((string?)f.Attribute("name"), (string?)f.Attribute("type")))
                .ToList();
            // Order and extra entries do not matter. A listed name carrying a different type does
            // not count as listing that file.
            return listed is not null && Files.All(f => listed.Contains((f.Name, f.Type)));
        }
        catch (XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// What a start has to do about the project file: nothing, write ours, or
    /// remove it. When switched on, a file whose content is not ours is
    /// rewritten; when switched off, any file there is removed.
    /// </summary>
    public static BattleSoundsChange Change(string? current, bool on)
    {
        if (!on)
        {
            // When switched off, any file present is removed, even one whose content is not ours.
            return current is null ? BattleSoundsChange.None : BattleSoundsChange.Remove;
        }

        // A missing file is always written; an existing one is rewritten only if it differs from
        // Content after Plain.
        return current is null || !Same(current, Content)
            ? BattleSoundsChange.Write
            : BattleSoundsChange.None;
    }

    /// <summary>
    /// Equality past the parts a file's bytes do not decide anything by: a
    /// byte-order mark, an LF/CRLF difference or trailing whitespace.
    /// </summary>
    private static bool Same(string a, string b)
    {
        return string.Equals(Plain(a), Plain(b), StringComparison.Ordinal);
    }

    /// <summary>
    /// A project's text with no byte-order mark, LF for CRLF, and no trailing
    /// whitespace.
    /// </summary>
    private static string Plain(string text)
    {
        // Only a leading byte-order mark and trailing whitespace are dropped, so tabs and spacing
        // inside the file still count as differences.
        return text.TrimStart('\uFEFF').Replace("\r\n", "\n").TrimEnd();
    }
}
