using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Installs = JalleDex.Orchestration.Installs;

namespace JalleDex.Orchestration.MedievalSpeeches;

/// <summary>Where Medieval II: Total War keeps its words.</summary>
public sealed record MedievalIIInstall(
    string Root,       // the game folder — the one with medieval2.exe in it
    string FoundBy,    // how we found it
    string? VoiceIndex, // its speech index, which names every line
    string? VoiceData,  // and the recorded words those names point at
    string? LocalizedPack, // the pack that holds its subtitles
    string? Unpacker,      // and the program that reads that pack
    IReadOnlyList<string> Kingdoms, // which of the four Kingdoms campaigns it has installed
    string? Language = null)        // the language Steam has it set to, when known
{
    /// <summary>Everything the import needs is here, as opposed to most of it.</summary>
    public bool CanImport => VoiceIndex is not null &&
                             VoiceData is not null &&
                             LocalizedPack is not null &&
                             Unpacker is not null;

    /// <summary>What is missing, said the way the windows say it — or null when nothing is.</summary>
    public string? Missing => VoiceIndex is null || VoiceData is null
        ? "its speech audio (data\\sounds\\Voice3.idx and Voice3.dat) is not in this folder"
        : LocalizedPack is null
            ? "its subtitles (packs\\localized.pack) are not in this folder"
            : Unpacker is null
                ? "its own unpacker (tools\\unpacker\\unpacker.exe), which is the only way to read the subtitles, is not in this folder"
                : null;
}

/// <summary>
/// Finds the Medieval II install: in a chosen folder, through an environment
/// variable, or in one of the Steam libraries.
/// </summary>
public static class MedievalIIInstalls
{
    /// <summary>Its number in Steam's library.</summary>
    public const int AppId = 4700;

    /// <summary>The name the two sit under in it.</summary>
    public const string Name = "Medieval II: Total War — Kingdoms";

    /// <summary>Where it can be pointed at by hand.</summary>
    public const string EnvironmentVariable = "CB_MEDIEVAL2_INSTALL";

    /// <summary>
    /// Which of the four campaigns Kingdoms adds, each under its folder in mods.
    /// </summary>
    private static readonly string[] KingdomsCampaigns =
        ["americas", "british_isles", "crusades", "teutonic"];

    /// <summary>
    /// A game at a folder: null when there is nothing there.
    /// </summary>
    public static MedievalIIInstall? At(string? root, string foundBy, string? language = null)
    {
        if (string.IsNullOrWhiteSpace(root))
            return null;

        string full;
        // Whitespace is trimmed before separators, so "D:\Games\M2\ " resolves to "D:\Games\M2"; a
        // malformed path counts as no game rather than an error.
        try { full = Path.GetFullPath(root.Trim().TrimEnd('\\', '/')); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }

        // Only the executable decides that a folder is the game; the other files may be absent and
        // are reported through Missing.
        if (!File.Exists(Path.Combine(full, "medieval2.exe")))
            return null;

        return new MedievalIIInstall(
            full,
            foundBy,
            Exists(full, "data", "sounds", "Voice3.idx"),
            Exists(full, "data", "sounds", "Voice3.dat"),
            Exists(full, "packs", "localized.pack"),
            Exists(full, "tools", "unpacker", "unpacker.exe"),
            KingdomsCampaigns.Where(campaign => Directory.Exists(Path.Combine(full, "mods", campaign))).ToArray(),
            // Steam's language name, trimmed and lower-cased
            string.IsNullOrWhiteSpace(language) ? null : language.Trim().ToLowerInvariant());
    }

    /// <summary>
    /// The install that is to be used: the one named, else the one the
    /// environment variable points at, else one in a Steam library.
    /// <c>known</c> is wherever the user has already said the game is.
    /// </summary>
    public static MedievalIIInstall? Find(string? known = null, IEnumerable<string>? steamRoots = null)
    {
        // A chosen folder without medieval2.exe falls through to the next source instead of
        // failing.
        var here = At(known, "the folder you chose");
        if (here is not null) return here;

        // Neither this nor the chosen folder carries a language, because no manifest is read for
        // them.
        var env = At(Environment.GetEnvironmentVariable(EnvironmentVariable),
            $"the {EnvironmentVariable} environment variable");
        if (env is not null) return env;

        // Libraries are tried in order, and the first one that has the game wins.
        foreach (var library in Installs.SteamLibraries.Folders(steamRoots ?? Installs.GameInstalls.SteamRootCandidates()))
        {
            // The manifest's folder comes before the usual folder name, because the game may have
            // been installed elsewhere.
            var byManifest = At(Installs.SteamLibraries.InstallDirectory(library, AppId), "Steam's own record of your games", LanguageIn(library));
            if (byManifest is not null) return byManifest;

            var stock = At(Path.Combine(library, "steamapps", "common", "Medieval II Total War"), "your Steam games folder", LanguageIn(library));
            if (stock is not null) return stock;
        }

        return null;
    }

    /// <summary>
    /// Which language Steam has Medieval II set to, read from its manifest in
    /// that library. Where the key occurs more than once, the last occurrence
    /// is the one that governs, which is why this does not stop at the first.
    /// </summary>
    public static string? LanguageIn(string libraryFolder)
    {
        // The first value is kept apart so that a manifest with only one language entry still
        // yields it; with entries "english" then "french", the answer is "french".
        string? first = null, configured = null;
        bool sawFirst = false;
        const string key = "language";

        foreach (var (entryKey, value) in Installs.SteamLibraries.Pairs(
                     Path.Combine(libraryFolder, "steamapps", $"appmanifest_{AppId}.acf")))
        {
            // Keys match whatever their case, and blank values are skipped so that an empty later
            // entry cannot replace a real one.
            if (!entryKey.Equals(key, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(value))
                continue;

            // Every occurrence after the first overwrites the last, so the final one wins.
            if (sawFirst) configured = value;
            else { first = value; sawFirst = true; }
        }

        // Normalised the same way At does, so both paths give the same form.
        return (configured ?? first)?.Trim().ToLowerInvariant();
    }

    private static string? Exists(string root, params string[] parts)
    {
        var p = Path.Combine([root, .. parts]);
        return File.Exists(p) ? p : null;
    }
}
