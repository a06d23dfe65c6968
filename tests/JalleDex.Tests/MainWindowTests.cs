using System.Drawing;
using System.Windows.Forms;
using JalleDex.Host;
using Xunit;

namespace JalleDex.Tests;

public class MainWindowTests
{
    [Fact]
    public void TheShelf_PaintsTheBooks_IntoABitmap()
    {
        // As --render-book builds it: no game host, a first-run install, the book shut on its shelf.
        using var window = new MainWindow(null!, HostSettings.NewInstall(), string.Empty) { StaysShutOnStart = true };
        window.Size = new Size(1200, 800);
        window.Opacity = 0;
        window.ShowInTaskbar = false;
        window.Show();
        Application.DoEvents();

        using var frame = new Bitmap(window.ClientSize.Width, window.ClientSize.Height);
        window.DrawToBitmap(frame, new Rectangle(Point.Empty, frame.Size));
        window.Close();

        var colours = new HashSet<int>();
        for (int y = 0; y < frame.Height; y += 4)
            for (int x = 0; x < frame.Width; x += 4)
                colours.Add(frame.GetPixel(x, y).ToArgb());
        Assert.True(colours.Count > 20, $"The shelf painted only {colours.Count} colours.");
    }
}
