namespace JalleDex.Core.Ck3
{
    /// <summary>Which way the displayed arms are taken, and why.</summary>
    public sealed record DisplayedArmsDecision(DisplayedArmsRoute Route, string Why);
}
