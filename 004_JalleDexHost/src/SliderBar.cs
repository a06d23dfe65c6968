using System.Drawing.Drawing2D;
using JalleDex.Core;
using JalleDex.Core.Localization;
using JalleDex.Orchestration;

namespace JalleDex.Host;

// A range drawn as a rail with a round thumb, in the book's colours rather than as a TrackBar.
//
// One thumb, and the keyboard moves it one step at a time, ctrl+arrow a twentieth, so the whole range stays
// reachable from a keyboard.
internal sealed class SliderBar : BookControl
{
    private static readonly Color Gold = BookTheme.Gilt;
    private static readonly Color Rail = Color.FromArgb(173, 147, 106);

    private int _min;
    private int _max;

    // The highest value that can be chosen, at or below the maximum. Zero means "same as the maximum".
    private readonly int _ceiling;
    private int _value;
    private bool _hot;
    private bool _dragging;

    // True while a key is moving the thumb, false again when the key comes up.
    private bool _keyAdjusting;

    internal SliderBar(int min, int max, int value, float scale, int width, int ceiling = 0)
    {
        _min = min;
        // A max below min collapses the range to the single value min.
        _max = Math.Max(min, max);
        _ceiling = ceiling;
        // This uses Ceiling, which reads _ceiling and _max, so both must be assigned first.
        _value = Math.Min(Ceiling, Math.Max(_min, value));
        Sizing = scale;

        BackColor = BookTheme.Paper;
        Cursor = Cursors.Hand;
        DoubleBuffered = true;
        TabStop = true;
        SetStyle(ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer, true);

        // The width is at least 60 logical pixels, so the rail keeps some travel.
        Width = Math.Max((int)Px(60), width);
        Height = (int)Px(20);
    }

    internal float Sizing { get; }

    // Raised whenever the value moves, with the value already clamped into the range.
    internal event Action<int>? ValueChanged;

    // Fires once the player is finished with the value.
    internal event Action<int>? Committed;

    internal void SetValue(int value) => Value = value;

    // A new range keeps the value, clamped into the new bounds.
    internal void SetRange(int min, int max)
    {
        int clampedMax = Math.Max(min, max);
        // An unchanged range returns before touching the value, so no ValueChanged is raised.
        if (_min == min && _max == clampedMax)
        {
            return;
        }

        _min = min;
        _max = clampedMax;
        // Going through the setter re-clamps into the new bounds, and raises ValueChanged only if
        // clamping moved the value.
        Value = _value;
        Invalidate();
    }

    // True while the thumb is being dragged or moved from the keyboard.
    internal bool IsAdjusting => _dragging || _keyAdjusting;

    /// <summary>
    /// With range 0..100, a ceiling of 150 becomes 100 and a ceiling of -5 becomes 0. A ceiling of
    /// 0 or below means max.
    /// </summary>
    private int Ceiling => _ceiling > 0 ? Math.Min(_max, Math.Max(_min, _ceiling)) : _max;

    internal int Value
    {
        get => _value;
        private set
        {
            int clamped = Math.Min(Ceiling, Math.Max(_min, value));
            // A drag that stays on the same step raises nothing.
            if (clamped == _value)
            {
                return;
            }

            _value = clamped;

            ValueChanged?.Invoke(clamped);
            Invalidate();
        }
    }

    private float Px(float atSixSixty) => Math.Max(1f, atSixSixty * Sizing);

    private float ThumbRadius => Px(6);

    /// <summary>
    /// This is the rail length between the thumb's centres at either end. It is at least 1, so
    /// ValueAt never divides by zero.
    /// </summary>
    private float Travel => Math.Max(1f, Width - 2f * ThumbRadius);

    /// <summary>
    /// An empty range puts the thumb at the left end.
    /// </summary>
    private float Fraction => _max == _min ? 0f : (float)(_value - _min) / (_max - _min);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;

        float top = Height / 2f;
        float left = ThumbRadius;
        float right = Width - ThumbRadius;
        float thumbX = left + (Travel * Fraction);

        // Where the ceiling falls along the rail. Past it there is nothing to drag to, so the rail's remainder is
        // drawn faint.
        float ceilingX = Ceiling >= _max
            ? right
            : left + (Travel * ((float)(Ceiling - _min) / (_max - _min)));

        Color railColor = Enabled ? Rail : Color.FromArgb(145, BookTheme.Muted);
        Color fillColor = Enabled ? Gold : Color.FromArgb(145, BookTheme.Muted);

        using var railPen = new Pen(railColor, Px(2.5f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.DrawLine(railPen, left, top, ceilingX, top);

        if (ceilingX < right)
        {
            using var sealedPen = new Pen(Color.FromArgb(80, Rail), Px(1.25f))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            graphics.DrawLine(sealedPen, ceilingX, top, right, top);
        }

        using var fillPen = new Pen(
            Enabled ? Color.FromArgb(_hot || Focused ? 220 : 170, Gold) : fillColor, Px(2.5f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        // The line is kept non-empty at the minimum, so its round caps still show a dot of fill.
        graphics.DrawLine(fillPen, left, top, Math.Max(left + 0.1f, thumbX), top);

        if (Enabled && Focused)
        {
            using var halo = new Pen(Color.FromArgb(90, Gold), Px(1));
            graphics.DrawEllipse(halo, thumbX - ThumbRadius - Px(3), top - ThumbRadius - Px(3),
                2 * ThumbRadius + Px(6), 2 * ThumbRadius + Px(6));
        }

        using var thumb = new SolidBrush(Enabled && (_hot || _dragging) ? BookTheme.Rubric : fillColor);
        graphics.FillEllipse(thumb, thumbX - ThumbRadius, top - ThumbRadius, 2 * ThumbRadius, 2 * ThumbRadius);
    }

    private int ValueAt(int x)
    {
        float fraction = (x - ThumbRadius) / Travel;
        // With width 200 at scale 1, the radius is 6 and the travel is 188. On a 0..10 range, x =
        // 100 gives 0.5 × 10 = 5. Math.Round sends halves to even, so 2.5 becomes 2. Clicks
        // outside the rail are clamped by Value.
        return _min + (int)Math.Round(fraction * (_max - _min));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Enabled || e.Button != MouseButtons.Left)
        {
            return;
        }

        // Taking focus lets the keys and the wheel act on the slider the player just clicked.
        Focus();
        _dragging = true;
        Value = ValueAt(e.X);
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Enabled && _dragging)
        {
            Value = ValueAt(e.X);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        Invalidate();
        // A slider disabled mid-drag has already cleared _dragging in OnEnabledChanged, so it
        // returned above and never commits.
        if (Enabled)
        {
            Committed?.Invoke(_value);
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hot = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = false;
        Invalidate();
    }

    protected override bool IsInputKey(Keys key)
    {
        // Home, End and the arrows are reserved for the thumb. Tab is left to the page, so the player can move on.
        bool reserved = key is Keys.Left or Keys.Right or Keys.Home or Keys.End;
        return reserved || base.IsInputKey(key);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!Enabled)
        {
            return;
        }

        // With range 0..100 a page is 5. With range 0..10 the division gives 0, which is raised to
        // 1.
        int page = Math.Max(1, (_max - _min) / 20);
        switch (e.KeyCode)
        {
            case Keys.Left when e.Control:
                Value = _value - page;
                break;
            case Keys.Left:
                Value = _value - 1;
                break;
            case Keys.Right when e.Control:
                Value = _value + page;
                break;
            case Keys.Right:
                Value = _value + 1;
                break;
            case Keys.Home:
                Value = _min;
                break;
            case Keys.End:
                // End stops at the ceiling, not the maximum, so the faint part of the rail stays
                // out of reach.
                Value = Ceiling;
                break;
            default:
                // Other keys leave _keyAdjusting and Handled untouched.
                return;
        }

        _keyAdjusting = true;
        e.Handled = true;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Every release of these keys commits, even when the value did not move.
        if (e.KeyCode is Keys.Left or Keys.Right or Keys.Home or Keys.End)
        {
            _keyAdjusting = false;
            if (Enabled)
            {
                Committed?.Invoke(_value);
            }
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);

        // Only with the keyboard focus, so scrolling through a form does not change it by accident.
        if (!Enabled || !Focused)
        {
            return;
        }

        // Each wheel event moves one step whatever its delta. It commits at once, even when the
        // value is pinned at a bound.
        Value = _value + Math.Sign(e.Delta);
        Committed?.Invoke(_value);
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        // A key released after focus has gone never reaches OnKeyUp, so the flag is cleared here,
        // without a commit.
        _keyAdjusting = false;
        Invalidate();
    }

    // A disabled slider drops any drag or key in progress and shows the ordinary cursor.
    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        if (!Enabled)
        {
            _dragging = false;
            _keyAdjusting = false;
            _hot = false;
        }

        Cursor = Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }
}
