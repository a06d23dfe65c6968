namespace JalleDex.Core.Battlefield;

/// <summary>The exact committed root-corpus line selected on the CK3 side for later orchestration.</summary>
public sealed record Shogun2SpeechLine(string Id, string Text, float DurationSeconds, string AudioPath);
