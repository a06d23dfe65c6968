using System.IO.Compression;
using System.Security.Cryptography;
using JalleDex.Core.Ck3;
using JalleDex.Orchestration;
using JalleDex.Orchestration.Installs;
using Xunit;

namespace JalleDex.Tests;

public class OrchestrationTests
{
    static string NewFolder(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), "jalledex-" + name + "-" + Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    static string Manifest(string id, string version, string? madeFor = null) =>
        $"<Module><Name value=\"{id}\"/><Id value=\"{id}\"/><Version value=\"{version}\"/>"
        + (madeFor is null ? "" : $"<DependedModules><DependedModule Id=\"Native\" DependentVersion=\"{madeFor}\"/></DependedModules>")
        + "</Module>";

    [Fact]
    public void ModuleDownloadInstall_PutsTheDownloadedModuleInModules()
    {
        string root = NewFolder("bannerlord");
        Directory.CreateDirectory(Path.Combine(root, "Modules", "Native"));
        string archive = Path.Combine(NewFolder("download"), "mod.zip");
        byte[] manifest = System.Text.Encoding.UTF8.GetBytes(Manifest("TestMod", "v1.0.0"));
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("TestMod/SubModule.xml").Open())
            entry.Write(manifest, 0, manifest.Length);
        string hash = BitConverter.ToString(SHA256.Create().ComputeHash(manifest)).Replace("-", "").ToLowerInvariant();

        string installed = ModuleDownloadInstall.Install(root, archive,
            new ModuleDownload("TestMod", "v1.0.0", "TestMod", [("SubModule.xml", manifest.Length, hash)]));

        Assert.Equal(Path.Combine(root, "Modules", "TestMod"), installed);
        Assert.Equal(manifest, File.ReadAllBytes(Path.Combine(installed, "SubModule.xml")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void ModuleCopies_SetAsideACopyForAnotherGame_AndPutItBack()
    {
        string root = NewFolder("bannerlord");
        foreach (var (folder, madeFor) in new[] { ("A_Old", "v1.2.0.0"), ("B_New", "v1.3.0.0") })
        {
            Directory.CreateDirectory(Path.Combine(root, "Modules", folder));
            File.WriteAllText(Path.Combine(root, "Modules", folder, "SubModule.xml"), Manifest("TestMod", "v1.0.0", madeFor));
        }

        var setAside = ModuleCopies.ToSetAside(root, [], ["TestMod"], new Version(1, 3, 0));
        Assert.Single(setAside);
        Assert.EndsWith("A_Old", setAside[0].Copy.Folder);
        Assert.Null(ModuleCopies.SetAside(setAside[0].Copy));
        Assert.True(ModuleCopies.AnySetAside(root, []));

        var back = ModuleCopies.PutBack(root, []);
        Assert.Single(back);
        Assert.Null(back[0].Problem);
        Assert.False(ModuleCopies.AnySetAside(root, []));
        Assert.True(File.Exists(Path.Combine(root, "Modules", "A_Old", "SubModule.xml")));
        Directory.Delete(root, true);
    }

    [Fact]
    public void BattleChronicle_ReadsTheFoughtStories_AndTotalsThem()
    {
        string folder = NewFolder("battles");
        StorySide Side(SideRole role, bool yours) => new(role, yours, yours ? "Yours" : "Theirs", [], null, 100, 0, 100, 0, 100);
        BattleStory Story(string id, string outcome) =>
            new BattleStory(id, "battle", "A battle", DateTime.UtcNow, [Side(SideRole.Attacker, true), Side(SideRole.Defender, false)])
            {
                Result = new StoryResult(outcome, "", [new StoryLoss(SideRole.Attacker, true, 10, 0, 10, 100)], [], [], [], []),
            };
        Assert.NotNull(Story("won", "victory").Save(folder));
        Assert.NotNull(Story("left", "unfinished").Save(folder));

        var entries = BattleChronicle.Read(folder);
        var totals = BattleChronicle.Totals(entries);

        Assert.Single(entries);
        Assert.Equal("won", entries[0].Story.BattleId);
        Assert.True(entries[0].Won);
        Assert.Equal(1, totals.Fought);
        Directory.Delete(folder, true);
    }
}
