namespace JalleDex.Host;

/// <summary>
/// A chronicle picture shown large over the book: the book as it was, dimmed, with the picture
/// fitted in the middle. A click or Escape puts it away.
/// </summary>
internal sealed class ChroniclePictureView : Control
{
    private Bitmap? _leaf;
    private Image? _picture;

    internal ChroniclePictureView()
    {
        DoubleBuffered = true;
        TabStop = true;
        SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
    }

    /// <summary>Raised when the picture is put away.</summary>
    internal event Action? Closed;

    /// <summary>Where the picture is drawn, in the view's coordinates.</summary>
    internal RectangleF PictureBounds { get; private set; }

    internal void Show(Bitmap leaf, Image picture, RectangleF room, float unit)
    {
        Forget();
        _leaf = leaf;
        _picture = picture;
        float scale = Math.Min(room.Width / picture.Width, room.Height / picture.Height);
        var size = new SizeF(picture.Width * scale, picture.Height * scale);
        PictureBounds = new(room.Left + ((room.Width - size.Width) / 2), room.Top + ((room.Height - size.Height) / 2), size.Width, size.Height);
        Visible = true;
        BringToFront();
        Focus();
        Invalidate();
    }

    internal void Close()
    {
        if (!Visible) return;
        Visible = false;
        Forget();
        Closed?.Invoke();
    }

    private void Forget()
    {
        _leaf?.Dispose();
        _picture?.Dispose();
        _leaf = null;
        _picture = null;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        if (_leaf is not null) g.DrawImageUnscaled(_leaf, 0, 0);
        using (var dim = new SolidBrush(Color.FromArgb(170, 8, 8, 10))) g.FillRectangle(dim, ClientRectangle);
        if (_picture is null) return;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.DrawImage(_picture, PictureBounds);
        using var rim = new Pen(BookTheme.Gilt, 2);
        g.DrawRectangle(rim, PictureBounds.X, PictureBounds.Y, PictureBounds.Width, PictureBounds.Height);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left) Close();
    }

    public override bool PreProcessMessage(ref Message msg)
    {
        // WM_KEYDOWN with Escape puts the picture away and goes no further.
        if (msg.Msg == 0x0100 && (Keys)(int)msg.WParam == Keys.Escape) { Close(); return true; }
        return base.PreProcessMessage(ref msg);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Forget();
        base.Dispose(disposing);
    }
}
