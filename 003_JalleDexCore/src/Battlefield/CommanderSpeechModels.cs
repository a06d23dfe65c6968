/*
 * Immutable record types hold commander speech data: a selection whose fields are all optional, an
 * audio recording tied to a voice and source, and a library that bundles voices, passages,
 * recordings and a string-to-string culture family map. The library also exposes one shared empty
 * instance.
 */
using System;
using System.Collections.Generic;

namespace JalleDex.Core.Battlefield;

/// <summary>
/// Every parameter defaults to null, so new CommanderSpeechSelection() yields a selection with no
/// values set.
/// </summary>
public sealed record CommanderSpeechSelection(
    string? CultureFamily = null,
    IReadOnlyList<string>? CultureFamilies = null,
    string? Quality = null,
    string? Role = null,
    string? Ground = null,
    int? WallLevel = null,
    int? Breaches = null,
    string? Odds = null,
    IReadOnlyList<string>? PersonalityThemesAny = null
);

/// <summary>
/// PlaybackEligible is false unless a caller passes true.
/// </summary>
public sealed record CommanderSpeechRecording(
    string VoiceId,
    string SourceId,
    string AudioPath,
    float DurationSeconds,
    bool PlaybackEligible = false
);

public sealed record CommanderSpeechLibrary(
    IReadOnlyList<CommanderSpeechVoice> Voices,
    IReadOnlyList<CommanderSpeechPassage> Passages,
    IReadOnlyList<CommanderSpeechRecording> Recordings,
    IReadOnlyDictionary<string, string> CultureFamilies
)
{
    /// <summary>
    /// One static instance is built once, with zero-length arrays and an empty dictionary, and
    /// every access returns that same object.
    /// </summary>
    public static CommanderSpeechLibrary Empty { get; } = new(
        Array.Empty<CommanderSpeechVoice>(),
        Array.Empty<CommanderSpeechPassage>(),
        Array.Empty<CommanderSpeechRecording>(),
        new Dictionary<string, string>());
}
