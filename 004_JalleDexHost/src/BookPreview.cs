namespace JalleDex.Host;

/// <summary>The --render-book verb: prove the book and nothing else.</summary>
/// <remarks>
/// Captured headlessly from the real rendering code: the window is built out of
/// sight, the chosen preview is exported to a folder, and the process exits.
/// </remarks>
internal static class BookPreview
{
    // user32: a render that is busy for a while must not be swapped for
    // Windows' ghost of a window that stopped responding.
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DisableProcessWindowsGhosting")]
    private static extern void DisableGhosting();

    // Only cosmetic: where user32 lacks it (Mono on Linux) the render goes on without it.
    private static void DisableProcessWindowsGhosting()
    {
        try { DisableGhosting(); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    /// <summary>
    /// Expects at least the verb in args[0]; for render verbs args[1] is the output folder, then
    /// optional background, width, height, text scale and language, in that order.
    /// </summary>
    internal static void Run(string[] args)
    {
        bool preview = args[0] is
            "--render-book" or "--render-centrefold" or "--render-book-style" or
            "--render-chronicle" or "--render-closing" or "--render-prologue"
            or "--render-kings-prologue" or "--render-book-animation";
        if (preview) DisableProcessWindowsGhosting();

        // Render verbs spend one argument on the output folder, so the optional ones start a place
        // later.
        int next = preview ? 2 : 1;
        string? background = args.Length > next
            ? Path.Combine(AppContext.BaseDirectory, "assets", "window-backgrounds", args[next])
            : null;
        // The word none is not looked up as a file in the backgrounds folder.
        if (args.Length > next && args[next] == "none") background = string.Empty;
        int width = args.Length > next + 1 && int.TryParse(args[next + 1], out int w) ? w : 1600;
        int height = args.Length > next + 2 && int.TryParse(args[next + 2], out int h) ? h : 1000;
        var settings = HostSettings.NewInstall();
        // A first-run proof is the first-run product: only the Oath's own demos put the
        // prologue on it.
        settings.JalleDexSetupCompleted = args[0] is not ("--render-kings-prologue" or "--demo-prologue");

        // How a user of a non-English host reads the book: the Oath's own export,
        // under a machine language. Optional, so English stays the default.
        if (args.Length > next + 3 &&
            double.TryParse(args[next + 3], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double textScale))
            settings.UiTextScale = textScale;
        // An unknown or absent language is the host's own English path, unchanged
        // on every stock install.
        if (args.Length > next + 4) settings.Language = args[next + 4];

        using var window = new MainWindow(null, settings, background)
        {
            StaysShutOnStart = preview
        };
        window.WindowState = FormWindowState.Normal;
        // Sizes outside the window's range are clamped: 800 by 500 opens at 900 by 620.
        window.Size = new Size(Math.Clamp(width, 900, 5000), Math.Clamp(height, 620, 3000));
        // The book's second tab is the Oath's own prologue; the demo reuses it
        // for the host's window-only preview callers.
        if (args[0] == "--demo-prologue") window.PrepareKingsPrologueDemo();
        if (preview)
        {
            if (args.Length < 2) throw new ArgumentException("--render-book needs an output directory.");

            // Invisible and off the taskbar, yet still run as a real window so layout and painting
            // happen before the export.
            window.Opacity = 0;
            window.ShowInTaskbar = false;
            // The export waits 350 ms for the window to settle; the timer is stopped first so the
            // tick runs only once.
            using var settle = new System.Windows.Forms.Timer { Interval = 350 };
            settle.Tick += (_, _) =>
            {
                settle.Stop();
                try
                {
                    if (args[0] == "--render-book-style")
                        window.ExportBookStylePreview(Path.GetFullPath(args[1]));
                    else if (args[0] == "--render-book-animation")
                        window.ExportBookAnimationPreview(Path.GetFullPath(args[1]));
                    else if (args[0] == "--render-kings-prologue")
                        window.ExportKingsProloguePreview(Path.GetFullPath(args[1]));
                    else if (args[0] == "--render-prologue")
                        window.ExportProloguePreview(Path.GetFullPath(args[1]));
                    else if (args[0] == "--render-closing")
                        window.ExportClosingPreview(Path.GetFullPath(args[1]));
                    else if (args[0] == "--render-chronicle")
                        window.ExportChroniclePreview(Path.GetFullPath(args[1]));
                    else if (args[0] == "--render-centrefold")
                        window.ExportCentreFoldPreview(Path.GetFullPath(args[1]));
                    else window.ExportBookPreview(Path.GetFullPath(args[1]));
                }
                catch (Exception ex)
                {
                    // A failed export writes the exception to error.txt in the output folder,
                    // creating it if needed, and sets exit code 1; ExitThread in finally ends the
                    // run either way.
                    Directory.CreateDirectory(Path.GetFullPath(args[1]));
                    File.WriteAllText(Path.Combine(Path.GetFullPath(args[1]), "error.txt"),
                        ex.ToString());
                    Environment.ExitCode = 1;
                }
                finally { Application.ExitThread(); }
            };
            settle.Start();
            Application.Run(window);
            return;
        }

        // Any other verb, such as --demo-prologue, shows the window normally.
        Application.Run(window);
    }
}
