using System.Diagnostics;
using System.Globalization;
using JalleDex.Orchestration.Installs;

namespace JalleDex.Host;

// Takes the old Harmony workshop item out of the Steam library that holds a Bannerlord folder, once a
// replacement is in place (OldHarmonyRemoval decides the step). Run by --remove-old-harmony, on its own or
// as a separate process of the tray host. Exit codes: 0 nothing to remove, 1 failed, 10 + the outcome.
internal static class OldHarmonyRemover
{
    const string AppId = "261550";
    internal const int NothingToRemove = 0, Failed = 1, OutcomeBase = 10;

    internal static int Remove(string bannerlordRoot)
    {
        try
        {
            var libraries = LibrariesOf(bannerlordRoot);
            bool butrInstalled = libraries.Any(library => Directory.Exists(ItemFolder(library, OldHarmonyRemoval.ButrItem)));
            bool butrSubscribed = butrInstalled || libraries.Any(library => InManifest(library, OldHarmonyRemoval.ButrItem));
            bool harmonyInModules = Directory.Exists(Path.Combine(bannerlordRoot, "Modules")) && OldHarmonyRemoval.HarmonyInModules(bannerlordRoot);
            var step = OldHarmonyRemoval.NextStep(OldHarmonyRemoval.Found(libraries), butrSubscribed, butrInstalled, harmonyInModules);
            switch (step)
            {
                case OldHarmonyStep.Nothing:
                    Say($"The old Harmony mod (workshop item {OldHarmonyRemoval.OldItem}) is not in the Steam library of {bannerlordRoot}.");
                    return NothingToRemove;
                case OldHarmonyStep.RemoveOld:
                    foreach (string library in libraries) RemoveItem(library, OldHarmonyRemoval.OldItem);
                    Say($"The old Harmony mod (workshop item {OldHarmonyRemoval.OldItem}) has been removed.");
                    return OutcomeBase + (int)OldHarmonyOutcome.Removed;
                case OldHarmonyStep.SubscribeToButr:
                    Say("BUTR's Harmony is needed before the old one can go: Steam is asked to show its page.");
                    Process.Start("steam://url/CommunityFilePage/" + OldHarmonyRemoval.ButrItem.ToString(CultureInfo.InvariantCulture))?.Dispose();
                    return OutcomeBase + (int)OldHarmonyOutcome.Subscribed;
                default:
                    Say("BUTR's Harmony is subscribed and still downloading; the old one stays until it is in.");
                    return OutcomeBase + (int)OldHarmonyOutcome.Subscribed;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Say("The old Harmony mod could not be removed: " + ex.Message);
            return Failed;
        }
    }

    // Runs the removal as a process of its own and hands on its console lines.
    internal static OldHarmonyOutcome RunSeparately(string bannerlordRoot, Action<string> log)
    {
        var start = new ProcessStartInfo(Application.ExecutablePath,
            $"{OldHarmonyRemoval.RunSwitch} \"{bannerlordRoot}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        using var process = Process.Start(start) ?? throw new InvalidOperationException("the removal could not be started");
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        foreach (string line in OldHarmonyRemoval.LinesToLog(output)) log(line);
        return process.ExitCode >= OutcomeBase
            ? (OldHarmonyOutcome)(process.ExitCode - OutcomeBase)
            : throw new InvalidOperationException(process.ExitCode == NothingToRemove
                ? "the removal found nothing to remove"
                : "the removal failed");
    }

    static void Say(string line) => Console.WriteLine(OldHarmonyRemoval.SayPrefix + line);

    // The Steam library that holds <library>/steamapps/common/<Bannerlord>, and the folder itself.
    static List<string> LibrariesOf(string bannerlordRoot)
    {
        string root = Path.GetFullPath(bannerlordRoot);
        var libraries = new List<string> { root };
        var common = Directory.GetParent(root);
        if (common?.Name == "common" && common.Parent?.Name == "steamapps" && common.Parent.Parent != null)
        {
            libraries.Insert(0, common.Parent.Parent.FullName);
        }
        return libraries;
    }

    static string Workshop(string library) => Path.Combine(library, "steamapps", "workshop");

    static string Manifest(string library) => Path.Combine(Workshop(library), $"appworkshop_{AppId}.acf");

    static string ItemFolder(string library, ulong item) =>
        Path.Combine(Workshop(library), "content", AppId, item.ToString(CultureInfo.InvariantCulture));

    static bool InManifest(string library, ulong item) =>
        File.Exists(Manifest(library)) && File.ReadAllText(Manifest(library)).Contains("\"" + item.ToString(CultureInfo.InvariantCulture) + "\"");

    // The item's content folder goes, and every block of it in the workshop manifest.
    static void RemoveItem(string library, ulong item)
    {
        string folder = ItemFolder(library, item);
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        string manifest = Manifest(library);
        if (!File.Exists(manifest)) return;
        string text = File.ReadAllText(manifest), key = "\"" + item.ToString(CultureInfo.InvariantCulture) + "\"";
        for (int at = text.IndexOf(key, StringComparison.Ordinal); at >= 0; at = text.IndexOf(key, at + 1, StringComparison.Ordinal))
        {
            // Only the item as a key opening a block, not the number as a value.
            int open = text.IndexOf('{', at), end = open;
            if (open < 0 || text.Substring(at + key.Length, open - at - key.Length).Trim().Length > 0) continue;
            for (int depth = 0; end < text.Length; end++)
            {
                if (text[end] == '{') depth++;
                else if (text[end] == '}' && --depth == 0) break;
            }
            int lineStart = text.LastIndexOf('\n', at) + 1;
            int lineEnd = end < text.Length ? text.IndexOf('\n', end) : -1;
            text = text.Remove(lineStart, (lineEnd < 0 ? text.Length : lineEnd + 1) - lineStart);
            at = lineStart - 1;
        }
        File.WriteAllText(manifest, text);
    }
}
