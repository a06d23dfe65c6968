namespace JalleDex.Host;

// Whether starting a game worked, and the message that says what happened.
internal sealed record StartOutcome(bool Started, string Message);
