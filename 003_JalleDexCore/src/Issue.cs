namespace JalleDex.Core;

/// <summary>
/// A line the mod shows — how serious it is, where it is, and what it
/// says.
/// </summary>
/// <param name="Severity">How serious it is.</param>
/// <param name="LineNumber">The line it is about, 1-based; zero means no line.</param>
/// <param name="Message">What is worth telling the player.</param>
public sealed record Issue(IssueSeverity Severity, int LineNumber, string Message)
{
    /// <summary>
    /// Only a positive line number is shown. Zero or less prints just the severity and message.
    /// </summary>
    public override string ToString()
        => LineNumber > 0
            ? $"{Severity} (line {LineNumber}): {Message}"
            : $"{Severity}: {Message}";
}
