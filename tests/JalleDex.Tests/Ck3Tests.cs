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
}
