using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// Whether the ck3.exe being attached to is one JalleDex can read its game memory from — and, when it is not, why not, in CK3's own numbering and in what is different.
///
/// <para>Hotfixes move code around inside the binary, so a build the tables were not made from is not readable. This names the build it found, says whether JalleDex knows it, and — for the family it knows — how many of the code sites the tables stand on are different.</para>
/// </summary>
public static class Ck3HotfixAdmission
{
    /// <summary>
    /// Decided once per binary, keyed by its hash.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (Ck3Layout? Layout, string? Problem, string? Version)> Decided =
        new(StringComparer.OrdinalIgnoreCase);

    private const int MostListed = 6;

    /// <summary>
    /// What to attach to, given this binary and what is known of it.
    ///
    /// <para><paramref name="identity"/> is the binary being attached to, the same one the open itself is guarded by: every read this does is of that file, and a second open after a hotfix replaced it would read sites that were never checked.</para>
    /// </summary>
    public static Ck3Layout? Admit(string exePath, Ck3BuildIdentity identity, out string? problem, out string? version)
    {
        if (identity == null) throw new ArgumentNullException(nameof(identity));
        if (Decided.TryGetValue(identity.Sha256, out var decided))
        {
            problem = decided.Problem;
            version = decided.Version;
            return decided.Layout;
        }

        version = null;

        byte[] image;
        try { image = File.ReadAllBytes(exePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            problem = "ck3.exe could not be read to check it against the compiled builds: " + e.Message;
            return null;
        }

        // What was read has to be what the open is guarded by, or the check is of one and the read of another.
        if (!identity.Matches(Convert.ToHexString(SHA256.HashData(image))))
        {
            problem = "ck3.exe changed while it was being checked; nothing is admitted";
            return null;
        }

        version = ReadVersion(image);
        var layout = Admit(image, out problem);
        Decided[identity.Sha256] = (layout, problem, version);
        return layout;
    }

    /// <summary>
    /// Given the bytes of a ck3.exe, the layout JalleDex will read it with — from a compiled build whose checked sites are all unchanged — or <c>null</c> and why.
    ///
    /// <para>Testable against a fixture image: no file, no process, no clock.</para>
    /// </summary>
    public static Ck3Layout? Admit(byte[] image, out string problem)
    {
        if (image == null) throw new ArgumentNullException(nameof(image));

        var version = ReadVersion(image);
        if (version is null)
        {
            problem = "its version string could not be found, so it cannot be matched to a CK3 JalleDex knows";
            return null;
        }

        var family = Family(version);
        var candidate = Ck3Layout.Compiled.Where(c => Family(c.Build) == family).ToList();

        if (candidate.Count == 0)
        {
            problem = $"it is CK3 {version}, and JalleDex has tables for {string.Join(", ", Ck3Layout.Compiled.Select(c => c.Version))} only";
            return null;
        }

        Ck3Layout? nearest = null;
        List<string>? nearestDifferences = null;

        foreach (var compiled in candidate)
        {
            var differences = Differences(image, compiled);
            if (differences.Count == 0)
            {
                problem = string.Empty;
                // What was actually read against: a bit-identical binary compiled into a build that was replaced is not that build, and an admission with the wrong build in it
                // reports the wrong version for every hotfix after it.
                return compiled with { Build = version, Version = version, ExeBytes = image.Length, Sha256 = Convert.ToHexString(SHA256.HashData(image)), TablesOf = compiled.Build };
            }

            if (nearestDifferences is null || differences.Count < nearestDifferences.Count)
            {
                nearest = compiled;
                nearestDifferences = differences;
            }
        }

        problem =
            $"it is CK3 {version}, a {family} build, but " +
            (nearestDifferences!.Count == 1 ? "one of the places JalleDex depends on differs" : $"{nearestDifferences.Count} of the places JalleDex depends on differ") +
            $" from {nearest!.Version}'s" + (candidate.Count > 1 ? " (the nearest of " + string.Join(", ", candidate.Select(c => c.Version)) + ")" : string.Empty) +
            ", so its tables would be read against code they were not taken from: " +
            string.Join("; ", nearestDifferences.Take(MostListed)) +
            (nearestDifferences.Count > MostListed ? $"; and {nearestDifferences.Count - MostListed} more" : string.Empty) +
            ". It needs a JalleDex update";
        return null;
    }

    /// <summary>
    /// The version CK3 prints in its own window and diagnostics.
    ///
    /// <para>Taken from the digits that follow a <c>"ck3"</c> string in <c>.rdata</c>, past any zero padding; only when exactly one distinct version is found there.</para>
    /// </summary>
    public static string? ReadVersion(byte[] image)
    {
        if (image == null) throw new ArgumentNullException(nameof(image));

        var section = Section(image, ".rdata");
        return section is null ? null : ReadVersionInRdata(image.AsSpan(section.Value.Offset, section.Value.Size));
    }

    /// <summary>The span itself is testable; the file format is not.</summary>
    public static string? ReadVersionInRdata(ReadOnlySpan<byte> span)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        var marker = Encoding.ASCII.GetBytes("ck3\0");

        for (var at = span.IndexOf(marker); at >= 0; at = span.Slice(at + 1).IndexOf(marker) is var next && next >= 0 ? at + 1 + next : -1)
        {
            var i = at + marker.Length;
            while (i < span.Length && i < at + 24 && span[i] == 0) i++;

            var version = new StringBuilder();
            while (i < span.Length && version.Length < 24 && (char.IsDigit((char)span[i]) || span[i] == '.')) version.Append((char)span[i++]);

            if (i < span.Length && span[i] == 0 && Regex.IsMatch(version.ToString(), @"^\d+\.\d+\.\d+(\.\d+)?$")) found.Add(version.ToString());
        }

        return found.Count == 1 ? found.Single() : null;
    }

    public static bool HasFingerprints(string build) => Ck3Fingerprints.For(build) != null;

    /// <summary>
    /// What the game's own version number groups by: the major and minor digits, so "1.19.0.1" and "1.19.0.2" are the same family.
    /// </summary>
    public static string Family(string version)
    {
        var parts = (version ?? string.Empty).Split('.');
        return parts.Length < 2 ? version ?? string.Empty : parts[0] + "." + parts[1];
    }

    /// <summary>
    /// Each reason a binary is not what these tables were taken from.
    /// </summary>
    private static List<string> Differences(byte[] image, Ck3Layout compiled)
    {
        var differences = new List<string>();
        var sections = Sections(image);

        var functions = Ck3Fingerprints.For(compiled.Build);
        if (functions is null)
        {
            differences.Add($"no fingerprints are compiled for {compiled.Version}");
            return differences;
        }

        foreach (var f in functions)
        {
            var found = Read(f.Rva, f.Length, image, sections);
            if (found is null || !Convert.ToHexString(SHA256.HashData(found)).StartsWith(f.Sha256Prefix, StringComparison.Ordinal))
                differences.Add($"the code at 0x{f.Rva:X8} that {f.Why} came from");
        }

        foreach (var site in Agent.Ck3PanelSites.For(compiled.Build, out _)) CodeSite(site, "battle-panel site");
        foreach (var site in Agent.Ck3PanelSites.SiegeFor(compiled.Build, out _)) CodeSite(site, "siege-panel site");
        foreach (var site in Agent.Ck3ObjectSites.All(compiled.Build)) CodeSite(site.Code, site.ClassName + " catch site");

        var fate = Ck3FateAddresses.For(compiled, out _);
        if (fate is not null)
        {
            CodeSite(fate.PausedGameThreadEntry, "game-thread entry");
            foreach (var function in new[]
            {
                fate.DatabaseKeyResolver,
                fate.AddKillDataToQueue,
                fate.AddTrait,
                fate.SwapTrait,
                fate.PostCommand,
                fate.GetOrAddParticipation,
            })
            {
                if (function is null) continue;
                var bytes = Read(function.Rva, 16, image, sections);
                if (bytes is null || !bytes.AsSpan().SequenceEqual(function.Bytes()))
                    differences.Add($"called function 0x{function.Rva:X8}");
            }

            // The type descriptors the instances are found by have to carry the class names they were taken with.
            foreach (var (rtti, name) in TypeDescriptors)
            {
                var bytes = Read(rtti(fate) + 16, name.Length, image, sections);
                if (bytes is null || System.Text.Encoding.ASCII.GetString(bytes) != name)
                    differences.Add($"type descriptor {name} at 0x{rtti(fate):X8}");
            }
        }
        else
            differences.Add($"{compiled.Version}'s fate addresses could not be assembled");

        return differences;

        void CodeSite(Agent.Ck3CodeSite site, string what)
        {
            var bytes = Read(site.Rva, 5, image, sections);
            if (bytes is null || !bytes.AsSpan().SequenceEqual(site.Bytes())) differences.Add($"{what} 0x{site.Rva:X8}");
        }
    }

    private static readonly (Func<Ck3FateAddresses, long> Rtti, string Name)[] TypeDescriptors =
    {
        (f => f.DeathReasonTypeDescriptorRva, ".?AUSDeathReason@@"),
        (f => f.CombatPhaseEventTypeDescriptorRva, ".?AVCCombatPhaseEventType@@"),
    };
    private static List<(long Rva, long RawSize, long RawPointer)> Sections(byte[] image)
    {
        using var pe = new PEReader(new MemoryStream(image, writable: false));
        return pe.PEHeaders.SectionHeaders
            .Select(s => ((long)s.VirtualAddress, (long)s.SizeOfRawData, (long)s.PointerToRawData))
            .ToList();
    }

    /// <summary>
    /// The bytes at an image address, or <c>null</c> when the address is not in the file at all — a binary shorter than the code it was taken from is a different binary, not an error to throw.
    /// </summary>
    private static byte[]? Read(long rva, int count, byte[] image, List<(long Rva, long RawSize, long RawPointer)> sections)
    {
        foreach (var s in sections)
            if (rva >= s.Rva && rva + count <= s.Rva + s.RawSize)
                return image.AsSpan((int)(s.RawPointer + (rva - s.Rva)), count).ToArray();

        return null;
    }

    private static (int Offset, int Size)? Section(byte[] image, string name)
    {
        try
        {
            using var pe = new PEReader(new MemoryStream(image, writable: false));
            foreach (var s in pe.PEHeaders.SectionHeaders)
                if (s.Name == name && (long)s.PointerToRawData + s.SizeOfRawData <= image.Length)
                    return (s.PointerToRawData, s.SizeOfRawData);
        }
        catch (BadImageFormatException)
        {
            return null;
        }

        return null;
    }
}
