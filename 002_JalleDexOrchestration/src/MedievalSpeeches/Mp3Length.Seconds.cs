namespace JalleDex.Orchestration.MedievalSpeeches;

public static partial class Mp3Length
{
    /// <summary>How long an MP3 plays: its Layer III frames counted from the header on, each frame's samples at its rate.</summary>
    public static float Seconds(byte[] mp3)
    {
        int at = 0;
        // An ID3v2 tag in front is skipped: ten bytes of header, then its size in four 7-bit bytes.
        if (mp3.Length >= 10 && mp3[0] == 'I' && mp3[1] == 'D' && mp3[2] == '3')
            at = 10 + (mp3[6] << 21 | mp3[7] << 14 | mp3[8] << 7 | mp3[9]);
        double seconds = 0;
        while (at + 4 <= mp3.Length)
        {
            if (mp3[at] != 0xFF || (mp3[at + 1] & 0xE0) != 0xE0) { at++; continue; }
            int version = (mp3[at + 1] >> 3) & 3;             // 3: MPEG 1, 2: MPEG 2, 0: MPEG 2.5
            int layer = (mp3[at + 1] >> 1) & 3;               // 1: Layer III
            int bitrateIndex = mp3[at + 2] >> 4, rateIndex = (mp3[at + 2] >> 2) & 3, padding = (mp3[at + 2] >> 1) & 1;
            if (version == 1 || layer != 1) { at++; continue; }
            int row = version == 3 ? 0 : 1;
            int bitrate = Bitrates[row, bitrateIndex] * 1000;
            int rate = SampleRates[version == 3 ? 0 : version == 2 ? 1 : 2, rateIndex];
            if (bitrate == 0 || rate == 0) { at++; continue; }
            int samples = version == 3 ? 1152 : 576;
            int length = samples / 8 * bitrate / rate + padding;
            seconds += (double)samples / rate;
            at += Math.Max(1, length);
        }
        return (float)seconds;
    }
}
