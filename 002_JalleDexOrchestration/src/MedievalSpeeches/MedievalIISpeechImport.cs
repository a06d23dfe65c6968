using System.Diagnostics;
using JalleDex.Core.Battlefield;

namespace JalleDex.Orchestration.MedievalSpeeches;

/// <summary>
/// Takes the pre-battle speeches out of a copy of Medieval II: Total War - Kingdoms that
/// JalleDex found, and builds a speech pack in JalleDex's own data folder. The words come from
/// the game's localised pack, through the game's own unpacker, because they are stored as binary
/// .bin tables. The voices are stored as .mp3, so they stay mp3 and are made louder without being
/// re-encoded.
/// </summary>
public static class MedievalIISpeechImport
{
    /// <summary>The name of the game's pack of subtitles, which is the words of every speech that has any.</summary>
    public const string SubtitlesFile = "prebattle_speeches_subtitles.txt.strings.bin";

    /// <summary>The longest time the game's own unpacker is given to finish.</summary>
    private static readonly TimeSpan UnpackerTimeout = TimeSpan.FromMinutes(2);

    /// <summary>The only thing the game's unpacker is asked to take out: its speeches, and nothing else.</summary>
    private const string Filter = "*prebattle*";

    /// <summary>Every key a line of a pre-battle speech may have, across every accent and every part of the speech.</summary>
    public static IReadOnlyList<string> Wanted()
    {
        var wanted = new List<string>();
        foreach (var accent in M2twPrebattleSpeeches.Accents)
        {
            foreach (var slot in new[] { "VNV_OPENING", "ENEMY_ID", "STRATEGIC_SITUATION", "BATTLE_TERRAIN", "TROOP_COMPARISON", "VNV_END", "ONE_LINER" })
            {
                foreach (var variant in M2twPrebattleSpeeches.VariantsFor(accent.Id, slot))
                {
                    wanted.AddRange(variant.Lines);
                }
            }
        }
        return wanted;
    }

    /// <summary>
    /// Reads the install the user chose, and writes a loadable pack into the data folder.
    /// </summary>
    /// <remarks>
    /// Nothing in the install's own folder is written or deleted.
    /// </remarks>
    /// <param name="install">The copy of the game the user chose to read from.</param>
    /// <param name="dataRoot">The folder JalleDex keeps its own data in; the pack goes into <c>MedievalIISpeeches</c> there.</param>
    /// <param name="say">Told of each step as it happens, so the window can show what is being done.</param>
    /// <param name="progress">Told how far the voices are along, from zero to one.</param>
    /// <param name="cancel">Cancelling this stops the game's unpacker as well.</param>
    public static MedievalIIImportResult Import(
        MedievalIIInstall install,
        string dataRoot,
        Action<string>? say = null,
        Action<double>? progress = null,
        CancellationToken cancel = default)
    {
        if (install is null)
        {
            throw new ArgumentNullException(nameof(install));
        }
        if (string.IsNullOrWhiteSpace(dataRoot))
        {
            throw new ArgumentNullException(nameof(dataRoot));
        }
        if (!install.CanImport)
        {
            throw new MedievalIIFormatException("This Medieval II install cannot supply the speeches: " + install.Missing);
        }

        // The full path is compared against the install before anything below deletes or writes,
        // so the audio folder removed later can never lie inside the game's folder.
        var pack = Path.GetFullPath(Path.Combine(dataRoot, "MedievalIISpeeches"));
        if (Overlaps(pack, install.Root))
        {
            throw new MedievalIIFormatException("The speech pack cannot be written inside the Medieval II install.");
        }

        var wanted = Wanted();
        say?.Invoke($"Medieval II: Total War — Kingdoms: {install.Root} ({install.FoundBy})");
        say?.Invoke(install.Language == null
            ? "Its language is not recorded by Steam here; its own words and voices are taken as they are."
            : "Installed in " + install.Language + ", so its words and voices are that language's.");

        // The pack folder doubles as the unpacker's working folder; its .import subfolder is
        // created and removed again before any voice is read.
        var words = Words(install, pack, say, cancel);

        var sounds = MedievalIISounds.ReadIndex(File.ReadAllBytes(install.VoiceIndex));
        // The index is checked against the data file's length before any of its offsets is used to
        // read voices.
        MedievalIISounds.CheckAgainst(sounds, new FileInfo(install.VoiceData).Length);
        // Only mp3 entries count, and when a key appears more than once the first entry in index
        // order wins. Keys match ordinally, exactly as the subtitle keys do.
        var voices = sounds.Where(sound => sound.IsMp3).GroupBy(sound => sound.Key, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        say?.Invoke($"Its sound index holds {sounds.Count} files, {voices.Count} of them named mp3s.");

        var audio = Path.Combine(pack, "audio");
        // Old audio is cleared only after the words and the index have been read, so an earlier
        // failure leaves the previous pack's files in place.
        if (Directory.Exists(audio))
        {
            Directory.Delete(audio, recursive: true);
        }
        Directory.CreateDirectory(audio);

        var lines = new List<M2twSpeechLine>();
        long voiceBytes = 0;
        int untouched = 0, quietened = 0;
        string? firstUntouched = null;

        using (var data = File.OpenRead(install.VoiceData))
        {
            int done = 0;
            foreach (var line in wanted)
            {
                cancel.ThrowIfCancellationRequested();
                // Runs from 0.05 to just under 1. With 200 wanted lines the first report is 0.05
                // and the last is 0.05 + 0.95 × 199 / 200 ≈ 0.995.
                progress?.Invoke(0.05 + 0.95 * done++ / wanted.Count);

                // A key with no text is left out of the pack entirely, so lines.Count counts only
                // lines that have words.
                if (!words.TryGetValue(line, out var text) || string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }
                // Words without a voice are still listed, with no audio file and zero seconds;
                // bytes that don't look like audio are treated the same way.
                if (!voices.TryGetValue(line, out var sound))
                {
                    lines.Add(new M2twSpeechLine(line, text, null, 0));
                    continue;
                }

                var raw = Read(data, sound);
                if (!MedievalIISounds.LooksLikeAudio(raw))
                {
                    lines.Add(new M2twSpeechLine(line, text, null, 0));
                    continue;
                }

                // The 2 steps here must match the 2 passed to the manifest, the result and the
                // message below.
                var louder = Mp3Gain.Louder(raw, 2);
                // A refusal still writes louder.Bytes and counts as untouched. Only the first
                // reason is kept for the report.
                if (louder.Refused is null)
                {
                    quietened++;
                }
                else
                {
                    untouched++;
                    firstUntouched ??= line + ": " + louder.Refused;
                }

                // The speech key becomes the file name as it stands.
                var file = line + ".mp3";
                File.WriteAllBytes(Path.Combine(audio, file), louder.Bytes);
                voiceBytes += louder.Bytes.Length;
                lines.Add(new M2twSpeechLine(line, text, file, Mp3Length.Seconds(louder.Bytes)));
            }
        }

        M2twSpeechPack.WriteManifest(pack, install.Root, DateTime.UtcNow, lines, install.Language, 2);

        var result = new MedievalIIImportResult(
            pack,
            wanted.Count,
            lines.Count,
            lines.Count(line => line.Audio is not null),
            voiceBytes,
            M2twPrebattleSpeeches.Accents
                .Select(accent => (accent.Id, lines.Count(line => Accent(line.Key) == accent.Id), lines.Count(line => Accent(line.Key) == accent.Id && line.Audio is not null)))
                .ToArray(),
            2,
            quietened,
            untouched,
            firstUntouched);

        say?.Invoke(
            $"{quietened} of {quietened + untouched} voiced lines were made {(Mp3Gain.Amplitude(2) - 1) * 100:0}% louder " +
            $"({2d * Mp3Gain.StepDecibels:0.00} dB), without re-encoding a frame." +
            (firstUntouched is null ? string.Empty : $" {untouched} kept Medieval II's own volume - {firstUntouched}."));
        say?.Invoke(result.Summary);

        return result;
    }

    /// <summary>
    /// Reads the subtitles out of the game's own localised pack, through the game's own unpacker,
    /// into a working folder outside the install, which is removed again afterwards.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Words(
        MedievalIIInstall install,
        string workingFolder,
        Action<string>? say = null,
        CancellationToken cancel = default)
    {
        if (install is null)
        {
            throw new ArgumentNullException(nameof(install));
        }
        if (install.LocalizedPack is null || install.Unpacker is null)
        {
            throw new MedievalIIFormatException("This Medieval II install cannot supply the words: " + install.Missing);
        }
        if (string.IsNullOrWhiteSpace(workingFolder) || Overlaps(workingFolder, install.Root))
        {
            throw new MedievalIIFormatException("The unpacker's working folder cannot be inside the Medieval II install.");
        }

        // Cleared first, so files left by an interrupted run cannot yield a second match for the
        // subtitle file.
        var place = Path.Combine(Path.GetFullPath(workingFolder), ".import");
        if (Directory.Exists(place))
        {
            Directory.Delete(place, recursive: true);
        }
        Directory.CreateDirectory(place);

        try
        {
            Unpack(install, place, say, cancel);
            var found = Directory.GetFiles(place, SubtitlesFile, SearchOption.AllDirectories);
            // Finding none and finding several are both refused.
            if (found.Length != 1)
            {
                throw new MedievalIIFormatException("The game's unpacker did not produce " + SubtitlesFile + " from its own subtitle pack.");
            }

            var table = MedievalIIStrings.Read(File.ReadAllBytes(found[0]));
            say?.Invoke($"Its subtitles hold {table.Text.Count} lines and an index of {table.IndexKeys.Count} keys.");
            var words = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in table.Text)
            {
                // A key that appears twice keeps its later text.
                words[entry.Key] = entry.Value;
            }
            return words;
        }
        finally
        {
            // A failed cleanup is only reported, so it never hides the words or the exception
            // already on its way out.
            try
            {
                Directory.Delete(place, recursive: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                say?.Invoke("The unpacker's working folder could not be removed: " + error.Message);
            }
        }
    }

    private static void Unpack(MedievalIIInstall install, string destination, Action<string>? say, CancellationToken cancel)
    {
        var startInfo = new ProcessStartInfo(install.Unpacker!)
        {
            WorkingDirectory = install.Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each argument by itself, so paths with spaces reach the unpacker
        // whole.
        startInfo.ArgumentList.Add("--source=" + install.LocalizedPack);
        startInfo.ArgumentList.Add("--destination=" + destination);
        startInfo.ArgumentList.Add("--filter=" + Filter);

        Process process;
        try
        {
            process = Process.Start(startInfo) ?? throw new MedievalIIFormatException("The game's own unpacker would not start.");
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            throw new MedievalIIFormatException("The game's own unpacker would not start: " + error.Message);
        }

        using (process)
        {
            try
            {
                // Its answers to "the destination already has content - overwrite?" and friends,
                // all of them Y.
                process.StandardInput.Write("Y\nY\nY\n");
                process.StandardInput.Flush();
                // Closing input means any further prompt meets end of input instead of waiting for
                // an answer.
                process.StandardInput.Close();

                var output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                // ReadToEnd returns only once the output streams close, so the timeout counts from
                // that point.
                if (!process.WaitForExit((int)UnpackerTimeout.TotalMilliseconds))
                {
                    throw new MedievalIIFormatException("The game's own unpacker did not finish within two minutes.");
                }
                if (process.ExitCode is not 0)
                {
                    throw new MedievalIIFormatException($"The game's own unpacker ended with code {process.ExitCode}: {Tail(output)}");
                }
            }
            catch (OperationCanceledException)
            {
                Stop(process);
                throw;
            }
            finally
            {
                // Stops the unpacker on every exit path once cancellation was requested, including
                // after a normal return.
                if (cancel.IsCancellationRequested)
                {
                    Stop(process);
                }
            }
        }

        say?.Invoke("Its subtitles were taken out of its own pack by its own unpacker.");
    }

    private static void Stop(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // Kill() without an argument ends only this process, not any it started.
                process.Kill();
            }
        }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }

    private static byte[] Read(FileStream data, MedievalIISound sound)
    {
        // A single Read may return fewer bytes than asked, so the loop keeps going until Size
        // bytes are in or the stream ends.
        data.Seek(sound.Begin, SeekOrigin.Begin);
        var bytes = new byte[sound.Size];
        int read = 0;
        while (read < bytes.Length)
        {
            var got = data.Read(bytes, read, bytes.Length - read);
            if (got <= 0)
            {
                throw new MedievalIIFormatException("Its sound data ends inside " + sound.Path + ".");
            }
            read += got;
        }
        return bytes;
    }

    private static string? Accent(string key)
    {
        return M2twPrebattleSpeeches.Accents
            .FirstOrDefault(accent => key.StartsWith(accent.Id + "_", StringComparison.Ordinal))
            ?.Id;
    }

    private static string Tail(string output)
    {
        var last = output.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        // Keeps the last three non-empty lines, for example "a / b / c".
        return last.Length == 0 ? "no output" : string.Join(" / ", last.Skip(Math.Max(0, last.Length - 3)));
    }

    private static bool Overlaps(string a, string b)
    {
        // Trailing separators are trimmed so "C:\Games\" equals "C:\Games". The comparison ignores
        // case.
        static string Canonical(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');

        var first = Canonical(a);
        var second = Canonical(b);
        // The separator is appended so "C:\Games2" doesn't count as inside "C:\Games". Either
        // folder lying inside the other counts as an overlap.
        return string.Equals(first, second, StringComparison.OrdinalIgnoreCase)
            || first.StartsWith(second + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || second.StartsWith(first + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
