/*
 * Pack options, where the first icon id defaults to MinimumCustomIconId (700000).
 */
namespace JalleDex.Ck3;

public sealed record Ck3HeraldryAssetPackOptions(
    int FirstIconId = Ck3HeraldryAssetPackOptions.MinimumCustomIconId,
    string MaterialNamePrefix = "jalledex_ck3_coa_")
{
    public const int MinimumCustomIconId = 700000;
}
