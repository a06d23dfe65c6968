using JalleDex.Host;
using JalleDex.Orchestration.Installs;
using Xunit;

namespace JalleDex.Tests;

public class HostTests
{
    static string NewFolder(string name) => Path.Combine(Path.GetTempPath(), "jalledex-" + name + "-" + Guid.NewGuid().ToString("n"));

    [Fact]
    public void HostSettings_SavedWithAChange_LoadsBackWithIt()
    {
        string folder = NewFolder("settings");
        string path = Path.Combine(folder, HostSettings.FileName);
        var settings = HostSettings.Load(path);
        settings.MaxTroopsPerSide = 1234;
        settings.StartMinimised = !settings.StartMinimised;
        settings.Save();

        var again = HostSettings.Load(path);
        Assert.Equal(1234, again.MaxTroopsPerSide);
        Assert.Equal(settings.StartMinimised, again.StartMinimised);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void JalleDexDataMove_MovesTheLegacyFolder_AndRemovesIt()
    {
        string legacy = NewFolder("legacy"), data = NewFolder("data");
        Directory.CreateDirectory(Path.Combine(legacy, "chronicle"));
        File.WriteAllText(Path.Combine(legacy, "settings.json"), "{}");
        File.WriteAllText(Path.Combine(legacy, "chronicle", "battle-1.json"), "[]");

        var move = JalleDexDataMove.Run(legacy, data);

        Assert.True(move.Moved);
        Assert.True(move.SourceRemoved);
        Assert.False(Directory.Exists(legacy));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(data, "chronicle", "battle-1.json")));
        Directory.Delete(data, true);
    }

    [Fact]
    public void OldHarmonyRemover_RemovesTheOldItem_FromTheBannerlordFolder()
    {
        string library = NewFolder("steam");
        string bannerlord = Path.Combine(library, "steamapps", "common", "Mount & Blade II Bannerlord");
        string content = Path.Combine(library, "steamapps", "workshop", "content", "261550");
        string old = Path.Combine(content, OldHarmonyRemoval.OldItem.ToString());
        Directory.CreateDirectory(bannerlord);
        Directory.CreateDirectory(old);
        Directory.CreateDirectory(Path.Combine(content, OldHarmonyRemoval.ButrItem.ToString()));
        string manifest = Path.Combine(library, "steamapps", "workshop", "appworkshop_261550.acf");
        File.WriteAllText(manifest, "\"AppWorkshop\"\n{\n\t\"WorkshopItemsInstalled\"\n\t{\n\t\t\"" + OldHarmonyRemoval.OldItem
            + "\"\n\t\t{\n\t\t\t\"size\"\t\t\"1\"\n\t\t}\n\t}\n}\n");

        int exit = OldHarmonyRemover.Remove(bannerlord);

        Assert.Equal(OldHarmonyRemover.OutcomeBase + (int)OldHarmonyOutcome.Removed, exit);
        Assert.False(Directory.Exists(old));
        Assert.False(OldHarmonyRemoval.Found(new[] { library }));
        Directory.Delete(library, true);
    }
}
