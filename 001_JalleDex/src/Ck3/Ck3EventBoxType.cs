namespace JalleDex.Ck3;

/// <summary>The kinds of box a pending event is shown in, as <see cref="Ck3PendingEvent.Type"/> holds them.</summary>
public static class Ck3EventBoxType
{
    /// <summary>An event shown to one character in its own full window, as a contest's pivotal events are.</summary>
    public const int Character = 2;
}
