using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalleDex.Core.Contract;

/// <summary>The JSON form of the request and result files: camelCase names and enum words, nulls left out.</summary>
public static class ContractJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Request(BattleRequest request) => JsonSerializer.Serialize(request, Options);

    /// <summary>Parses <paramref name="json"/>; on failure <paramref name="problem"/> names <paramref name="source"/> and the fault.</summary>
    public static bool TryParse<T>(string json, string source, out T? value, out string problem) where T : class
    {
        try
        {
            value = JsonSerializer.Deserialize<T>(json, Options);
            problem = value is null ? source + " holds no " + typeof(T).Name : string.Empty;
            return value is not null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            value = null;
            problem = source + " is not a readable " + typeof(T).Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>Reads the file at <paramref name="path"/>; leaves <paramref name="result"/> as it was on failure.</summary>
    public static bool TryRead<T>(string path, ref T? result, ref string? problem) where T : class
    {
        string json;
        try { json = File.ReadAllText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            problem = path + " could not be read: " + ex.Message;
            return false;
        }
        if (!TryParse<T>(json, path, out var parsed, out var why))
        {
            problem = why;
            return false;
        }
        result = parsed;
        return true;
    }
}
