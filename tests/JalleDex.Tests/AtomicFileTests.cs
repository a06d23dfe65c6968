using System.Text;
using JalleDex.Core;
using Xunit;

namespace JalleDex.Tests;

public class AtomicFileTests
{
    [Fact]
    public void WriteAllText_ReplacesTheFileWhole_AndLeavesNoTemporaryFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), "jalledex-atomic-" + Guid.NewGuid().ToString("n"));
        string path = Path.Combine(folder, "request.json");
        AtomicFile.WriteAllText(path, "old", Encoding.UTF8);
        AtomicFile.WriteAllText(path, "new", Encoding.UTF8);
        Assert.Equal("new", File.ReadAllText(path));
        Assert.Single(Directory.GetFiles(folder));
        Directory.Delete(folder, true);
    }
}
