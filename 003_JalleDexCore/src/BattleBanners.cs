using System;
using System.Globalization;
using System.IO;
using JalleDex.Core.Ck3;

namespace JalleDex.Core;

/// <summary>The sides' default banners that travel beside a kept story.</summary>
public static class BattleBanners
{
    /// <summary>Where a kept story keeps a side's default banner, beside it.</summary>
    public static string KeptBeside(string story, SideRole role) =>
        Path.ChangeExtension(story, ".banner-" + Role(role) + ".png");

    /// <summary>
    /// Where a kept story keeps a side's banner for one realm, beside it.
    /// </summary>
    public static string KeptBeside(string story, SideRole role, int realm)
    {
        // A negative realm is rejected before it reaches a file name, where its '-' sign would run
        // into the role separator.
        if (realm < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(realm));
        }

        // ChangeExtension replaces the story's own extension. Example: "saves/siege.json" with
        // Defender and realm 2 becomes "saves/siege.banner-defender-2.png".
        return Path.ChangeExtension(
            story,
            ".banner-" + Role(role) + "-" + realm.ToString(CultureInfo.InvariantCulture) + ".png");
    }

    /// <summary>Whether an id is safe to embed in a banner's file name.</summary>
    public static bool IsFileId(string id) =>
        !string.IsNullOrWhiteSpace(id)
        && id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && id != "."
        && id != ".."
        && !id.Contains("/")
        && !id.Contains("\\");

    /// <summary>
    /// An unlisted role throws, so no banner path is ever built from an unknown value.
    /// </summary>
    private static string Role(SideRole role) =>
        role switch
        {
            SideRole.Attacker => "attacker",
            SideRole.Defender => "defender",
            _ => throw new ArgumentOutOfRangeException(nameof(role)),
        };
}
