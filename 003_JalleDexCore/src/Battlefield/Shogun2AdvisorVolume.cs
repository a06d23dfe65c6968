/*
 * Clamps an advisor volume percent to the range 0 to 100, names a folder for each clamped percent,
 * and reads a chosen percent back from a text file in a folder. It also maps exact dynasty-name
 * keys to lowercase clan names.
 */
namespace JalleDex.Core.Battlefield;

using System.Globalization;

public static class Shogun2AdvisorVolume
{
    public const int Maximum = 100;
    public const int Step = 10;
    public const string SelectionFile = "volume.txt";

    public static int Clamp(int percent)
    {
        // Zero and every negative value map to 0, so -5 yields the folder name volume-v1-0.
        if (percent <= 0)
        {
            return 0;
        }
        return percent >= Maximum ? Maximum : percent;
    }

    /// <summary>
    /// Clamping first keeps folder names within 0 to 100, so 150 gives volume-v1-100, and the
    /// invariant culture keeps the digits the same in every locale.
    /// </summary>
    public static string FolderFor(int percent) =>
        "volume-v1-" + Clamp(percent).ToString(CultureInfo.InvariantCulture);

    /// <summary>The percent selected in the folder's <see cref="SelectionFile"/>, clamped; null where none reads.</summary>
    public static int? ReadSelection(string folder)
    {
        try
        {
            var path = System.IO.Path.Combine(folder, SelectionFile);
            // Trimming tolerates a trailing newline. A missing file, non-integer text or an
            // overflowing number gives null, while a readable 250 comes back as 100.
            return System.IO.File.Exists(path) && int.TryParse(System.IO.File.ReadAllText(path).Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int percent) ? Clamp(percent) : null;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures become null; any other exception propagates to the
            // caller.
            return null;
        }
    }
}

public static class Shogun2ClanIdentity
{
    // EDU6.0.0rc9's province files use saved-game dynasty keys. A match is a
    // complete key, never prose recovered from the player's free-text name.
    public static string? FromDynastyNameKey(string? key)
    {
        // A clan name comes back only when the whole key matches exactly, case-sensitively; any
        // other key, including null, gives null.
        return key switch
        {
            "dynasty_name_10000010" => "date",
            "dynasty_name_10000100" => "uesugi",
            "dynasty_name_10000160" => "hojo",
            "dynasty_name_10000200" => "takeda",
            "dynasty_name_10000239" => "tokugawa",
            "dynasty_name_10000280" => "oda",
            "dynasty_name_10000400" => "ashikaga",
            "dynasty_name_10000449" => "hattori",
            "dynasty_name_10000560" => "mori",
            "dynasty_name_10000582" => "chosokabe",
            "dynasty_name_10000600" => "shimazu",
            _ => null,
        };
    }
}
