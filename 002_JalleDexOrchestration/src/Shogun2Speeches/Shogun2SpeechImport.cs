/*
 * Copies Shogun 2 speech clips from an installation into a pack folder under a data root, reports
 * what an already published pack offers, and builds volume-adjusted advisor wave copies. Import
 * opens every locale archive, gathers commander or advisor clips with their captions, and hands
 * them to Publish, which writes a staging folder and swaps it into place while keeping a
 * ".previous" backup. Read and SelectAdvisorVolume both load the manifest through ReadManifest,
 * and Ready decides which manifest lines count. Before a folder is used, it is checked to sit
 * directly inside the data root and not to be a reparse point.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalleDex.Core;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration.Shogun2Speeches;

public static class Shogun2SpeechImport
{
    /// <summary>
    /// Byte caps passed to each archive read, and compared with the manifest file length before it
    /// is loaded.
    /// </summary>
    private const int MaxClipBytes = 8 * 1024 * 1024, MaxCaptionsBytes = 32 * 1024 * 1024, MaxManifestBytes = 2 * 1024 * 1024;
    private const string CommanderCaptions = @"text\db\pre_battle_speeches.loc", CommanderCaptionPrefix = "pre_battle_speeches_text_s2_pbs_";
    /// <summary>
    /// The order of these ids fixes both the clip order and the steps of the commander progress
    /// fraction.
    /// </summary>
    private static IReadOnlyList<string> CommanderIds => Shogun2Oration.ImportableIds;

    /// <summary>
    /// Fails early with the installation's own message if a required file is missing. Progress runs
    /// from 0 to .25 while clips are collected, from .25 to .99 while they are written, and ends at
    /// 1. SharedAudioCount counts the clips taken from the shared sound pack rather than from a
    /// locale pack.
    /// </summary>
    public static Shogun2ImportedPack Import(Shogun2Install install, string dataRoot, Shogun2PackKind kind,
        IProgress<double>? progress = null)
    {
        var missing = install.Missing(kind);
        if (missing != null) throw new InvalidDataException(missing);
        var locales = new List<Shogun2Archive>();
        List<Clip> clips;
        try
        {
            // Locale archives are kept in LocalPacks order, and FromLocale searches them from last
            // to first. The finally block disposes every archive opened so far, even when opening
            // a later one or collecting clips throws.
            foreach (var path in install.LocalPacks) locales.Add(new Shogun2Archive(path));
            clips = kind == Shogun2PackKind.Commander
                ? CommanderClips(install.SoundPack, locales, progress)
                : AdvisorClips(locales, progress);
        }
        finally
        {
            foreach (var locale in locales) locale.Dispose();
        }
        // An empty result aborts before Publish, so an existing pack is never replaced by an empty
        // one.
        if (clips.Count == 0) throw new InvalidDataException("No supported Shogun 2 speech clips matched this installation.");
        var pack = new Pack(1, install.Language, clips.Count(clip => clip.Line.AudioSource == "shared-game"),
            clips.Select(clip => clip.Line).ToArray());
        Publish(dataRoot, kind, pack, clips, progress);
        progress?.Report(1);
        return new(clips.Count, pack.Language, pack.SharedAudioCount);
    }

    /// <summary>
    /// Returns null when the folder, the manifest or every usable line is missing, and also on IO,
    /// access or JSON errors. A line counts only once per Id, and only when its mp3 exists. For
    /// example, two lines sharing an Id, each with an mp3, give a count of 1.
    /// </summary>
    public static Shogun2ImportedPack? Read(string dataRoot, Shogun2PackKind kind)
    {
        try
        {
            var folder = Path.Combine(dataRoot, Folder(kind));
            var pack = ReadManifest(folder);
            if (pack == null) return null;
            var accepted = new HashSet<string>(StringComparer.Ordinal); int count = 0, shared = 0;
            foreach (var line in pack.Lines)
            {
                // NaN fails the "> 0" test, but positive infinity passes it, so IsFinite is what
                // excludes infinity.
                if (line?.DurationSeconds is > 0 and var seconds && double.IsFinite(seconds)
                    && Ready(kind, line) && accepted.Add(line.Id)
                    && File.Exists(Path.Combine(folder, "audio", line.Id + ".mp3"))) { count++; if (line.AudioSource == "shared-game") shared++; }
            }
            return count == 0 ? null : new(count, pack.Language, shared);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Returns quietly when there is no advisor folder or no valid manifest. The lock file is held
    /// with FileShare.None for the whole call. It has the same name Publish uses for the advisor
    /// kind, so the two cannot run at the same time. A percent of 0 only records the selection,
    /// while a nonzero percent builds its folder once if the folder is absent.
    /// </summary>
    public static void SelectAdvisorVolume(string dataRoot, int percent)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        var folder = Path.Combine(root, Folder(Shogun2PackKind.Advisor));
        if (!Directory.Exists(folder)) return;
        var anchor = Path.Combine(root, "." + Folder(Shogun2PackKind.Advisor) + ".lock");
        RejectLink(anchor);
        using var operation = new FileStream(anchor, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        ValidatePackFolder(root, folder);
        var pack = ReadManifest(folder);
        if (pack == null) return;
        percent = Shogun2AdvisorVolume.Clamp(percent); var selection = Path.Combine(folder, "volume.txt");
        RejectLink(selection);
        if (percent > 0)
        {
            var target = Path.Combine(folder, Shogun2AdvisorVolume.FolderFor(percent)); CheckChild(folder, target);
            if (!Directory.Exists(target)) PrepareAdvisorVolume(folder, target, pack, percent);
        }
        // Rewrites volume.txt only when the stored selection differs from the clamped percent.
        if (Shogun2AdvisorVolume.ReadSelection(folder) != percent)
            AtomicFile.WriteAllText(selection, percent.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Rejects a manifest that is missing, larger than 2 MiB, not schema 1, or has no Lines. JSON
    /// errors propagate, so Read catches them but SelectAdvisorVolume does not.
    /// </summary>
    private static Pack? ReadManifest(string folder)
    {
        var manifest = new FileInfo(Path.Combine(folder, "manifest.json"));
        if (!manifest.Exists || manifest.Length > MaxManifestBytes) return null;
        var pack = JsonSerializer.Deserialize<Pack>(File.ReadAllBytes(manifest.FullName), ManifestJson);
        return pack is { Schema: 1, Lines: not null } ? pack : null;
    }

    /// <summary>
    /// Writes the wave files into a uniquely named staging folder, then renames it to target in one
    /// move, so target only ever appears complete. Lines that are not ready, have a duplicate Id,
    /// or have a missing, empty or over-8-MiB mp3 are skipped.
    /// </summary>
    private static void PrepareAdvisorVolume(string folder, string target, Pack pack, int percent)
    {
        var staging = Path.Combine(folder, ".volume." + Guid.NewGuid().ToString("N"));
        var audio = Path.Combine(folder, "audio");
        CheckChild(folder, audio);
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var line in pack.Lines)
            {
                if (line == null || !Ready(Shogun2PackKind.Advisor, line)) continue;
                var destination = Path.Combine(staging, line.Id + ".wav");
                if (File.Exists(destination)) continue;
                var source = new FileInfo(Path.Combine(audio, line.Id + ".mp3"));
                if (!source.Exists || source.Length is < 1 or > MaxClipBytes) continue;
                RejectLink(source.FullName);
                Shogun2VoiceWave.WriteAdvisor(File.ReadAllBytes(source.FullName), destination, percent);
            }
            Directory.Move(staging, target);
        }
        finally
        {
            // Reached with the staging folder still present only when the loop or the move failed.
            if (Directory.Exists(staging)) RemoveFolder(folder, staging);
        }
    }

    /// <summary>
    /// An advisor line must match a catalog cue on both Id and EventKey, and a result event also
    /// needs nonblank text. A commander line needs a supported nonblank id, nonblank text and a
    /// duration of at most 35 seconds, the same limit MakeClip enforces.
    /// </summary>
    private static bool Ready(Shogun2PackKind kind, Line line) => kind != Shogun2PackKind.Commander
        ? Shogun2AdvisorCatalog.Cues.Any(cue => cue.Id == line.Id && cue.EventKey == line.EventKey)
          && (!Shogun2AdvisorEvent.IsResult(line.EventKey) || !string.IsNullOrWhiteSpace(line.Text))
        : !string.IsNullOrWhiteSpace(line.Id) && Shogun2Oration.IsSupportedOpening(line.Id)
          && !string.IsNullOrWhiteSpace(line.Text) && line.DurationSeconds <= 35;

    /// <summary>
    /// A clip is made only when its caption was found. The audio comes from a locale recording when
    /// one exists, otherwise from the shared sound archive, and audioSource records which one was
    /// used.
    /// </summary>
    private static List<Clip> CommanderClips(string sound, List<Shogun2Archive> locales, IProgress<double>? progress)
    {
        using var archive = new Shogun2Archive(sound);
        var captions = Captions(locales, CommanderCaptions,
            CommanderIds.Select(id => CommanderCaptionPrefix + id));
        var clips = new List<Clip>();
        for (var index = 0; index < CommanderIds.Count; index++)
        {
            var id = CommanderIds[index];
            if (captions.TryGetValue(CommanderCaptionPrefix + id, out var text))
            {
                var name = "s2_pbs_" + id + ".mp3";
                var localAudio = LocalRecording(locales, name);
                var audio = localAudio ?? archive.Read(name, MaxClipBytes);
                if (audio != null) clips.Add(MakeClip(id, text, audio, audioSource: localAudio == null ? "shared-game" : "installed-locale"));
            }
            progress?.Report(.25 * (index + 1) / CommanderIds.Count);
        }
        return clips;
    }

    /// <summary>
    /// Captions are read once per caption file, then merged into one case-insensitive dictionary,
    /// which throws if two files yield the same key. Result events without a caption are skipped,
    /// while other cues may keep null text.
    /// </summary>
    private static List<Clip> AdvisorClips(List<Shogun2Archive> locales, IProgress<double>? progress)
    {
        var cues = Shogun2AdvisorCatalog.Cues;
        var captions = cues.GroupBy(cue => cue.CaptionFile).SelectMany(group => Captions(locales, group.Key,
            group.Select(cue => cue.CaptionKey))).ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
        var clips = new List<Clip>();
        for (var index = 0; index < cues.Count; index++)
        {
            var cue = cues[index];
            captions.TryGetValue(cue.CaptionKey, out var text);
            var audio = Shogun2AdvisorEvent.IsResult(cue.EventKey) && text == null ? null : FromLocale(locales, archive => archive.Read(cue.ArchivePath, MaxClipBytes));
            if (audio != null) clips.Add(MakeClip(cue.Id, text, audio, eventKey: cue.EventKey, audioSource: "installed-locale"));
            progress?.Report(.25 * (index + 1) / cues.Count);
        }
        return clips;
    }

    /// <summary>
    /// Each locale is searched for the named table and for four generic localisation tables, and
    /// every table found is fed to AddCaptions with the same result dictionary. An empty key set
    /// returns at once without reading anything.
    /// </summary>
    private static Dictionary<string, string> Captions(List<Shogun2Archive> locales, string table, IEnumerable<string> captionKeys)
    {
        var wanted = captionKeys.ToHashSet(StringComparer.OrdinalIgnoreCase); var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (wanted.Count == 0) return result;
        foreach (var locale in locales)
            foreach (var path in new[] { table, "localisation.loc", "localization.loc", @"text\localisation.loc", @"text\localization.loc" })
            {
                var bytes = locale.Read(path, MaxCaptionsBytes);
                if (bytes != null) Shogun2ArchiveMedia.AddCaptions(bytes, wanted, result);
            }
        return result;
    }

    /// <summary>
    /// Tries the exact path first, then any entry ending in a backslash plus the name. Take(2) is
    /// enough to detect ambiguity, and two matches within one archive stop the import.
    /// </summary>
    private static byte[]? LocalRecording(List<Shogun2Archive> locales, string name) => FromLocale(locales, archive =>
    {
        var exact = archive.Read(name, MaxClipBytes); if (exact != null) return exact;
        var matches = archive.Names.Where(path => path.EndsWith(@"\" + name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        if (matches.Length > 1) throw new InvalidDataException("More than one local recording has the key " + name + ".");
        return matches.Length == 1 ? archive.Read(matches[0], MaxClipBytes) : null;
    });

    private static byte[]? FromLocale(List<Shogun2Archive> locales, Func<Shogun2Archive, byte[]?> read)
    {
        // Walks the locales backwards, so a later locale pack takes precedence over an earlier
        // one.
        for (var index = locales.Count - 1; index >= 0; index--) { var bytes = read(locales[index]); if (bytes != null) return bytes; }
        return null;
    }

    /// <summary>
    /// Wraps duration parse errors with the clip id. A recording over 35 seconds aborts the whole
    /// import rather than being skipped.
    /// </summary>
    private static Clip MakeClip(string id, string? text, byte[] audio, string? eventKey = null, string? audioSource = null)
    {
        double seconds;
        try { seconds = Shogun2ArchiveMedia.Seconds(audio); }
        catch (InvalidDataException exception) { throw new InvalidDataException("Invalid recording for " + id + ": " + exception.Message, exception); }
        if (seconds > 35) throw new InvalidDataException("Recording " + id + " exceeds the speech duration limit.");
        return new(new(id, text, seconds, eventKey, audioSource), audio);
    }

    private static string Folder(Shogun2PackKind kind) => kind == Shogun2PackKind.Commander ? "shogun2-speeches" : "shogun2-advisor";

    /// <summary>
    /// Before writing, the method recovers from an interrupted run: a leftover backup is deleted
    /// when target exists, or restored as target when it does not. Then staging is filled, target
    /// is moved to previous, and staging is moved to target. If that last move fails, previous is
    /// restored. Progress for clip i of n is .25 + .74*(i+1)/n, so 2 of 4 clips gives .62.
    /// </summary>
    private static void Publish(string dataRoot, Shogun2PackKind kind, Pack pack, List<Clip> clips, IProgress<double>? progress)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot)); Directory.CreateDirectory(root);
        var name = Folder(kind); var target = Path.Combine(root, name); var previous = Path.Combine(root, "." + name + ".previous");
        var staging = Path.Combine(root, "." + name + "." + Guid.NewGuid().ToString("N"));
        var anchor = Path.Combine(root, "." + name + ".lock");
        RejectLink(anchor);
        using var operation = new FileStream(anchor, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Refuses to touch an existing folder with no manifest.json, so that a directory which is
        // not an import is never moved or deleted.
        ValidatePackFolder(root, target); ValidatePackFolder(root, previous);
        if (Directory.Exists(previous))
        {
            if (Directory.Exists(target)) RemoveFolder(root, previous);
            else Directory.Move(previous, target);
        }
        try
        {
            var audio = Path.Combine(staging, "audio"); Directory.CreateDirectory(audio);
            for (var index = 0; index < clips.Count; index++)
            {
                var clip = clips[index];
                var destination = Path.Combine(audio, clip.Line.Id);
                File.WriteAllBytes(destination + ".mp3", clip.Audio);
                // Only commander clips get a wave copy at publish time. Advisor waves are built
                // later, per volume.
                if (kind == Shogun2PackKind.Commander) Shogun2VoiceWave.WriteIfDecodable(clip.Audio, destination + ".wav", kind);
                progress?.Report(.25 + .74 * (index + 1) / clips.Count);
            }
            File.WriteAllBytes(Path.Combine(staging, "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(pack, ManifestJson));
            if (Directory.Exists(target)) Directory.Move(target, previous);
            try { Directory.Move(staging, target); }
            catch { if (Directory.Exists(previous)) Directory.Move(previous, target); throw; }
        }
        finally { if (Directory.Exists(staging)) RemoveFolder(root, staging); }
        // The backup is removed only after the new pack is in place.
        if (Directory.Exists(previous)) RemoveFolder(root, previous);
    }

    /// <summary>
    /// A folder that does not exist passes. A file at that path, or a directory without a manifest,
    /// is rejected.
    /// </summary>
    private static void ValidatePackFolder(string root, string folder)
    {
        CheckChild(root, folder);
        if (File.Exists(folder) || (Directory.Exists(folder) && !File.Exists(Path.Combine(folder, "manifest.json"))))
            throw new InvalidDataException("Expected a local speech import at " + folder + ".");
    }

    private static void RemoveFolder(string root, string folder)
    {
        CheckChild(root, folder);
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// The parent of the full path must equal root, compared case-insensitively. Root must
    /// therefore already be a trimmed full path, as every caller passes. For example, "root\a\b" is
    /// rejected because its parent is "root\a".
    /// </summary>
    private static void CheckChild(string root, string path)
    {
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The speech pack folder must be directly inside the JalleDex data folder.");
        RejectLink(path);
    }

    /// <summary>
    /// Checks only the attributes of the given path itself, and does nothing when the path does not
    /// exist.
    /// </summary>
    private static void RejectLink(string path)
    {
        if (Path.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("A speech import cannot use a linked path: " + path + ".");
    }

    /// <summary>
    /// Uses camelCase names and omits null text, eventKey and audioSource from written manifests.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };
    private sealed record Line(string Id, string? Text, double DurationSeconds, string? EventKey = null, string? AudioSource = null);
    /// <summary>
    /// Schema must be 1 for ReadManifest to accept a pack, and Import always writes 1.
    /// </summary>
    private sealed record Pack(int Schema, string Language, int SharedAudioCount, Line[] Lines);
    private sealed record Clip(Line Line, byte[] Audio);
}
