using JalleDex.Ck3;
using Xunit;

namespace JalleDex.Tests;

public class Ck3Tests
{
    [Fact]
    public void CoatOfArmsCatalogResolvesATitleFromScriptFiles()
    {
        string folder = Path.Combine(Path.GetTempPath(), "jalledex-coa-" + Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(folder);
        string definitions = Path.Combine(folder, "00_test.txt");
        File.WriteAllText(definitions,
            "k_testland = {\n\tpattern = \"pattern_solid.dds\"\n\tcolor1 = \"red\"\n" +
            "\tcolored_emblem = {\n\t\ttexture = \"ce_lion.dds\"\n\t\tcolor1 = \"yellow\"\n\t}\n}\n");

        var load = Ck3CoatOfArmsCatalog.LoadFiles(new[] { definitions }, Array.Empty<string>(), Array.Empty<string>());
        var resolution = load.Catalog!.Resolve("k_testland");

        Assert.True(resolution.Resolved);
        Assert.Equal("k_testland", resolution.CoatOfArms!.DefinitionKey);
        Assert.Contains(resolution.CoatOfArms.DrawLayers,
            layer => layer.Kind == Ck3CoatOfArmsLayerKind.ColoredEmblem && layer.Texture == "ce_lion.dds");
    }

    [Fact]
    public void CompiledLayoutsPassTheirChecksAndACopyKeepsEveryOffset()
    {
        foreach (var layout in Ck3Layout.Compiled.Where(layout => !layout.Dropped))
            Assert.Empty(layout.Validate());

        var moved = Ck3Layout.Ck3_1_19_0_6 with { CombatSide2 = Ck3Layout.Ck3_1_19_0_6.CombatSize - 8 };
        Assert.Equal(Ck3Layout.Ck3_1_19_0_6.SideSize, moved.SideSize);
        Assert.Equal(Ck3Layout.Ck3_1_19_0_6.Sha256, moved.Sha256);
        Assert.Contains(moved.Validate(), problem => problem.StartsWith("CombatSide2 at 0x"));
        Assert.Equal(Ck3Layout.Ck3_1_19_0_6, Ck3Layout.Ck3_1_19_0_6 with { });
    }
}
