using System.Drawing.Text;

namespace JalleDex.Host;

// The book's display face, and the test that picks it.
internal static class TitleFont
{
    // The first of these that the machine has, or the generic serif. Trajan is tried where it is installed and
    // never relied on.
    internal static readonly string Family =
        FirstInstalled("Constantia", "Palatino Linotype", "Georgia", "Trajan Pro", "Trajan Pro 3", "Cinzel");

    // The Shogun's Blade look's families, decided once at start-up because InstalledFontCollection takes a moment.
    internal static readonly string ShogunsFamily = FirstInstalled("Yu Mincho", "YuMincho", "Palatino Linotype", "Georgia");

    // Each language's families are looked up only when that language is first asked for.
    private static readonly Lazy<string> Japanese = new(() =>
        FirstInstalled("Yu Mincho", "YuMincho", "Yu Gothic", "Meiryo"));
    private static readonly Lazy<string> Korean = new(() => FirstInstalled("Batang", "Malgun Gothic"));
    private static readonly Lazy<string> Chinese = new(() => FirstInstalled("SimSun", "Microsoft YaHei"));

    /// <summary>
    /// Matching is exact and case-sensitive. Any other language, including an unknown one, gets the
    /// Latin display face.
    /// </summary>
    internal static string For(string language) => language switch
    {
        "japanese" => Japanese.Value,
        "korean" => Korean.Value,
        "simp_chinese" => Chinese.Value,
        _ => Family
    };

    // InstalledFontCollection enumerates the machine's registered fonts.
    private static string FirstInstalled(params string[] families)
    {
        try
        {
            // Each call builds its own collection, so every eager field costs one enumeration at
            // type start-up.
            using var installed = new InstalledFontCollection();
            // Names compare case-insensitively. "YuMincho" and "Yu Mincho" are still listed
            // separately because they differ in spacing, not case.
            var names = installed.Families.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in families)
            {
                if (names.Contains(candidate))
                {
                    return candidate;
                }
            }
        }
        catch (Exception ex)
            when (ex is InvalidOperationException or ArgumentException)
        {
            // A machine whose font list cannot be enumerated gets the default face rather than an error page.
        }

        // This is reached when no candidate is installed or the list could not be read, so callers
        // always get a family name.
        return FontFamily.GenericSerif.Name;
    }
}
