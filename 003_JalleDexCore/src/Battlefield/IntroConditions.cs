/*
 * Builds the localized time-of-day and weather caption for a battle intro, and its opacity over
 * time. WeatherOf first tests the rain and snow densities. Only when both are valid and zero does
 * it read the sky type from the atmosphere name. Alpha times this caption from each "date"
 * caption, so it appears after that caption settles and fades out with it.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using JalleDex.Core.Contract;
using JalleDex.Core.Localization;

namespace JalleDex.Core.Battlefield;

public static class IntroConditions
{
    /// <summary>
    /// Seconds after a date caption becomes fully visible before this caption starts fading in.
    /// </summary>
    public const double DelaySeconds = 1.0;
    /// <summary>
    /// The fade-in is cut short if the date caption begins fading first.
    /// </summary>
    public const double FadeInSeconds = 0.6;
    public static string At(BattleRequest? request, double? rain, double? snow, string? appliedAtmosphere = null)
        => At(request, WeatherOf(rain, snow, appliedAtmosphere));
    public static string At(BattleRequest? request, IntroConditionsWeather weather)
    {
        // A null request gives an empty caption.
        if (request is null) return string.Empty;
        var text = BattleText.For(request.PresentationLanguage());
        // The time of day is shown only for scenes with a random time of day.
        string? when = request.Scene is { RandomTimeOfDay: true } scene ? text.Literal(Daytime(scene.TimeOfDay)) : string.Empty;
        string? what = text.Literal(weather switch
        {
            IntroConditionsWeather.Clear => "clear",
            IntroConditionsWeather.PartlyCloudy => "partly cloudy",
            IntroConditionsWeather.Cloudy => "cloudy",
            IntroConditionsWeather.Foggy => "foggy",
            IntroConditionsWeather.Rain => "rain",
            IntroConditionsWeather.Snow => "snow",
            _ => string.Empty,
        });
        // Weather alone gets its first letter upper-cased, time alone is used as is, and both are
        // joined through the localized "{when}, {what}" pattern.
        return when.Length == 0 ? what.Length == 0 ? what : char.ToUpperInvariant(what[0]) + what.Substring(1) : what.Length == 0 ? when : text.Interpolated($"{when}, {what}");
    }
    public static IntroConditionsWeather WeatherOf(double? rain, double? snow, string? appliedAtmosphere = null)
    {
        // Snow is tested before rain, so rain 0.3 with snow 0.5 gives Snow.
        if (Density(snow) && snow!.Value > 0) return IntroConditionsWeather.Snow;
        if (Density(rain) && rain!.Value > 0) return IntroConditionsWeather.Rain;
        // With rain 0 and snow null, neither test above passes, so the result is Unknown.
        if (!Density(rain) || !Density(snow)) return IntroConditionsWeather.Unknown;
        var parts = appliedAtmosphere?.Trim().Split('_');
        // The name must be "TOD_hour_minute_kind" with hour 0–23 and minute 0–59, as in
        // "TOD_12_30_Overcast", which gives Cloudy. NumberStyles.None rejects signs and spaces.
        if (parts is not { Length: 4 } || parts[0] != "TOD" || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var hour) || hour < 0 || hour >= 24 || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var minute) || minute < 0 || minute >= 60) return IntroConditionsWeather.Unknown;
        return parts[3] switch
        {
            "Clear" => IntroConditionsWeather.Clear,
            "SemiCloudy" => IntroConditionsWeather.PartlyCloudy,
            "Overcast" => IntroConditionsWeather.Cloudy,
            "Foggy" => IntroConditionsWeather.Foggy,
            _ => IntroConditionsWeather.Unknown,
        };
    }
    /// <summary>
    /// Returns the highest opacity over all usable date captions, or 0 if there are none.
    /// </summary>
    public static double Alpha(IntroFlight? flight, double time)
    {
        if (flight?.Captions is null || !Finite(time)) return 0;
        double result = 0;
        foreach (var caption in flight.Captions)
        {
            // A date caption is used only if its times are finite and ordered In ≤ Full ≤ Fade <
            // Out.
            if (caption.Kind != "date" || !Finite(caption.In) || !Finite(caption.Full) || !Finite(caption.Fade) || !Finite(caption.Out) || caption.In > caption.Full || caption.Full > caption.Fade || caption.Fade >= caption.Out) continue;
            var begin = caption.Full + DelaySeconds;
            // Full 2 and Fade 4 give begin 3 and visible 3.6. With Fade 3 the window is empty and
            // the caption is skipped.
            var visible = Math.Min(begin + FadeInSeconds, caption.Fade);
            if (visible <= begin) continue;
            result = Math.Max(result, new IntroCaption("conditions", begin, visible, caption.Fade, caption.Out).Alpha(time));
        }
        return result;
    }
    /// <summary>
    /// Only the exact hours 6, 12, 15, 18 and 22 have a label.
    /// </summary>
    private static string Daytime(float? hour) => hour switch
    {
        6 => "Morning",
        12 => "Noon",
        15 => "Afternoon",
        18 => "Evening",
        22 => "Night",
        _ => string.Empty,
    };
    private static bool Density(double? value) => value is >= 0 and <= 1 && Finite(value.Value);
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
