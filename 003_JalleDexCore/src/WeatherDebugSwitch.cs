using System.Collections.Generic;
using System.IO;

namespace JalleDex.Core;

/// <summary>
/// The builder's on-off for the weather picker in a field battle and a
/// siege: the file <c>weather-debug.on</c> in the exchange folder turns
/// it on, deleting it turns it off.
/// </summary>
public static class WeatherDebugSwitch
{
    /// <summary>The marker file's name inside the exchange folder.</summary>
    public const string FileName = "weather-debug.on";

    /// <summary>Where the marker file is in the given exchange folder.</summary>
    public static string PathIn(string exchangeDirectory) =>
        Path.Combine(exchangeDirectory, FileName);

    /// <summary>Whether the marker file is in the given exchange folder.</summary>
    public static bool IsOn(string exchangeDirectory) => MarkerFile.IsOn(PathIn(exchangeDirectory));

    /// <summary>
    /// Sets the switch in the given folder and returns what the marker
    /// file reports for the change.
    /// </summary>
    public static string Set(string exchangeDirectory, bool on)
    {
        // The note is what a person reads on opening the marker file, and it names the picker's
        // keys, so it has to change when they do. Set and IsOn both go through PathIn, so the
        // folder and file name are decided in one place only.
        return MarkerFile.Set(PathIn(exchangeDirectory), on, "While this file is here, JalleDex's field battles and sieges show the weather picker: Ctrl+Page Down and Ctrl+Page Up step through every rain, snow and light.\n");
    }

    /// <summary>
    /// What the builder's keys cycle through: a clear day, snow of rising
    /// strength, rain, the heavy-rain light with no rain set, heavy rain
    /// and a rain storm.
    /// </summary>
    public static IReadOnlyList<Look> Looks { get; } =
    [
        new("clear noon, the control", "TOD_12_00_SemiCloudy", 0, 0),
        new("snow, overcast (a mild winter)", "TOD_12_00_Overcast", 0, 0.85f),
        new("heavy snow, overcast (a normal winter)", "TOD_12_00_Overcast", 0, 0.9f),
        new("blizzard, overcast", "TOD_12_00_Overcast", 0, 1),
        new("blizzard, foggy (a harsh winter)", "TOD_06_00_Foggy", 0, 1),
        new("rain, overcast (a wet month)", "TOD_12_00_Overcast", 0.9f, 0),
        new("the heavy-rain light alone, no rain set", "TOD_12_00_HeavyRain", 0, 0),
        new("heavy rain (the rainy season)", "TOD_12_00_HeavyRain", 1, 0),
        new("rain storm", "TOD_photo_10_00_rain_storm", 1, 0),
    ];

    /// <summary>
    /// One look to ask for: its name, the atmosphere it puts on, and how
    /// hard each kind of weather is drawn.
    /// </summary>
    public sealed record Look(string Name, string Atmosphere, float Rain, float Snow);
}
