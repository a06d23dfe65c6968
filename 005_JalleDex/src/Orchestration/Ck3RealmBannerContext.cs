/*
 * Derives a banner era and culture from an optional culture key and campaign year, and lists every
 * era-culture pairing.
 */
namespace JalleDex.Orchestration;

public readonly record struct Ck3RealmBannerContext(Ck3RealmBannerEra Era, Ck3RealmBannerCulture Culture)
{
    public static Ck3RealmBannerContext For(string? cultureKey, int? campaignYear)
    {
        // Years 1 to 1000 give AncientMedieval; null, zero, negative or later years, such as 1066,
        // give LateMedieval.
        var era = campaignYear is > 0 and <= 1000
            ? Ck3RealmBannerEra.AncientMedieval
            : Ck3RealmBannerEra.LateMedieval;
        // Matching is exact and case-sensitive, so "Norse" or null falls to Base.
        var culture = cultureKey switch
        {
            "norse" => Ck3RealmBannerCulture.Norse,
            "norman" => Ck3RealmBannerCulture.Norman,
            _ => Ck3RealmBannerCulture.Base,
        };
        return new Ck3RealmBannerContext(era, culture);
    }

    /// <summary>
    /// Era-major order: each era lists every culture.
    /// </summary>
    public static IReadOnlyList<Ck3RealmBannerContext> All { get; } = Enum.GetValues<Ck3RealmBannerEra>()
        .SelectMany(era => Enum.GetValues<Ck3RealmBannerCulture>().Select(culture => new Ck3RealmBannerContext(era, culture)))
        .ToArray();
}
