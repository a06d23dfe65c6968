using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalleDex.Orchestration.Installs;

public static class OldHarmonyRemoval
{
    /// <summary>
    /// Bannerlord's workshop item for the old Harmony.
    /// </summary>
    public const ulong OldItem = 3740878109;

    /// <summary>
    /// The command-line switch that runs the removal.
    /// </summary>
    public const string RunSwitch = "--remove-old-harmony";

    /// <summary>The prefix of the console lines that are logged.</summary>
    public const string SayPrefix = "OLD HARMONY: ";

    /// <summary>
    /// Single throws unless exactly one mod has the id "harmony", and its workshop id must parse as
    /// a number. Either failure surfaces when the type is first initialised.
    /// </summary>
    public static ulong ButrItem { get; } = ulong.Parse(
        JalleDexSetup.Mods.Single(mod => mod.Id == "harmony").WorkshopId,
        CultureInfo.InvariantCulture);

    /// <summary>
    /// This matches the item id as a quoted key opening a block, not just any mention of the
    /// number.
    /// </summary>
    private static readonly Regex ManifestEntry = new(
        "\"" + OldItem.ToString(CultureInfo.InvariantCulture) + "\"\\s*\\{",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Whether the old item is still in any of the Steam libraries: its workshop
    /// content folder, or its entry in the workshop manifest.
    /// </summary>
    public static bool Found(IEnumerable<string> steamLibraries)
    {
        // This is the app's folder name under workshop content and in the manifest's file name.
        const string appId = "261550";
        string item = OldItem.ToString(CultureInfo.InvariantCulture);
        foreach (string library in steamLibraries)
        {
            try
            {
                string workshop = Path.Combine(library, "steamapps", "workshop");
                if (Directory.Exists(Path.Combine(workshop, "content", appId, item))) return true;

                string manifest = Path.Combine(workshop, $"appworkshop_{appId}.acf");
                if (!File.Exists(manifest)) continue;
                // Sharing write and delete lets Steam keep updating or replacing the manifest
                // while it is read.
                using var stream = new FileStream(manifest, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);
                if (ManifestEntry.IsMatch(reader.ReadToEnd())) return true;
            }
            // A library we cannot read has no record of this item to speak of;
            // the scan gives the same answer without it.
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException
                    or ArgumentException or NotSupportedException or System.Security.SecurityException) { }
        }
        return false;
    }

    public static OldHarmonyStep NextStep(
        bool oldSubscribed, bool butrSubscribed, bool butrInstalled, bool harmonyInModules)
    {
        // The old item is removed only once a replacement is in place: a loose copy in Modules, or
        // BUTR both subscribed and installed. Otherwise the user subscribes first, then waits for
        // the download.
        if (!oldSubscribed) return OldHarmonyStep.Nothing;
        // && binds tighter than ||.
        if (harmonyInModules || butrSubscribed && butrInstalled) return OldHarmonyStep.RemoveOld;
        if (!butrSubscribed) return OldHarmonyStep.SubscribeToButr;
        return OldHarmonyStep.WaitForButr;
    }

    /// <summary>Whether the step should be taken again once the other one has been.</summary>
    public static bool TryAgain(OldHarmonyOutcome outcome) => outcome is
        OldHarmonyOutcome.Subscribed or OldHarmonyOutcome.Removed or OldHarmonyOutcome.AutoUnsubscribeOff;

    /// <summary>
    /// Whether a copy of Harmony that is not from the workshop is in Modules.
    /// </summary>
    public static bool HarmonyInModules(string bannerlordRoot) => JalleDexSetup.Find(bannerlordRoot).Mods
        .Where(status => status.Mod.Id == "harmony")
        .SelectMany(status => (status.Install is null ? [] : new[] { status.Install })
            .Concat(status.DuplicateInstalls ?? []))
        .Any(copy => !copy.FromWorkshop);

    /// <summary>The lines of the console output that start with <see cref="SayPrefix"/>, trimmed.</summary>
    public static IEnumerable<string> LinesToLog(string output) => output
        .Split('\n')
        .Select(line => line.Trim())
        .Where(line => line.StartsWith(SayPrefix, StringComparison.Ordinal));
}
