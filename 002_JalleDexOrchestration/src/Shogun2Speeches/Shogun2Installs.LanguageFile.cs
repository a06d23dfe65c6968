namespace JalleDex.Orchestration.Shogun2Speeches;

public static partial class Shogun2Installs
{
    /// <summary>The locale the game's data/language.txt names ("EN", "FR"...), or null when there is none to read.</summary>
    static string? LanguageFile(string data)
    {
        try
        {
            string file = Path.Combine(data, "language.txt");
            if (!File.Exists(file)) return null;
            string? locale = File.ReadAllLines(file).Select(line => line.Trim().Trim('\uFEFF')).FirstOrDefault(line => line.Length > 0);
            return string.IsNullOrEmpty(locale) ? null : locale;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
}
