using NLayer;

namespace JalleDex.Orchestration.Shogun2Speeches;

internal static partial class Shogun2VoiceWave
{
    /// <summary>
    /// Decodes <paramref name="mp3"/>, brings it to its level (an advisor's at <paramref name="percent"/> when
    /// that is 1 to 100) and writes it as 16-bit PCM WAV; false, writing nothing, when it does not decode or level.
    /// </summary>
    private static bool Write(byte[] mp3, string path, Shogun2PackKind kind, int percent)
    {
        float[] samples;
        int rate, channels;
        try
        {
            using var file = new MpegFile(new MemoryStream(mp3, false));
            rate = file.SampleRate;
            channels = file.Channels;
            var read = new List<float>();
            var buffer = new float[16384];
            int n;
            while ((n = file.ReadSamples(buffer, 0, buffer.Length)) > 0)
                read.AddRange(buffer.Take(n));
            samples = read.ToArray();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or ArgumentException or IndexOutOfRangeException
            or InvalidOperationException or NullReferenceException)
        {
            return false;
        }
        bool levelled = percent > 0
            ? Shogun2VoiceLevel.NormalizeAdvisor(samples, rate, channels, percent)
            : Shogun2VoiceLevel.Normalize(samples, rate, channels, kind);
        if (!levelled) return false;

        using var output = new BinaryWriter(File.Create(path));
        int bytes = samples.Length * 2;
        output.Write("RIFF"u8.ToArray());
        output.Write(36 + bytes);
        output.Write("WAVEfmt "u8.ToArray());
        output.Write(16);
        output.Write((short)1);
        output.Write((short)channels);
        output.Write(rate);
        output.Write(rate * channels * 2);
        output.Write((short)(channels * 2));
        output.Write((short)16);
        output.Write("data"u8.ToArray());
        output.Write(bytes);
        foreach (float sample in samples)
            output.Write((short)Math.Round(Math.Max(-1f, Math.Min(1f, sample)) * short.MaxValue));
        return true;
    }
}
