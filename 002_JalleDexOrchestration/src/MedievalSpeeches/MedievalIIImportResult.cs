using System.Collections.Generic;

namespace JalleDex.Orchestration.MedievalSpeeches;

/// <summary>What one import left on disk.</summary>
public sealed record MedievalIIImportResult(
    string Folder,        // the library
    int Wanted,           // the distinct names the game defines, the denominator
    int Words,            // how many of them now carry their own text
    int Voiced,           // and how many have audio
    long Bytes,           // the audio those files come to
    IReadOnlyList<(string Culture, int Words, int Voiced)> Accents, // and the same again by the voice each is spoken in
    int GainSteps = 0,
    int Raised = 0,
    int Quiet = 0,
    string? WhyQuiet = null)

{
    /// <summary>
    /// Every line the game defines carries its own words and its own audio.
    /// </summary>
    public bool Complete => Wanted > 0 && Words == Wanted && Voiced == Wanted;

    /// <summary>One line said how many were wanted and how many were got that.</summary>
    public string Summary => $"{Words} of {Wanted} lines with words, {Voiced} with audio " +
                             $"({Bytes / 1024 / 1024} MB)";
}
