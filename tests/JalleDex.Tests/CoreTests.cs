using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;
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

    [Fact]
    public void BattleRequestBuilder_BuildsARequestThatValidatesAndReadsBack()
    {
        var (mapping, _) = MappingLoader.Load(Path.Combine(Path.GetTempPath(), "no-such-mapping.json"));
        Ck3Side Side(SideRole role, int men) => new(role, men, men, [], [],
            [new Ck3Realm("Ruler", "English", "english", "Catholic", "catholic", "heritage_frankish", [new Ck3Army(men, 0, [])])]);
        var battle = new Ck3Battle("1", Side(SideRole.Attacker, 400), Side(SideRole.Defender, 300), SideRole.Attacker);

        var built = BattleRequestBuilder.Build(battle, mapping!,
            new RequestOptions("test-battle", DateTimeOffset.UtcNow, Engagement: EngagementKind.Field));

        Assert.NotNull(built.Request);
        Assert.Empty(ContractValidator.Problems(built.Request));
        Assert.True(ContractJson.TryParse<BattleRequest>(ContractJson.Request(built.Request), "test", out var back, out var problem), problem);
        Assert.Equal("test-battle", back!.BattleId);
        Assert.Equal(EngagementKind.Field, back.Engagement);
        Assert.Equal(built.Request.Sides.Count, back.Sides.Count);
    }
}
