/*
 * Gives a realm banner an identity label and says when it needs no pack.
 */
namespace JalleDex.Core.Contract;

public static class RealmBannerIdentity
{
    public const string Lowborn = "CK3's lowborn banner";

    public static string? Of(string? titleKey, RequestRealmBanner? banner)
    {
        if (!string.IsNullOrWhiteSpace(titleKey))
        {
            return titleKey;
        }

        // Blank keys fall through here; other sources yield null.
        return banner?.Source == RealmBannerSource.Ck3Lowborn ? Lowborn : null;
    }

    public static bool UsesNoPack(RequestRealmBanner? banner) =>
        banner?.Source == RealmBannerSource.Ck3Lowborn;
}
