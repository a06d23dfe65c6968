using System.Diagnostics;

namespace JalleDex.Host;

internal static class BookPaper
{
	internal static void Paint(Control control, Graphics graphics)
	{
		// Only a control still coloured as paper and hosted in a MainWindow gets the shared paper
		// background. Any other colour is painted flat.
		if (control.BackColor == BookTheme.Paper && control.FindForm() is MainWindow window)
		{
			window.PaintPaperBackground(graphics, control);
			return;
		}
		graphics.Clear(control.BackColor);
	}
}

internal class BookControl : Control
{
	protected BookControl()
	{
		BackColor = BookTheme.Paper;
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
	}

	protected override void OnPaintBackground(PaintEventArgs e) => BookPaper.Paint(this, e.Graphics);
}

internal sealed class BookPanel : Panel
{
	private Point _repaintedAt;

	internal BookPanel()
	{
		BackColor = BookTheme.Paper;
		DoubleBuffered = true;
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
	}

	protected override void OnPaintBackground(PaintEventArgs e) => BookPaper.Paint(this, e.Graphics);

	protected override void OnLayout(LayoutEventArgs levent)
	{
		base.OnLayout(levent);
		if (!AutoScroll)
		{
			return;
		}

		// The scroll range reaches the lowest child's bottom, measured unscrolled, plus the
		// bottom pad, so the page's closing rule stays within reach of the scroll bar.
		var contentHeight = 0;
		foreach (Control child in Controls)
		{
			// AutoScrollPosition.Y is zero or negative. A child with Bottom 200 scrolled by -150
			// measures 350.
			contentHeight = Math.Max(contentHeight, child.Bottom - AutoScrollPosition.Y);
		}
		var wanted = new Size(0, contentHeight + Padding.Bottom);
		// Assigning only on change avoids resetting the scroll range on every layout.
		if (AutoScrollMinSize != wanted)
		{
			AutoScrollMinSize = wanted;
		}
	}

	protected override void OnControlAdded(ControlEventArgs e)
	{
		base.OnControlAdded(e);
		if (e.Control is { } child)
		{
			child.LocationChanged += ChildMoved;
		}
	}

	protected override void OnControlRemoved(ControlEventArgs e)
	{
		base.OnControlRemoved(e);
		if (e.Control is { } child)
		{
			// Unsubscribing stops a removed child from invalidating this panel when it moves.
			child.LocationChanged -= ChildMoved;
		}
	}

	// Children paint the paper behind themselves: repaint the whole panel once for each new
	// scroll position so no stale rows are left behind.
	private void ChildMoved(object? sender, EventArgs e)
	{
		if (AutoScrollPosition == _repaintedAt)
		{
			return;
		}

		_repaintedAt = AutoScrollPosition;
		Invalidate(true);
	}
}

internal sealed class BookFlowLayoutPanel : FlowLayoutPanel
{
	internal BookFlowLayoutPanel()
	{
		BackColor = BookTheme.Paper;
		DoubleBuffered = true;
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
	}

	protected override void OnPaintBackground(PaintEventArgs e) => BookPaper.Paint(this, e.Graphics);
}

internal sealed class BookTableLayoutPanel : TableLayoutPanel
{
	internal BookTableLayoutPanel()
	{
		BackColor = BookTheme.Paper;
		DoubleBuffered = true;
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
	}

	protected override void OnPaintBackground(PaintEventArgs e) => BookPaper.Paint(this, e.Graphics);
}

internal sealed class BookLabel : Label
{
	internal BookLabel()
	{
		BackColor = BookTheme.Paper;
		DoubleBuffered = true;
		SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
	}

	protected override void OnPaintBackground(PaintEventArgs e) => BookPaper.Paint(this, e.Graphics);
}

/// <summary>One painted drawing surface: a callback paints it whole, and the canvas counts
/// the frames it painted and the time they took.</summary>
internal sealed class BookCanvas : Control
{
	private readonly Action<Graphics> _paint;

	internal int FramesPainted { get; private set; }
	internal TimeSpan PaintTime { get; private set; }

	/// <summary>The client size a full repaint left the canvas at
	/// (<see cref="Size.Empty"/> until then).</summary>
	internal Size PaintedAt { get; private set; }

	/// <summary>Where keyboard focus goes when a focused canvas is hidden.</summary>
	internal Func<Control>? KeyboardAfter { get; init; }

	internal BookCanvas(Action<Graphics> paint)
	{
		_paint = paint;
		// Without TabStop the canvas stays out of the Tab order but can still take focus, since it
		// is Selectable.
		TabStop = false;
		SetStyle(
			ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
			ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
			ControlStyles.Selectable | ControlStyles.Opaque, true);
	}

	protected override void SetVisibleCore(bool value)
	{
		// Focus moves on before hiding, and only when the target can accept it.
		if (!value && Visible && Focused)
		{
			var hosted = KeyboardAfter?.Invoke();
			if (hosted is not null && hosted.CanFocus)
			{
				hosted.Focus();
			}
		}
		base.SetVisibleCore(value);
	}

	/// <summary>
	/// Left empty because the style is Opaque and the callback paints every pixel.
	/// </summary>
	protected override void OnPaintBackground(PaintEventArgs e)
	{
	}

	/// <summary>Tab and Shift+Tab stay with the canvas; other dialog keys go on as usual.</summary>
	protected override bool ProcessDialogKey(Keys keyData)
	{
		switch (keyData)
		{
			case Keys.Tab or Keys.Tab | Keys.Shift:
				// Returning true consumes the key, so focus does not leave the canvas.
				return true;
		}
		return base.ProcessDialogKey(keyData);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var started = Stopwatch.GetTimestamp();
		_paint(e.Graphics);
		// PaintTime adds up across frames. 40 ms over 8 frames averages 5 ms.
		PaintTime += Stopwatch.GetElapsedTime(started);
		FramesPainted++;
		// Only a repaint covering the whole client area updates PaintedAt.
		if (e.ClipRectangle.Contains(ClientRectangle))
		{
			PaintedAt = ClientSize;
		}
	}
}
