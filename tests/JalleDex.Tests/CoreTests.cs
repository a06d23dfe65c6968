using JalleDex.Core.Mapping;
using Xunit;

namespace JalleDex.Tests;

public class CoreTests
{
    [Fact]
    public void TroopPackLoader_LoadsAPackFromAFolder()
    {
        string root = Path.Combine(Path.GetTempPath(), "jalledex-packs-" + Guid.NewGuid().ToString("n"));
        string pack = Path.Combine(root, "era_1168");
        Directory.CreateDirectory(pack);
        File.WriteAllText(Path.Combine(pack, "norse.xml"),
            "<Culture id=\"norse\"><Troop ck3=\"levies\" bannerlord=\"norse_levy\" />" +
            "<Champion bannerlord=\"norse_champion\" min_prowess=\"10\" /></Culture>");

        var (packs, issues) = TroopPackLoader.LoadAll(root);

        Assert.Empty(issues);
        var loaded = Assert.Single(packs.Packs);
        Assert.Equal(EquipmentEra.LateMedieval, loaded.From);
        Assert.Equal("norse_levy", packs.Culture("norse")!.Troop("levies"));
        Assert.Equal("norse_champion", Assert.Single(packs.Culture("norse")!.Champions).TroopId);
        Directory.Delete(root, true);
    }
}
