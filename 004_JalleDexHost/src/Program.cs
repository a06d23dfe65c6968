using JalleDex.Core;
using JalleDex.Core.Localization;
using JalleDex.Orchestration;

namespace JalleDex.Host;

// Entry point for the tray host, and the host's process-level settings.
internal static class Program
{
    private const string OnlyOne = @"JalleDex.Host.SingleInstance";

    // The preview and render switches are a development tool: they render the showcase scenes and leave, without
    // starting the tray host.
    [STAThread]
    private static void Main(string[] args)
    {
        // The old Harmony mod is removed on request, before anything else starts.
        if (args.Length > 1 && args[0] == "--remove-old-harmony")
        {
            // This returns before the single-instance mutex is taken, so removal can run while a
            // tray host is already running.
            Environment.ExitCode = OldHarmonyRemover.Remove(args[1]);
            return;
        }

        // The preview switches also come before the mutex, so they can run alongside a running
        // host and never hold its instance.
        if (args.Length > 0
            && args[0] is "--preview-book" or "--render-book" or "--render-book-animation"
                or "--render-kings-prologue" or "--render-book-style" or "--render-centrefold"
                or "--render-chronicle" or "--render-closing" or "--render-prologue" or "--demo-prologue")
        {
            ApplicationConfiguration.Initialize();
            BookPreview.Run(args);
            return;
        }

        // A developer's look at the opening screen: it writes the artwork beneath the loading screen's panel to the
        // path given after the switch.
        if (args.Length > 1 && args[0] == "--render-cover")
        {
            ApplicationConfiguration.Initialize();

            // Sizes outside the range are clamped rather than refused. For example,
            // "--render-cover out.png 10000" renders at 7680×1080, and a missing or non-numeric
            // height falls back to 1080.
            int width = args.Length > 2 && int.TryParse(args[2], out int asked)
                ? Math.Clamp(asked, 640, 7680)
                : 1920;
            int height = args.Length > 3 && int.TryParse(args[3], out int askedHeight)
                ? Math.Clamp(askedHeight, 480, 4320)
                : 1080;

            LoadingWindow.ExportPreview(Path.GetFullPath(args[1]), width, height);
            return;
        }

        // A developer's look at the opening screen itself. It opens the real thing, holds it for a few seconds, and
        // closes.
        if (args.Length > 0 && args[0] == "--preview-cover")
        {
            ApplicationConfiguration.Initialize();

            // A non-numeric count gives 5 seconds. A zero or negative count skips the loop and
            // closes at once.
            int seconds = args.Length > 1 && int.TryParse(args[1], out int asked) ? asked : 5;
            var look = args.Any(a => string.Equals(a, "shogunsblade", StringComparison.OrdinalIgnoreCase))
                ? LoadingWindow.Look.ShogunsBlade
                : LoadingWindow.Look.Scroll;

            using var window = LoadingWindow.Show(
                act => act(), ScreenText.L("Reading the battle out of Crusader Kings..."), look);

            DateTime stop = DateTime.UtcNow.AddSeconds(seconds);
            // No Application.Run is pumping here, so DoEvents keeps the window painting and
            // animating for the whole hold.
            while (DateTime.UtcNow < stop)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return;
        }

        // The mutex is owned from creation. Without a "Global\" prefix the name is per session, so
        // each logged-on user can run one host.
        using var singleInstance = new Mutex(true, OnlyOne, out bool firstOne);
        if (!firstOne)
        {
            MessageBox.Show(
                ScreenText.L("JalleDex is already running. Look for the crossed swords in the system tray."),
                @"JalleDex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();

        // Anything that escapes a form handler would otherwise end the process without a word, so put a window round it.
        Application.ThreadException += (_, e) => Fatal(e.Exception, "on the UI thread");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
            {
                Fatal(ex, "on a background thread");
            }
        };

        // Its result is only logged further down, once the debug-log choice is known.
        var dataMove = JalleDexDataMove.Run(JalleDexPaths.LegacyRoot, JalleDexPaths.DataRoot);

        // The settings are read first: they decide whether the debug log is kept.
        var settings = HostSettings.Load();
        bool debugLog = HostVersion.KeepsDebugLog(settings.DebugLog, TrayHost.AppVersion);
        HostLog.DebugEnabled = debugLog;

        // The game's debug-log marker follows the same choice.
        string? debugSwitchProblem = DebugLogSwitch.Set(ApplyService.ExchangeDirectory, debugLog);
        if (debugSwitchProblem != null)
        {
            HostLog.Debug("Bannerlord's debug-log marker could not be set: " + debugSwitchProblem);
        }

        // The intro camera debug marker is set the same way, from its own setting.
        string? cameraSwitchProblem = IntroCameraDebugSwitch.Set(
            ApplyService.ExchangeDirectory, settings.IntroCameraDebug);
        if (cameraSwitchProblem != null)
        {
            HostLog.Debug("The intro camera debug marker could not be set: " + cameraSwitchProblem);
        }

        // After HostLog.DebugEnabled is set, so the line means what it says.
        HostLog.Debug($"Data folder: {JalleDexPaths.DataRoot} ({JalleDexPaths.Reason})");
        if (JalleDexPaths.IsFallback)
        {
            HostLog.Write(JalleDexPaths.Reason);
        }

        // This is reported when something moved, or when a move left the old folder in place.
        if (dataMove.Moved || (dataMove.SourceRemoved == false && Directory.Exists(JalleDexPaths.LegacyRoot)))
        {
            HostLog.Message($@"JalleDex's data from its old folder: {dataMove.Summary}.");
        }

        try
        {
            Application.Run(new TrayHost(settings));
        }
        finally
        {
            // ReleaseMutex has to run on the thread that took the mutex, and Application.Run
            // returns on that same thread.
            singleInstance.ReleaseMutex();
        }
    }

    private static void Fatal(Exception ex, string where)
    {
        // Put it where the player can get it out, since no window is coming.
        HostLog.Crash(ex, where);
        MessageBox.Show(
            ScreenText.F($"JalleDex hit a problem {where} and has to stop.\n\n{ex.Message}\n\nThe log is at:\n{HostLog.Path}"),
            @"JalleDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        // Kill ends the process at once, so the finally around Application.Run never runs. Windows
        // frees the mutex when the process's handles close.
        System.Diagnostics.Process.GetCurrentProcess().Kill();
    }
}
