namespace JalleDex.Orchestration;

/// <summary>
/// One unit in a chronicled battle: a named division of a side and its share of
/// the column.
/// </summary>
public sealed record ChronicleUnit(string Name, int Men, int? Died);

/// <summary>
/// One line of a speech the player's fighter is credited with. Hurts marks a
/// line aimed at a living man; Aside a confidence or a chronicler's note that
/// no living man hears.
/// </summary>
public sealed record ChronicleSpeechLine(string Text, bool Hurts = false, bool Aside = false);
