namespace JalleDex.Ck3;

/// <summary>
/// A typed variable an event carries.
/// </summary>
/// <param name="Name">The variable's name.</param>
/// <param name="Key">The variable's key.</param>
/// <param name="Type">The game's variable type tag.</param>
/// <param name="Payload">The value as the game stores it.</param>
/// <param name="Named">What the value resolves to as text, or empty.</param>
public sealed record Ck3EventVariable(string Name, int Key, int Type, long Payload, string Named);
