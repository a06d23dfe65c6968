/*
 * Part of the main window form that hosts the book interface. It holds two verification exports
 * that drive the book through opening, chronicle scrolling, text sizing and closing on the UI
 * thread, save screenshots and write a verification.txt report. It also holds the constructor,
 * which loads binding art, builds the panels and drawing canvas, and starts the refresh and
 * delayed-relayout timers. The remaining code covers window placement and scale, Ctrl+wheel zoom
 * through an application-wide message filter, the show, hide and close lifecycle, and choosing
 * background and chapter paintings with settings that persist between runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Media;
using System.Text.RegularExpressions;
using JalleDex.Ck3;
using JalleDex.Core;
using JalleDex.Core.Mapping;
using JalleDex.Core.Localization;
using JalleDex.Orchestration;
using JalleDex.Orchestration.RbmCulturePacks;
using Diag = System.Diagnostics;
using Timer = System.Windows.Forms.Timer;

namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    /// <summary>
    /// Runs the kings book and then the shoguns book: opens each, shows the chronicle tab and saves
    /// a "battles" capture. When a book has entries, it also saves scroll and text-size captures
    /// through the Mark callback. The report is written before any exception is thrown, and
    /// _renderingFrames is reset in the finally block even when a capture fails.
    /// </summary>
    internal void ExportChroniclePreview(string folder)
    {
        Directory.CreateDirectory(folder);
        // Stopping the resettle timer keeps a pending delayed relayout from firing between
        // captures.
        _resettle.Stop();
        _renderingFrames = true;
        var lines = new List<string> { ScreenText.F($"Chronicles at {Width} x {Height}.") };
        var blank = new List<string>();
        try
        {
            // false comes first, so the kings captures are always taken before the shoguns ones.
            foreach (var shoguns in new[] { false, true })
            {
                var prefix = shoguns ? "shoguns" : "kings";
                OpenSelectedBook(shoguns);
                FinishMotion(false, true);
                ShowTab(ChronicleTab, false, false);
                lines.Add(ScreenText.F($"{BookName}: {_chronicle.Count} archived entries."));
                // Saves one capture as "<prefix>-<suffix>.png", for example "kings-battles.png",
                // and disposes the bitmap right after saving.
                void Mark(string suffix)
                {
                    using var picture = Capture();
                    picture.Save(Path.Combine(folder, $"{prefix}-{suffix}.png"));
                }
                Mark("battles");
                // An empty chronicle still gets its blank page captured. The book name is
                // collected so the failure can be raised after both books are handled and the
                // report is on disk.
                if (_chronicle.Count == 0)
                {
                    blank.Add(BookName);
                    lines.Add(ScreenText.F($"{BookName}: empty page captured; battle scrolling and text size could not be verified."));
                    continue;
                }
                // The flag is set only if ExerciseChronicleScroll invokes the callback. If it is
                // never invoked, the report says the longest record fits its page.
                var scrolled = false;
                ExerciseChronicleScroll(suffix =>
                {
                    scrolled = true;
                    Mark(suffix);
                });
                lines.Add($"{BookName}: " + (scrolled ? ScreenText.L("scrolling verified and captured.") : ScreenText.L("the longest record fits its page; no scrolling required.")));
                lines.Add($"{BookName}: " + ExerciseChronicleTextSize(Mark).TrimEnd());
            }
            lines.Add(ScreenText.L("No game host or saved settings writes."));
            File.WriteAllLines(Path.Combine(folder, "verification.txt"), lines);
            if (blank.Count > 0)
            {
                // With both books empty, the names are joined as "A and B" into one message.
                throw new InvalidOperationException(
                    ScreenText.F($"No archived entries for {string.Join(" and ", blank)} in '{ChronicleFolder}'. ") +
                    ScreenText.L("Their empty pages were captured, but battle scrolling and text size could not be verified."));
            }
        }
        finally
        {
            _renderingFrames = false;
        }
    }

    /// <summary>
    /// Verifies closing in stages and throws InvalidOperationException at the first check that
    /// fails. The stages are the click targets and the centre fold for both books, a real-clock
    /// frame count, reversing mid-opening, closing during a page turn, skipping by click or key,
    /// and resizing while closing. verification.txt is written only after every stage has passed.
    /// </summary>
    internal void ExportClosingPreview(string folder)
    {
        Directory.CreateDirectory(folder);
        _resettle.Stop();
        _renderingFrames = true;
        var lines = new List<string>();
        foreach (var shoguns in new[] { false, true })
        {
            OpenSelectedBook(shoguns);
            FinishMotion(false, true);
            var prefix = shoguns ? "shoguns" : "kings";
            // For each click target, tab 1 is shown, the close triggered by BookClick is captured,
            // and the book is reopened so the next target starts from an open book.
            foreach (var target in new[] { "books", "seal", "name", "keyboard" })
            {
                ShowTab(1, false, false);
                CaptureClosing(folder, $"{prefix}-{target}", () => BookClick(target));
                OpenBook();
                FinishMotion(false, true);
            }
            ShowCentreFold(false);
            CaptureClosing(folder, $"{prefix}-centre-fold", CloseBook);
            OpenBook();
            FinishMotion(false, true);
            // Baselines for the painted-frame and GPU-frame counters, so only frames painted
            // during this close are counted.
            var frames = _animation.FramesPainted;
            var gpuBefore = _gpuFrames;
            CloseBook();
            var watch = Stopwatch.StartNew();
            // This method blocks the UI thread, so the loop pumps messages itself and lets the
            // WinForms motion timer keep ticking. Each pass repaints the canvas, dispatches queued
            // messages for at most 8 ms, then sleeps 10 ms. The loop ends once the motion leaves
            // Closing, or after 3700 ms.
            while (_motion == Motion.Closing && watch.ElapsedMilliseconds < 3700)
            {
                _animation.Refresh();
                var slice = Stopwatch.StartNew();
                // The final argument 1 is PM_REMOVE, so each peeked message is taken off the queue
                // before it is translated and dispatched.
                while (slice.ElapsedMilliseconds < 8 && PeekMessage(out var message, IntPtr.Zero, 0, 0, 1))
                {
                    TranslateMessage(ref message);
                    DispatchMessage(ref message);
                }
                Thread.Sleep(10);
            }
            CheckLanded(folder);
            var turned = _animation.FramesPainted - frames;
            var onGpu = _gpuFrames - gpuBefore;
            // Fails if fewer than 12 frames were painted. When GPU turning is enabled and has not
            // failed, it also fails if more than two frames were painted off the GPU. For example,
            // 20 frames with 17 on the GPU fails because 17 < 18, while 18 on the GPU passes. &&
            // binds tighter than ||.
            if (turned < 12 || BookTurnGpu.Enabled && !_gpuFailed && onGpu < turned - 2)
            {
                throw new InvalidOperationException(
                    ScreenText.F($"{prefix}: closing painted too few intermediate frames: {turned}, {onGpu} on the graphics card."));
            }
            lines.Add(ScreenText.F($"{prefix}: real-clock closing {turned} frames, {onGpu} on the graphics card, {watch.ElapsedMilliseconds} ms; landed on the two-book shelf."));
        }

        // For each fixed point of the opening, the motion timer is stopped and the frame is pinned
        // with _previewProgress before capture. CloseBook is then called from that point and a
        // second capture is taken. The motion must be Closing and the Unlike score must not exceed
        // 0.002.
        foreach (var progress in new[] { 0.1f, 0.58f, 0.9f })
        {
            OpenBook();
            _motionTimer.Stop();
            _previewProgress = progress;
            using (var opening = Capture())
            {
                CloseBook();
                _previewProgress = 0f;
                using var closing = Capture();
                if (_motion != Motion.Closing || Unlike(opening, closing, ClientRectangle) > 0.002)
                {
                    throw new InvalidOperationException(ScreenText.L("Closing during the opening jumped to a different cover position."));
                }
            }
            // Clearing the override returns control to the normal motion, and Escape is then
            // expected to finish on the shelf.
            _previewProgress = null;
            Navigate(Keys.Escape);
            CheckLanded(folder);
        }

        // A close is requested while an animated turn to tab 2 is running, and it must not be
        // dropped. A further turn to tab 4 is requested, then Enter, Space or Escape is pressed,
        // and the book must still land on the shelf.
        foreach (var key in new[] { Keys.Enter, Keys.Space, Keys.Escape })
        {
            OpenBook();
            FinishMotion(false, true);
            ShowTab(2, true, false);
            CloseBook();
            if (_motion != Motion.Closing)
            {
                throw new InvalidOperationException(ScreenText.L("Closing during a page turn was skipped."));
            }
            ShowTab(4, true, false);
            Navigate(key);
            CheckLanded(folder);
        }

        OpenBook();
        FinishMotion(false, true);
        CloseBook();
        // A click at the book's top-left corner during closing must still end on the shelf.
        BookClick(Point.Round(BookBounds.Location));
        CheckLanded(folder);
        OpenBook();
        FinishMotion(false, true);
        CloseBook();
        var size = Size;
        // Shrinks the window by 40 x 20, clamped to MinimumSize, mid-close. Resettle(true) is
        // called directly instead of waiting for the 180 ms timer, then the original size is
        // restored and checked the same way.
        Size = new Size(Math.Max(MinimumSize.Width, Width - 40), Math.Max(MinimumSize.Height, Height - 20));
        _resettle.Stop();
        Resettle(true);
        CheckLanded(folder);
        Size = size;
        _resettle.Stop();
        Resettle(true);
        CheckLanded(folder);
        _renderingFrames = false;
        File.WriteAllLines(Path.Combine(folder, "verification.txt"),
            new[]
            {
                ScreenText.F($"Closing verified at {Width} x {Height}, text zoom {_settings.TextScale}."),
                ScreenText.L("Both books: BOOKS, both logo targets and Ctrl+B; current chapter and centre fold retained; GPU/software agreement; covers land in their original places."),
                ScreenText.L("Reverse during opening; interrupted page turn; click and Enter/Space/Escape skip to shelf; queued navigation discarded; resize during closing passed."),
            }.Concat(lines));
    }

    /// <summary>
    /// Init-only flag read on first showing; when set, the book is not opened automatically even if
    /// the settings ask for it.
    /// </summary>
    internal bool StaysShutOnStart { get; init; }

    /// <summary>
    /// A null host puts the window in preview mode, which skips settings saves and hide-on-close.
    /// Bounds are assigned before _scale because ScaleNow reads Height.
    /// </summary>
    internal MainWindow(TrayHost host, HostSettings settings, string? previewArtwork = null)
    {
        _preview = host is null;
        _previewArtwork = previewArtwork;
        _host = host;
        _settings = settings;
        ResolveWindowLanguage();
        _logo = LoadLogo();
        _discordMark = LoadPicture(Path.Combine(AppContext.BaseDirectory, "assets", "discord-symbol.png"));
        _patreonMark = LoadPicture(Path.Combine(AppContext.BaseDirectory, "assets", "patreon-symbol.png"));
        // Solid output is passed to Premultiplied, which disposes the image it is given and
        // returns a new premultiplied-alpha copy.
        _bindingArt = Premultiplied(Solid(LoadPicture(Path.Combine(AppContext.BaseDirectory, "assets", "book", "leather-binding.png"))));
        _shogunsBinding = Premultiplied(Solid(LoadPicture(Path.Combine(AppContext.BaseDirectory, "assets", "book", "shogunsblade-binding.png"))));
        _kingsBoards = BoardsOf(_bindingArt);
        _shogunsBoards = BoardsOf(_shogunsBinding);
        _shogunsIllustration = LoadPicture(Path.Combine(AppContext.BaseDirectory, "assets", "window-backgrounds", "samurai-river-bridge.jpg"));
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(10, 10, 12);
        DoubleBuffered = true;
        Text = "JalleDex";
        ShowInTaskbar = true;
        KeyPreview = true;
        MinimumSize = Smallest;
        Bounds = OpeningBounds();
        _scale = ScaleNow();

        _content = new BookPanel { BackColor = PanelFace };
        Controls.Add(_content);

        _battleSettingsRight = new BookPanel { BackColor = PanelFace, Visible = false };
        Controls.Add(_battleSettingsRight);

        // The canvas fills the form and is brought to the front over both panels. Its mouse events
        // are forwarded to the form's own handlers.
        _animation = new BookCanvas(PaintManuscript)
        {
            Dock = DockStyle.Fill,
            KeyboardAfter = KeyboardHome,
        };
        _animation.MouseDown += (_, e) => OnMouseDown(e);
        _animation.MouseMove += (_, e) => OnMouseMove(e);
        _animation.MouseDoubleClick += (_, e) => OnMouseDoubleClick(e);
        Controls.Add(_animation);
        _animation.BringToFront();

        InitialiseBook();
        BuildInterior();
        _refresh = new Timer { Interval = 1000 };
        _refresh.Tick += (_, _) => Refresh(true);
        _refresh.Start();
        // Acts as a debounce: each Stop and Start pushes the relayout 180 ms later, and the tick
        // stops the timer so Resettle runs once.
        _resettle = new Timer { Interval = 180 };
        _resettle.Tick += (_, _) =>
        {
            _resettle.Stop();
            Resettle(true);
        };
        // Registered application-wide so wheel messages reach PreFilterMessage even when a child
        // control has focus.
        Application.AddMessageFilter(this);
        if (_settings.WindowMaximised)
        {
            WindowState = FormWindowState.Maximized;
        }
    }

    private BookTheme _bookTheme = BookTheme.Default;
    private bool _centreFoldForward = true;
    /// <summary>
    /// Motion timer that ticks about every 16 ms while a book motion is running.
    /// </summary>
    private readonly Timer _motionTimer = new Timer { Interval = 16 };
    private readonly Stopwatch _motionClock = new Stopwatch();

    private readonly CoverLettering _coverLettering = new CoverLettering("UnifrakturCook-Bold.ttf", TitleFont.Family);

    private string _booksLine = string.Empty;

    private Motion _motion = Motion.Closed;

    private float _closingFrom = 1f;

    /// <summary>
    /// Per-tab caches, each sized to Tabs.Length so index i matches tab i.
    /// </summary>
    private readonly Bitmap?[] _illuminations = new Bitmap?[Tabs.Length];

    private readonly Bitmap?[] _prologueIlluminations = new Bitmap?[Tabs.Length];

    /// <summary>
    /// Cache of shadow sheets keyed by source bitmap, scale, padding and package, so the same
    /// bitmap at another scale gets its own entry.
    /// </summary>
    private readonly Dictionary<(Bitmap Picture, int Scale, int Padding, int Package), Bitmap> _shadowSheets = new();

    private readonly CoverLettering _shogunsLettering = new CoverLettering("Shojumaru-Regular.ttf", TitleFont.ShogunsFamily);
    private readonly ToolTip _centreFoldHint = new ToolTip { InitialDelay = 400, ReshowDelay = 100, AutoPopDelay = 3000 };

    private IReadOnlyList<JalleDex.Orchestration.ChronicleEntry> _chronicle = Array.Empty<JalleDex.Orchestration.ChronicleEntry>();

    private readonly Dictionary<string, Bitmap?> _thumbnails = new(StringComparer.OrdinalIgnoreCase);

    private readonly List<(RectangleF Bounds, string Path)> _chroniclePictures = new();
    private readonly Dictionary<string, Image?> _chronicleBanners = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _version = VersionLine();

    private readonly Dictionary<string, Control> _pages = new(StringComparer.Ordinal);
    private int _hotTab = -1;
    private float _scale = 1f;
    private RectangleF[] _tabBounds = Array.Empty<RectangleF>();
    private readonly OpeningMusic _music = new OpeningMusic();
    private readonly Timer _openingBeat = new Timer { Interval = 500 };

    private readonly string?[] _pagePaintings = new string?[Tabs.Length];
    private readonly Bitmap?[] _pageArt = new Bitmap?[Tabs.Length];
    private readonly string?[] _shogunsPagePaintings = new string?[Tabs.Length];

    private readonly Bitmap?[] _shogunsPageArt = new Bitmap?[Tabs.Length];
    private readonly List<CultureFlavourView> _cultureFlavourViews = new();
    private readonly List<EditorView> _editorViews = new();
    private string _gatheredLogs = string.Empty;
    private Color _gatheredLogsColour = Good;
    private Control[] _joustAiTrainingControls = Array.Empty<Control>();

    private readonly ToolTip _joustAiTrainingHint = new ToolTip { InitialDelay = 400, ReshowDelay = 100, AutoPopDelay = 15000 };

    private Dictionary<string, Label> _kingsSetupModLines = new(StringComparer.Ordinal);
    private Dictionary<string, ActionButton> _kingsSetupModActions = new(StringComparer.Ordinal);
    private Dictionary<EquipmentEra, Label> _kingsSetupEraLines = new();
    private readonly List<SetupModRow> _setupModRows = new();
    private readonly List<EraAddition> _eraAdditions = new();
    private bool _previewKingsSetupCk3Found = true, _previewKingsSetupBannerlordFound = true, _previewKingsSetupModuleInstalled = true;

    private JalleDexText _languageText = JalleDexText.For("english");

    private readonly Timer _pagesAhead = new Timer { Interval = 150 };
    private readonly Queue<Action> _pagesAheadWork = new();
    private readonly List<MedievalSpeechesView> _medievalSpeechViews = new();
    private bool _previewMedievalFound = true;

    private readonly List<RbmPacksView> _rbmPacksViews = new();
    private RbmCulturePacksStatus _previewRbmCulturePacks = new RbmCulturePacksStatus(RbmCulturePacksState.Installed, "v4.8.2", Array.Empty<string>(), Array.Empty<string>());

    private readonly List<LateCulturesView> _lateCulturesViews = new();
    private string _resetSaid = string.Empty;
    private Color _resetColour = Good;

    private readonly List<RoyalWeaponsView> _royalWeaponsViews = new();

    private readonly List<ShogunateEditionView> _shogunateEditionViews = new();

    private readonly List<ShaderPreparationView> _shaderPreparationViews = new();

    /// <summary>
    /// Stored bounds are reused only if both dimensions are at least Smallest and the rectangle
    /// intersects some screen's working area. Otherwise the window is centred on the primary
    /// working area, or on 1920 x DefaultHeight when there is no primary screen. For example, a
    /// 1920-wide area gives min(1900, 1880) = 1880 width at left offset 20, never less than
    /// Smallest.
    /// </summary>
    private Rectangle OpeningBounds()
    {
        var work = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, DefaultHeight);
        if (_settings.WindowWidth >= Smallest.Width && _settings.WindowHeight >= Smallest.Height)
        {
            var stored = new Rectangle(_settings.WindowLeft, _settings.WindowTop, _settings.WindowWidth, _settings.WindowHeight);
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(stored)))
            {
                return stored;
            }
        }
        var size = new Size(
            Math.Max(Smallest.Width, Math.Min(1900, work.Width - 40)),
            Math.Max(Smallest.Height, Math.Min(DefaultHeight, work.Height - 40)));
        return new Rectangle(
            work.Left + (work.Width - size.Width) / 2,
            work.Top + (work.Height - size.Height) / 2,
            size.Width,
            size.Height);
    }

    /// <summary>
    /// Height divided by 660, clamped to 0.85–2.1. For example, 990 gives 1.5 and 500 gives about
    /// 0.76, which is raised to 0.85.
    /// </summary>
    private static float ScaleFor(int height) => Math.Max(0.85f, Math.Min(height / 660f, 2.1f));

    /// <summary>
    /// The user's text scale multiplies the height factor, so 1.5 × 1.2 gives 1.8.
    /// </summary>
    private float ScaleNow() => ScaleFor(Height) * (float)_settings.TextScale;

    /// <summary>
    /// True only while the tab index is in range and the shown page name matches exactly,
    /// case-sensitively.
    /// </summary>
    private bool OnTab(string name) =>
        _tab >= 0 && _tab < Tabs.Length && string.Equals(ShownPage, name, StringComparison.Ordinal);

    /// <summary>
    /// Handles only WM_MOUSEWHEEL while the window is visible and the cursor is inside its bounds.
    /// Without Ctrl as the only modifier, the wheel scrolls the chronicle, and the message is
    /// consumed only if ScrollChronicle reports it handled it. With Ctrl alone, the message is
    /// always consumed, even at zero delta, and zooms by 0.05 per notch.
    /// </summary>
    bool IMessageFilter.PreFilterMessage(ref Message m)
    {
        const int WmMouseWheel = 0x020A;
        if (m.Msg != WmMouseWheel || !Visible || !Bounds.Contains(Cursor.Position))
        {
            return false;
        }
        // The high word of WParam holds the signed wheel delta. Masking and casting to short
        // restores the sign, so 0xFF88 in the high word becomes −120.
        var delta = (short)(((long)m.WParam >> 16) & 0xFFFF);
        if (ModifierKeys != Keys.Control)
        {
            return delta != 0 && ScrollChronicle(PointToClient(Cursor.Position), delta);
        }
        if (delta == 0)
        {
            return true;
        }
        Zoom(delta > 0 ? 0.05 : -0.05);
        return true;
    }

    /// <summary>
    /// Clamps the text scale to 0.7–1.8, so 1.78 + 0.05 becomes 1.8. A step that leaves the value
    /// unchanged, such as zooming in at 1.8, returns without saving or relayout. Otherwise the new
    /// value is stored in UiTextScale, and a relayout follows 180 ms after the last wheel notch.
    /// </summary>
    private void Zoom(double step)
    {
        var before = _settings.TextScale;
        var after = Math.Min(1.8, Math.Max(0.7, before + step));
        if (Math.Abs(after - before) < 0.001)
        {
            return;
        }
        _settings.UiTextScale = after;
        if (!_preview)
        {
            _settings.Save();
        }
        _resettle.Stop();
        _resettle.Start();
    }

    private readonly List<(Control Left, Control Right)> _battleSettingsBands = new();

    /// <summary>
    /// Place is remembered on every close. A user close outside preview is cancelled: the window
    /// hides and the host begins watching. Any other close reason stops both timers and lets the
    /// form close.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        RememberPlace();
        if (e.CloseReason == CloseReason.UserClosing && !_preview)
        {
            e.Cancel = true;
            _host!.BeginWatching();
            Hide();
            return;
        }
        _refresh.Stop();
        _resettle.Stop();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// On becoming visible, the method stops any pending relayout, picks art, lays out at once and
    /// shows the cover. It plays the opening music at most once per run when enabled. Only the
    /// first showing can set _openWhenShown. On hiding, it stops music, ends any motion, marks the
    /// book Closed, makes the canvas visible and remembers the place.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible)
        {
            _resettle?.Stop();
            ChooseArt();
            ChooseCentreFoldArt();
            Resettle(false);
            ShowCover();
            if (!_preview && !_musicPlayed && _settings.OpeningMusic)
            {
                _musicPlayed = true;
                _music.Play();
            }
            var firstShowing = !_shownThisRun;
            _shownThisRun = true;
            _openWhenShown = firstShowing && _settings.OpenJalleDexBookOnStart && !StaysShutOnStart;
            return;
        }
        _music.Stop();
        FinishMotion(false, false);
        _motion = Motion.Closed;
        if (_animation is not null)
        {
            _animation.Visible = true;
        }
        RememberPlace();
    }

    /// <summary>
    /// Auto-open waits 500 ms on a one-shot timer, then clicks the centre of the first shelf book.
    /// The click happens only if the window is still visible, not minimised, and the book is still
    /// closed.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (!_openWhenShown)
        {
            return;
        }
        _openWhenShown = false;
        _openingBeat.Tick += (_, _) =>
        {
            _openingBeat.Stop();
            if (Visible && WindowState != FormWindowState.Minimized && _motion == Motion.Closed)
            {
                var book = ShelfBookBounds(0);
                BookClick(Point.Round(new PointF(book.Left + book.Width / 2f, book.Top + book.Height / 2f)));
            }
        };
        _openingBeat.Start();
    }

    /// <summary>
    /// A minimised window is restored to maximised or normal according to the saved setting before
    /// it is activated and refreshed.
    /// </summary>
    internal void ShowWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = _settings.WindowMaximised ? FormWindowState.Maximized : FormWindowState.Normal;
        }
        Activate();
        Refresh(true);
    }

    /// <summary>
    /// Maps file names, sorted case-insensitively, to full paths for the picture files in the
    /// backgrounds folder. An IO or access error ends the scan and returns whatever was found,
    /// which can be nothing.
    /// </summary>
    private static IReadOnlyDictionary<string, string> WindowBackgrounds()
    {
        var found = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var file in Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "assets", "window-backgrounds")))
            {
                if (WindowBackground.IsPicture(file))
                {
                    found[Path.GetFileName(file)] = file;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return found;
    }

    /// <summary>
    /// In preview mode, an empty previewArtwork leaves the art untouched. A previewArtwork path
    /// that loads is used without touching the rotation. Otherwise WindowBackground.Next picks from
    /// the rotation, and a picture that fails to load is skipped by picking again from the
    /// remaining queue. The method gives up when that queue is empty. On success the chosen name
    /// and queue are saved unless in preview mode.
    /// </summary>
    private void ChooseArt()
    {
        if (_preview && _previewArtwork == string.Empty)
        {
            return;
        }
        var chosen = _previewArtwork;
        if (chosen is not null)
        {
            var picture = LoadPicture(chosen);
            if (picture is not null)
            {
                _art?.Dispose();
                _art = picture;
                _bookTheme = BookTheme.FromArtwork(picture, chosen);
                DealPages();
                return;
            }
        }
        var backgrounds = WindowBackgrounds();
        var names = backgrounds.Keys.ToList();
        var turn = WindowBackground.Next(names, _settings.WindowBackgroundsToCome, _settings.LastWindowBackground, Random.Shared);
        while (turn.Picture is { } name)
        {
            var picture = LoadPicture(backgrounds[name]);
            if (picture is not null)
            {
                var old = _art;
                _art = picture;
                old?.Dispose();
                _bookTheme = BookTheme.FromArtwork(picture, name);
                _settings.LastWindowBackground = name;
                _settings.WindowBackgroundsToCome = turn.ToCome.ToList();
                DealPages();
                if (!_preview)
                {
                    _settings.Save();
                }
                Invalidate();
                return;
            }
            if (turn.ToCome.Count == 0)
            {
                return;
            }
            turn = WindowBackground.Next(names, turn.ToCome, name, Random.Shared);
        }
    }

    /// <summary>
    /// Cached page art is released first, then both books are dealt, and each dealt list is stored
    /// back into the settings.
    /// </summary>
    private void DealPages()
    {
        ForgetPages();
        _settings.LastChapterBackgrounds = Deal("jalledex", _pagePaintings, _settings.LastChapterBackgrounds);
        _settings.LastShogunsChapterBackgrounds = Deal("shogunsblade", _shogunsPagePaintings, _settings.LastShogunsChapterBackgrounds);
    }

    /// <summary>
    /// Assigns one painting path per tab, and names absent from the folder become null. In preview
    /// mode, the previous list is neither passed in nor replaced, so the saved history is
    /// unchanged.
    /// </summary>
    private List<string> Deal(string book, string?[] pages, List<string> last)
    {
        var paintings = BookPainting.InFolder(book);
        var dealt = WindowBackground.Pages(paintings.Keys.ToList(), null, Tabs.Length, _preview ? null : last, Random.Shared);
        for (var i = 0; i < Tabs.Length; i++)
        {
            string? name = dealt[i];
            pages[i] = name is not null && paintings.TryGetValue(name, out var path) ? path : null;
        }
        return _preview ? last : dealt.ToList();
    }

    /// <summary>
    /// Disposes and clears the art and painting names for both books, then drops the illuminations
    /// built from them.
    /// </summary>
    private void ForgetPages()
    {
        for (var i = 0; i < Tabs.Length; i++)
        {
            _pageArt[i]?.Dispose();
            _pageArt[i] = null;
            _pagePaintings[i] = null;
            _shogunsPageArt[i]?.Dispose();
            _shogunsPageArt[i] = null;
            _shogunsPagePaintings[i] = null;
        }
        ForgetIlluminations();
    }

    /// <summary>
    /// Redraws the image at its own size into a 32bpp premultiplied-alpha bitmap and disposes the
    /// input, so callers must use only the returned image. Null passes through unchanged.
    /// </summary>
    private static Image? Premultiplied(Image? picture)
    {
        if (picture is null)
        {
            return null;
        }
        var sheet = new Bitmap(picture.Width, picture.Height, PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(sheet))
        {
            graphics.DrawImage(picture, new Rectangle(0, 0, picture.Width, picture.Height));
        }
        picture.Dispose();
        return sheet;
    }
}
