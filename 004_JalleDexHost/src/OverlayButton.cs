using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using JalleDex.Core;

namespace JalleDex.Host;

// The Fight button: a small round window that stands over CK3's screen where the fight is offered.
internal sealed class OverlayButton : Form
{
    readonly HostSettings _settings;
    bool _dimmed;

    internal OverlayButton(HostSettings settings)
    {
        _settings = settings;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.Black;
        TransparencyKey = Color.Black;
        Size = new Size(settings.ButtonSize, settings.ButtonSize);
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        Click += (_, e) => { if (!_dimmed) Pressed?.Invoke(this, e); };
    }

    internal event EventHandler? Pressed;

    // A greyed button is shown but does not fight.
    internal bool Dimmed
    {
        get => _dimmed;
        set { if (_dimmed != value) { _dimmed = value; Invalidate(); } }
    }

    // Shown without taking the focus from the game.
    protected override bool ShowWithoutActivation => true;

    // Stands on the anchor in CK3's window, at the size the window's height gives the button.
    internal void Follow(nint ck3Window, OverlayAnchor anchor)
    {
        Rectangle window;
        try
        {
            if (ck3Window == IntPtr.Zero || !GetWindowRect(ck3Window, out var rect)) return;
            window = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return;
        }
        int height = window.Height;
        int size = Math.Max(16, (int)Math.Round(_settings.ButtonSize * OverlayPlacement.Scale(height, _settings.ButtonReferenceHeight)));
        int Gui(int units) => OverlayPlacement.GuiUnitsAt(units, height);
        (int left, int top) = anchor switch
        {
            OverlayAnchor.SiegePanel => OverlayPlacement.OnSiegePanel(
                window.Left + window.Width / 2 - Gui(OverlayPlacement.SiegeWindowGuiWidth) / 2,
                window.Top + window.Height / 2 + Gui(OverlayPlacement.SiegeWindowGuiHeight) / 2,
                size, Gui(OverlayPlacement.SiegeButtonGuiFromLeft), Gui(OverlayPlacement.SiegeButtonGuiFromBottom)),
            OverlayAnchor.DuelWindow => OverlayPlacement.OnDuelWindow(window.Left, window.Width, window.Top, window.Height,
                size, Gui(_settings.DuelButtonOffsetFromCentre), Gui(_settings.DuelButtonOffsetBelowMiddle)),
            OverlayAnchor.BoutScreen => OverlayPlacement.OnDuelWindow(window.Left, window.Width, window.Top, window.Height,
                size, Gui(_settings.BoutButtonOffsetFromCentre), Gui(_settings.BoutButtonOffsetBelowMiddle)),
            _ => OverlayPlacement.OnBattleBar(window.Left, window.Width, window.Bottom, size, 0, size * 2),
        };
        // The battle bar and the siege panel give the button's bottom edge; the duel gives its top.
        if (anchor is OverlayAnchor.SiegePanel or OverlayAnchor.BattleBar) top -= size;
        Bounds = new Rectangle(left, top, size, size);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var face = new Rectangle(1, 1, ClientSize.Width - 3, ClientSize.Height - 3);
        using var fill = new SolidBrush(_dimmed ? Color.FromArgb(96, 90, 80) : Color.FromArgb(150, 28, 24));
        using var rim = new Pen(_dimmed ? Color.FromArgb(140, 130, 110) : Color.FromArgb(222, 184, 96), Math.Max(2f, face.Width / 16f));
        g.FillEllipse(fill, face);
        g.DrawEllipse(rim, face);
        // Two crossed blades.
        float inset = face.Width * 0.28f;
        using var blade = new Pen(rim.Color, Math.Max(2f, face.Width / 12f)) { StartCap = LineCap.Round, EndCap = LineCap.Triangle };
        g.DrawLine(blade, face.Left + inset, face.Bottom - inset, face.Right - inset, face.Top + inset);
        g.DrawLine(blade, face.Right - inset, face.Bottom - inset, face.Left + inset, face.Top + inset);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
}
