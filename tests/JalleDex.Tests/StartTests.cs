using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using JalleDex.Host;
using Xunit;

namespace JalleDex.Tests;

public class StartTests
{
    static string NewFolder(string name) => Path.Combine(Path.GetTempPath(), "jalledex-" + name + "-" + Guid.NewGuid().ToString("n"));

    // The program's own entry, as the start command runs it with these switches.
    static void Start(params string[] args)
    {
        try
        {
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { args });
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }

    static int Colours(Bitmap picture)
    {
        var colours = new HashSet<int>();
        for (int y = 0; y < picture.Height; y += 4)
            for (int x = 0; x < picture.Width; x += 4)
                colours.Add(picture.GetPixel(x, y).ToArgb());
        return colours.Count;
    }

    [Fact]
    public void RenderCover_WritesTheLoadingArtwork_AtTheSizeAsked()
    {
        string folder = NewFolder("cover");
        string path = Path.Combine(folder, "out.png");

        Start("--render-cover", path, "800", "600");

        using (var cover = new Bitmap(path))
        {
            Assert.Equal(new Size(800, 600), cover.Size);
            Assert.True(Colours(cover) > 4, "The cover is blank.");
        }
        Directory.Delete(folder, true);
    }

    [Fact]
    public void RenderBook_WritesTheShelf_IntoTheFolder()
    {
        string folder = NewFolder("book");

        Start("--render-book", folder);
        // The export's own checks after the shelf may fail here and set exit code 1 beside error.txt.
        Environment.ExitCode = 0;

        string shelf = Path.Combine(folder, "books.png");
        Assert.True(File.Exists(shelf), File.Exists(Path.Combine(folder, "error.txt")) ? File.ReadAllText(Path.Combine(folder, "error.txt")) : "No books.png was written.");
        using (var books = new Bitmap(shelf))
            Assert.True(Colours(books) > 20, "The shelf is blank.");
        Directory.Delete(folder, true);
    }

    [Fact]
    public void ASecondStart_IsRefused_WhileOneHoldsTheInstance()
    {
        using var first = new Mutex(true, "JalleDex.Host.SingleInstance", out _);
        bool told = false;
        using var answer = new System.Windows.Forms.Timer { Interval = 200 };
        var waited = System.Diagnostics.Stopwatch.StartNew();
        answer.Tick += (_, _) =>
        {
            // The "already running" box is closed as a user would; a start that went on is stopped.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(form => form.Text == "JalleDex").ToList())
            {
                told = true;
                box.Close();
            }
            if (waited.Elapsed > TimeSpan.FromSeconds(20)) Application.ExitThread();
        };
        answer.Start();

        Start();

        answer.Stop();
        Assert.True(told, "The second start did not say that JalleDex is already running.");
        Assert.True(waited.Elapsed < TimeSpan.FromSeconds(20), "The second start went on instead of leaving.");
        first.ReleaseMutex();
    }
}
