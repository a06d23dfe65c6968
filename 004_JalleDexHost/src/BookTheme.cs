namespace JalleDex.Host;

/// The book's colours: the shared paper, inks and gilt, and each volume's leather and ribbon.
internal sealed record BookTheme(Color Leather, Color Ribbon)
{
	internal static readonly Color Paper = Color.FromArgb(233, 222, 197);
	internal static readonly Color Ink = Color.FromArgb(48, 34, 22);
	internal static readonly Color Muted = Color.FromArgb(118, 100, 78);
	internal static readonly Color Gilt = Color.FromArgb(198, 160, 84);
	internal static readonly Color LightGold = Color.FromArgb(241, 222, 181);
	internal static readonly Color Rubric = Color.FromArgb(150, 42, 30);

	internal static BookTheme Default { get; } = new(Color.FromArgb(92, 44, 30), Color.FromArgb(128, 30, 34));

	/// Any value but "0", including an unset variable, lets the book move.
	internal static bool AnimationsEnabled { get; } = Environment.GetEnvironmentVariable("JALLEDEX_BOOK_ANIMATIONS") != "0";

	/// a at 0, b at 1.
	internal static Color Blend(Color a, Color b, float amount)
	{
		amount = Math.Clamp(amount, 0f, 1f);
		int Mix(int x, int y) => (int)Math.Round(x + ((y - x) * amount));
		return Color.FromArgb(Mix(a.A, b.A), Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B));
	}

	/// A leather and ribbon taken from the picture's own average colour, darkened to binding.
	internal static BookTheme FromArtwork(Image picture, string name)
	{
		using var one = new Bitmap(1, 1);
		using (var g = Graphics.FromImage(one))
		{
			g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
			g.DrawImage(picture, new Rectangle(0, 0, 1, 1));
		}
		var average = Color.FromArgb(255, one.GetPixel(0, 0));
		return new(Blend(average, Default.Leather, 0.55f), Blend(average, Default.Ribbon, 0.7f));
	}
}
