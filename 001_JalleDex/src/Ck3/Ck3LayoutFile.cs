using System.Text.Json;
using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>Layouts an operator adds or replaces, kept as a JSON array in the data folder.</summary>
public static class Ck3LayoutFile
{
    public static string DefaultPath => JalleDexPaths.File("ck3-layouts.json");

    /// <summary>The layouts in the file, none when there is no file.</summary>
    public static IReadOnlyList<Ck3Layout> Load(string? path = null)
    {
        path ??= DefaultPath;
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<Ck3Layout>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception e) when (e is JsonException or IOException or NotSupportedException)
        {
            throw new Ck3LayoutFileException($"{path} could not be read: {e.Message}", e);
        }
    }
}
