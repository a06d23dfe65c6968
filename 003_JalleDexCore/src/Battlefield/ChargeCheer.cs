namespace JalleDex.Core.Battlefield;

/// <summary>
/// How the cheer behaves after the game tells a side to charge: the full crowd of
/// <see cref="CommanderSpeechPresentation.FinalLineCrowd"/> at first, a thinner tail after it, and
/// silence once the tail is over.
/// </summary>
public static class ChargeCheer
{
    /// <summary>How long after the click the cheer keeps its full body before the tail.</summary>
    public const float FullSeconds = 6f;

    /// <summary>How long after the full body the tail lasts.</summary>
    public const float TailSeconds = 2f;

    /// <summary>
    /// The crowd, that many seconds after the click that started the charge. Null once the cheer is
    /// over, and for a negative or unknown time.
    /// </summary>
    public static CrowdPulse? At(float secondsSinceTheOrder)
    {
        // A NaN time fails every comparison below, so it is turned away here along with negative
        // times.
        if (float.IsNaN(secondsSinceTheOrder) || secondsSinceTheOrder < 0f)
        {
            return null;
        }
        if (secondsSinceTheOrder < FullSeconds)
        {
            return CommanderSpeechPresentation.FinalLineCrowd;
        }
        // The end is exclusive: at 7 s the tail plays, and at 8 s (6 + 2) the answer is null.
        return secondsSinceTheOrder < FullSeconds + TailSeconds ? Tail : null;
    }

    /// <summary>
    /// The tail: four voices about seven-tenths of a second apart.
    /// </summary>
    public static readonly CrowdPulse Tail = CommanderSpeechPresentation.FinalLineCrowd with
    {
        Voices = 4,
        IntervalSeconds = 8f / 11f,
    };
}
