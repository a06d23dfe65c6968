namespace JalleDex.Core.Battlefield;

/// <summary>
/// One cut of the intro's camera: where it stands and where it looks, at a moment in the film (both
/// in Chronicle's units and seconds). A hard cut is two frames on the same instant in different
/// places.
/// </summary>
/// <param name="Time">Seconds into the film this frame holds at.</param>
/// <param name="Position">Where the camera stands.</param>
/// <param name="Target">Where it looks.</param>
/// <param name="Shot">The current shot's kind label.</param>
/// <param name="Cut">A hard cut: no blend into the previous frame.</param>
public sealed record IntroKey(double Time, IntroPoint Position, IntroPoint Target, string Shot, bool Cut = false);

/// <summary>
/// One title card: a kind, its timings in seconds, its alpha faded on and off.
/// </summary>
/// <param name="Kind">The card's kind label.</param>
/// <param name="In">Seconds in.</param>
/// <param name="Full">Seconds at full alpha.</param>
/// <param name="Fade">Seconds its alpha begins to leave.</param>
/// <param name="Out">Seconds out.</param>
public sealed record IntroCaption(
    string Kind,
    double In,
    double Full,
    double Fade,
    double Out)
{
    /// <summary>
    /// Kind labels. Title heads IntroPictures.Cards.
    /// </summary>
    public const string Title = "title";
    public const string Date = "date";
    public const string War = "war";
    public const string Muster = "muster";
    public const string Yours = "yours";
    public const string Theirs = "theirs";
    public const string Duel = "duel";

    /// <summary>The caption's alpha now, zero when out.</summary>
    /// <param name="time">Seconds into the overlay.</param>
    /// <returns>The card's alpha, zero outside its window.</returns>
    public double Alpha(double time)
    {
        // Both ends are exclusive, and a window with Out at or before In always gives zero.
        if (time <= In || time >= Out)
        {
            return 0.0;
        }

        // This is reached only when Full is past In, so it never divides by zero. For example,
        // In=1, Full=3 and time=2 give Smooth(0.5).
        if (time < Full)
        {
            return IntroShots.Smooth((time - In) / (Full - In));
        }

        // From Full through Fade inclusive, the alpha is exactly 1.
        if (time <= Fade)
        {
            return 1.0;
        }

        // Here Fade < time < Out, so the ratio falls from 1 to 0. For example, Fade=5, Out=7 and
        // time=6 give Smooth(0.5).
        return IntroShots.Smooth((Out - time) / (Out - Fade));
    }
}
