using JalleDex.Ck3;

namespace JalleDex.Host;

// Whose book's cover a fight is loaded under: ShōgunsBlade's for a province in CK3's Japan, JalleDex's otherwise.
internal static class LoadingCoverBook
{
    internal const string Japan = "world_asia_japan";

    internal static string Of(int? province, Ck3Regions? regions, Func<int, IReadOnlyList<string>>? deJure) =>
        province is > 0 && regions?.Knows(Japan) == true
        && regions.Contains(Japan, province.Value, deJure?.Invoke(province.Value) ?? [])
            ? "ShogunsBlade"
            : "JalleDex";
}
