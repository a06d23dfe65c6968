using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalleDex.Ck3;

/// <summary>
/// What one recognition produced: every value of the fixed set, taken together from one
/// module build, written to a file on disk.
///
/// Recording separates the cost of reading the game from the cost of rendering: a renderer
/// reads the file and never reads the game.
///
/// Deliberately not two documents: the same build's values must not be able to come apart.
/// What is here is everything the recognition produced -- the scalars as absolute addresses,
/// the captured regions, and what the Archery state object holds, where that object still answered.
/// </summary>
public sealed record Ck3ReadCapture(
    string Build,
    long ModuleBase,
    string CapturedUtc,
    IReadOnlyDictionary<int, long> Characters,
    IReadOnlyList<Ck3CapturedRegion> Regions)
{
    /// <summary>
    /// The Archery state object, where one was live at capture time. Captures without it
    /// leave it out of the JSON, hence the property and not the constructor.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Ck3TournamentArcheryReading? Archery { get; init; }

    /// <summary>
    /// One shared instance, because System.Text.Json caches type metadata per options object;
    /// reading and writing use the same settings so a saved file loads back.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// Integer character keys are written as JSON property-name strings and parsed back to integers
    /// on load.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// The JSON literal null deserializes to null and is rejected here; malformed text throws
    /// JsonException instead.
    /// </summary>
    public static Ck3ReadCapture FromJson(string json)
        => JsonSerializer.Deserialize<Ck3ReadCapture>(json, Options)
            ?? throw new ArgumentException("the text is not a capture", nameof(json));
}
