using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalleDex.Host;

/// <summary>
/// A command in the book's hand: the caption in a gilt-ruled frame, washed gold on hover and
/// focus. Click, Enter or Space raises Click; a disabled button is drawn faded.
/// </summary>
internal sealed class ActionButton : BookControl
{
    private bool _hot;

    internal ActionButton(string text, float scale)
    {
        Sizing = scale;
        Text = text;
        ForeColor = BookTheme.Ink;
        Cursor = Cursors.Hand;
        TabStop = true;
        SetStyle(ControlStyles.Selectable, true);
        Font = new Font(ScreenText.FontFamily, Px(12), FontStyle.Bold, GraphicsUnit.Pixel);
        Size = GetPreferredSize(Size.Empty);
    }

    internal float Sizing { get; }

    private float Px(float atSixSixty) => Math.Max(1f, atSixSixty * Sizing);

    public override Size GetPreferredSize(Size proposedSize)
    {
        var text = TextRenderer.MeasureText(Text, Font);
        return new((int)Math.Ceiling(text.Width + Px(28)), (int)Math.Ceiling(text.Height + Px(14)));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        if (AutoSize) Size = GetPreferredSize(Size.Empty);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var frame = new RectangleF(Px(1), Px(1), Width - Px(2) - 1, Height - Px(2) - 1);
        if (Enabled && (_hot || Focused))
        {
            using var wash = new SolidBrush(Color.FromArgb(_hot ? 34 : 22, BookTheme.Gilt));
            g.FillRectangle(wash, frame);
        }
        using (var rule = new Pen(Color.FromArgb(Enabled ? (_hot || Focused ? 255 : 170) : 80, BookTheme.Gilt), Px(1.4f)))
            g.DrawRectangle(rule, frame.X, frame.Y, frame.Width, frame.Height);
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? ForeColor : BookTheme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) Focus(); }
    protected override bool IsInputKey(Keys key) => key == Keys.Enter || key == Keys.Space || base.IsInputKey(key);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Space) { OnClick(EventArgs.Empty); e.Handled = true; }
    }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
