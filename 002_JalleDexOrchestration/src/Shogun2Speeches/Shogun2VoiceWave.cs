namespace JalleDex.Orchestration.Shogun2Speeches;

/// <summary>
/// Decodes an MP3 cue and writes it at a normalized level.
/// </summary>
internal static partial class Shogun2VoiceWave
{
    internal static void WriteIfDecodable(byte[] mp3, string path, Shogun2PackKind kind) =>
        Write(mp3, path, kind, 0);

    /// <summary>
    /// An out-of-range percent returns false without calling Write.
    /// </summary>
    internal static bool WriteAdvisor(byte[] mp3, string path, int percent) =>
        percent is >= 1 and <= 100 && Write(mp3, path, Shogun2PackKind.Advisor, percent);
}
