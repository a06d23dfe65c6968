/*
 * Decides whether a CK3 executable, given by path and optionally by a running process id, may be
 * read, and returns that decision as a Verdict. Check identifies the build and looks for an exact
 * field layout. When there is none, it falls back to hotfix admission, and then it validates
 * whichever layout it got. Each failing step returns a refusal carrying its wording, its details
 * and whatever identity was found so far. Verdicts are built only through Reached, and a verdict
 * counts as allowed only when it has a layout and no refusal.
 */
using System;
using System.Buffers.Binary;

namespace JalleDex.Ck3;


// <summary>
// BEFORE anything is read from CK3, the executable must be recognised.
// </summary>

public static class Ck3BuildGate
{
    public sealed record Verdict
    {
        /// <summary>
        /// The constructor is private, so Reached is the only way a Verdict is made.
        /// </summary>
        Verdict(Ck3BuildIdentity? identity, Ck3Layout? layout, JalleDex.Core.Localization.TextArgument? said, string? detail, System.Collections.Generic.IReadOnlyList<string> brokenFields, string? exePath, int? pid, string? instance)
        {
            Identity = identity;
            Layout = layout;
            Said = said;
            Detail = detail;
            BrokenFields = brokenFields;
            ExePath = exePath;
            Pid = pid;
            Instance = instance;
        }

        /// <summary>null when the executable could not be read at all.</summary>
        public Ck3BuildIdentity? Identity { get; }

        public Ck3Layout? Layout { get; }

        /// <summary>A refusal, already worded. Null when allowed.</summary>
        public JalleDex.Core.Localization.TextArgument? Said { get; }
        public string? Detail { get; }
        /// <summary>
        /// Joins the refusal's English wording with any detail: wording W and detail D give "W
        /// Details: D". It is null when the verdict is allowed.
        /// </summary>
        public string? Refusal => Said is null ? null : Detail is null ? Said.English : Said.English + " Details: " + Detail;

        /// <summary>Which invariants failed on this build.</summary>
        public System.Collections.Generic.IReadOnlyList<string> BrokenFields { get; }

        /// <summary>Where the executable was looked for.</summary>
        public string? ExePath { get; }

        /// <summary>What the running game actually is, once found.</summary>
        public int? Pid { get; }
        public string? Instance { get; }

        public bool Allowed => Layout is not null && Said is null;

        internal static Verdict Reached(Ck3BuildIdentity? identity, Ck3Layout? layout, JalleDex.Core.Localization.TextArgument? said, string? detail, System.Collections.Generic.IReadOnlyList<string> brokenFields, string? exePath, int? pid, string? instance) =>
            new(identity, layout, said, detail, brokenFields, exePath, pid, instance);
    }

    public static Verdict Check(string? exePath, int? pid = null)
    {
        // Computed from the pid alone and before anything else, so even a refusal for an
        // unreadable executable carries the instance key.
        string? instance = pid is int live ? Ck3BuildIdentity.InstanceKey(live) : null;

        // With a pid, the running process is identified through OfRunning. Without one, only the
        // file at exePath is examined.
        var identity = pid is int p ? Ck3BuildIdentity.OfRunning(exePath, p) : Ck3BuildIdentity.Of(exePath);
        // The wording differs between having no path at all and having a path that could not be
        // read. Either way, there is no identity or detail to report.
        if (identity is null)
            return Verdict.Reached(
                null,
                null,
                exePath is null
                    ? JalleDex.Core.Localization.HostWords.Part("could not find ck3.exe to identify the build. Nothing will be read from the game until it can be identified.")
                    : JalleDex.Core.Localization.HostWords.Sentence($"could not read ck3.exe at {exePath} to identify the build. Nothing will be read from the game until it can be identified."),
                null,
                System.Array.Empty<string>(),
                exePath,
                pid,
                instance);

        var layout = Ck3Layout.ForExe(identity);

        if (layout is null)
        {
            // Reached only when no layout matches exactly. Besides a possible layout, it fills in
            // a summary and perhaps a version name, which the refusal below uses.
            var hotfixed = Ck3HotfixAdmission.Admit(exePath, identity, out string hotfixSummary, out string? named);
            if (hotfixed is not null)
            {
                layout = hotfixed;
            }
            else
            {
                return Verdict.Reached(
                    identity,
                    null,
                    Unknown(named),
                    $"{Seen(identity)} As a hotfix of a compiled build: {hotfixSummary}.",
                    System.Array.Empty<string>(),
                    exePath,
                    pid,
                    instance);
            }
        }

        // Runs on exact layouts and hotfix-admitted layouts alike. Any broken invariant keeps the
        // layout out of the verdict.
        var broken = layout.Validate();

        // The broken fields are kept as a list and are also joined with "; " into the detail text.
        return broken.Count > 0
            ? Verdict.Reached(
                identity,
                null,
                JalleDex.Core.Localization.HostWords.Sentence($"the field map for CK3 {layout.Version} does not make sense and will not be used. If it came from {Ck3LayoutFile.DefaultPath}, correct or remove that file."),
                string.Join("; ", broken),
                broken,
                exePath,
                pid,
                instance)
            : Verdict.Reached(identity, layout, null, null, System.Array.Empty<string>(), exePath, pid, instance);
    }

    /// <summary>
    /// Picks one of three wordings: no version was named, the version is missing from the supported
    /// list, or the version number is supported but its executable still did not match.
    /// </summary>
    static JalleDex.Core.Localization.TextArgument Unknown(string? version)
    {
        if (version is null)
            return JalleDex.Core.Localization.HostWords.Part("it is a CK3 version this JalleDex does not support yet - CK3 has most likely updated. Nothing has been read from the game, and CK3 plays on as normal. Wait for a JalleDex update that supports it.");

        if (!System.Linq.Enumerable.Any(Ck3Layout.Supported, l => l.Version == version))
            return JalleDex.Core.Localization.HostWords.Sentence($"it is CK3 {version}, a version this JalleDex does not support yet - CK3 has most likely updated. Nothing has been read from the game, and CK3 plays on as normal. Wait for a JalleDex update that supports it.");

        return JalleDex.Core.Localization.HostWords.Sentence($"it is CK3 {version}, but not the CK3 {version} this JalleDex supports - CK3 has most likely been updated without a new version number. Nothing has been read from the game, and CK3 plays on as normal. Wait for a JalleDex update that supports it.");
    }

    /// <summary>What the size of the executable on disk actually makes of this build.
    /// Built from the supported list.</summary>
    static string Seen(Ck3BuildIdentity identity)
    {
        // Names every supported version whose recorded size equals the observed size, joined with
        // commas. It then lists each supported version with its hash, or "no hash recorded".
        var supported = Ck3Layout.Supported;
        var same = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(supported, l => l.ExeBytes == identity.Bytes));

        string sameSize = same.Count > 0
            ? "ck3.exe is the SAME SIZE as " + string.Join(", ", System.Linq.Enumerable.Select(same, l => l.Version)) + " but is NOT that executable — the contents differ. A patched or modded game is the likely reason, and its field offsets will have moved. "
            : string.Empty;

        return "unrecognised CK3 build. " + sameSize + $"Observed: {identity}. Supported: "
             + string.Join("; ", System.Linq.Enumerable.Select(supported, l => l.Version + " = " + (l.Sha256 ?? "no hash recorded"))) + ".";
    }
}
