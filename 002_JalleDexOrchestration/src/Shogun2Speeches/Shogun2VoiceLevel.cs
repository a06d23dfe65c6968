/*
 * Normalizes interleaved mono or stereo float PCM in place. Both entry points validate the buffer
 * and then measure gated, K-weighted loudness with LoudnessGain. That method returns the amplitude
 * gain to the target loudness and the sample peak. Normalize applies that gain, with an extra
 * factor for commanders, either as a plain multiply or through ApplyLimiter when the peak would
 * pass the ceiling. NormalizeAdvisor moves only part of the way in decibels, may limit and add
 * makeup gain, and finally trims against the oversampled peak from TruePeak. A false return is
 * made before any sample is written.
 */
namespace JalleDex.Orchestration.Shogun2Speeches;

/// <summary>
/// ITU-R BS.1770-4 normalization of one cue's decoded PCM. Whole-cue gain cannot put
/// a consonant stop in the middle of a word: every sample is multiplied by the same number.
/// </summary>
internal static class Shogun2VoiceLevel
{
    /// <summary>Target integrated loudness, in LUFS.</summary>
    private const double TargetLoudness = -18.0;

    /// <summary>Extra gain applied to a commander's cue on top of the target.</summary>
    private const double CommanderGain = 1.5625;

    /// <summary>
    /// Used inverted to turn LUFS into mean-square energy: energy = 10^((L - Calibration) / 10).
    /// </summary>
    private const double Calibration = -0.691;
    /// <summary>
    /// Linear sample amplitude with full scale at 1.0. ApplyLimiter divides it by the gain to get a
    /// ceiling in pre-gain units.
    /// </summary>
    private const double PeakCeiling = 0.841;
    /// <summary>
    /// Linear ceiling for the oversampled peak, used only in NormalizeAdvisor's final trims.
    /// </summary>
    private const double AdvisorTruePeakCeiling = 0.87;

    /// <summary>
    /// Block energies at or below this are dropped by both gating passes.
    /// </summary>
    private static readonly double AbsoluteGate = Math.Pow(10.0, (-70.0 - Calibration) / 10.0);
    private static readonly double TargetEnergy = Math.Pow(10.0, (TargetLoudness - Calibration) / 10.0);

    /// <summary>
    /// Six decibels as a linear factor, about 1.995, added on top of the target gain for advisors.
    /// </summary>
    private static readonly double AdvisorEndpointGain = Math.Pow(10.0, 6.0 / 20.0);
    private const double AdvisorMaximumLoudness = -12.0;
    /// <summary>
    /// Raised to the percent fraction, so the makeup cap is 1.6 at 100% and about 1.265 at 50%.
    /// </summary>
    private const double AdvisorMaximumMakeup = 1.6;

    // BS.1770-4 Annex 2: two phases of the 4x oversampling filter; the other two are their mirrors.
    private static readonly double[] TruePeakPhase0 =
    [
        0.001708984375, 0.010986328125, -0.0196533203125, 0.033203125,
        -0.0594482421875, 0.1373291015625, 0.97216796875, -0.102294921875,
        0.047607421875, -0.026611328125, 0.014892578125, -0.00830078125,
    ];
    /// <summary>
    /// Must have the same length as TruePeakPhase0, because TruePeak indexes both arrays with taps
    /// bounded by TruePeakPhase0.Length.
    /// </summary>
    private static readonly double[] TruePeakPhase1 =
    [
        -0.0291748046875, 0.029296875, -0.0517578125, 0.089111328125,
        -0.16650390625, 0.465087890625, 0.77978515625, -0.2003173828125,
        0.1015625, -0.0582275390625, 0.0330810546875, -0.0189208984375,
    ];

    /// <summary>
    /// Multiplies every sample by one number so the channel stands at the target
    /// loudness. When that number would put a sample peak past the ceiling, the
    /// whole cue is multiplied by a slowly recovering limiter instead.
    /// </summary>
    internal static bool Normalize(float[] samples, int sampleRate, int channels, Shogun2PackKind kind)
    {
        // Nothing has been written yet, so false leaves the buffer as it was.
        if (!ValidPcm(samples, sampleRate, channels))
        {
            return false;
        }

        // 1.5625 is about +3.9 dB. It is applied before the peak test, so it can push a
        // commander's cue into the limiter.
        var gain = LoudnessGain(samples, sampleRate, channels, out var samplePeak)
            * (kind == Shogun2PackKind.Commander ? CommanderGain : 1.0);
        // Zero means non-finite samples or no block above the absolute gate, as with silence.
        if (gain <= 0)
        {
            return false;
        }

        // Example: with a peak of 0.5, a gain of 1.5 gives 0.75, which passes and is a plain
        // scale. A gain of 2 gives 1.0, which goes to the limiter.
        if (samplePeak * gain <= PeakCeiling)
        {
            Scale(samples, gain);
        }
        else
        {
            ApplyLimiter(samples, sampleRate, channels, gain);
        }

        return true;
    }

    /// <summary>
    /// Raises an advisor's channel by the given percent of the way, in decibels, toward
    /// the target plus the endpoint gain. Where a peak would pass the ceiling the cue is
    /// limited, made up for the loudness the limiter took, and kept under the true-peak ceiling.
    /// </summary>
    internal static bool NormalizeAdvisor(float[] samples, int sampleRate, int channels, int percent)
    {
        if (percent is < 1 or > 100 || !ValidPcm(samples, sampleRate, channels))
        {
            return false;
        }

        var sourceGain = LoudnessGain(samples, sampleRate, channels, out var samplePeak);
        if (sourceGain <= 0)
        {
            return false;
        }

        var fraction = percent / 100.0;
        // Raising the full gain to the fraction moves that fraction of the distance in dB.
        // Example: a sourceGain of 4 times 1.995 is about 7.98 (+18 dB), and at 50% this gives
        // about 2.83 (+9 dB).
        var targetGain = Math.Pow(sourceGain * AdvisorEndpointGain, fraction);
        // A target gain of 1 or less lowers the cue, so no limiting is needed; only the true-peak
        // cap can lower it further.
        if (targetGain <= 1 || samplePeak * targetGain <= PeakCeiling)
        {
            // The divisor is never zero here: a positive sourceGain needs a block above the gate,
            // hence a nonzero sample, and TruePeak starts from the sample peak. Example: a true
            // peak of 0.95 caps the gain at about 0.916.
            Scale(samples, Math.Min(targetGain, AdvisorTruePeakCeiling / TruePeak(samples, channels, samplePeak)));
            return true;
        }

        // The limiter first runs on a copy so the original stays available for a second pass with
        // makeup gain.
        var limited = (float[])samples.Clone();
        ApplyLimiter(limited, sampleRate, channels, targetGain);

        // This is the gain a cue sitting exactly at the intended level would still need. Comparing
        // the limited cue's gain to it shows how much loudness the limiter removed.
        var targetSourceRatio = sourceGain / targetGain;
        var limitedGain = LoudnessGain(limited, sampleRate, channels, out var limitedSamplePeak);
        var ratio = limitedGain / targetSourceRatio;
        // 1.012 is about 0.1 dB, so smaller losses are accepted as they are.
        if (ratio > 1.012)
        {
            // Squaring overshoots the measured loss. Example: a ratio of 1.1 gives a makeup of
            // 1.21, unless the percent-scaled cap is lower.
            var makeup = Math.Min(ratio * ratio, Math.Pow(AdvisorMaximumMakeup, fraction));
            // Limits the original again at the higher gain instead of scaling the copy, so the
            // extra gain is limited too. Loudness is then measured again.
            ApplyLimiter(samples, sampleRate, channels, targetGain * makeup);
            limitedGain = LoudnessGain(samples, sampleRate, channels, out limitedSamplePeak);
        }
        else
        {
            limited.CopyTo(samples, 0);
        }

        // Applied only when below 1. It pulls back a cue that ended up louder than intended or
        // whose true peak passes the ceiling, and it never raises the level.
        var scale = Math.Min(limitedGain / targetSourceRatio,
            AdvisorTruePeakCeiling / TruePeak(samples, channels, limitedSamplePeak));
        if (scale < 1)
        {
            Scale(samples, scale);
        }

        return true;
    }

    /// <summary>
    /// The length must be a whole number of frames. The lower rate bound keeps the 100 ms hop at
    /// 800 frames or more.
    /// </summary>
    private static bool ValidPcm(float[] samples, int sampleRate, int channels) =>
        samples.Length > 0 &&
        channels is 1 or 2 &&
        samples.Length % channels == 0 &&
        sampleRate is >= 8000 and <= 192000;

    private static void Scale(float[] samples, double gain)
    {
        for (var index = 0; index < samples.Length; index++)
        {
            samples[index] = (float)(samples[index] * gain);
        }
    }

    /// <summary>
    /// Runs the four filter phases at every alignment, including the partial overlaps at both ends,
    /// for each channel. It returns the largest magnitude found, which is never below the peak
    /// passed in.
    /// </summary>
    private static double TruePeak(float[] samples, int channels, double peak)
    {
        var frames = samples.Length / channels;
        for (var center = -(TruePeakPhase0.Length - 1); center < frames; center++)
        {
            var begin = Math.Max(0, -center);
            var end = Math.Min(TruePeakPhase0.Length, frames - center);
            for (var channel = 0; channel < channels; channel++)
            {
                double quarter = 0, half = 0, threeQuarter = 0, three = 0;
                for (var tap = begin; tap < end; tap++)
                {
                    var sample = samples[(center + tap) * channels + channel];
                    quarter += sample * TruePeakPhase0[tap];
                    half += sample * TruePeakPhase1[tap];
                    // ^(1 + tap) reads from the end, so tap 0 takes the last coefficient. The two
                    // reversed arrays give the other two phases.
                    threeQuarter += sample * TruePeakPhase1[^(1 + tap)];
                    three += sample * TruePeakPhase0[^(1 + tap)];
                }

                peak = Math.Max(peak, Math.Max(Math.Abs(quarter), Math.Abs(half)));
                peak = Math.Max(peak, Math.Max(Math.Abs(threeQuarter), Math.Abs(three)));
            }
        }

        return peak;
    }

    // Gain that brings the gated, K-weighted loudness to the target; also reports the sample peak.
    private static double LoudnessGain(float[] samples, int sampleRate, int channels, out double peak)
    {
        Span<Biquad> prefilter = stackalloc Biquad[2];
        Span<Biquad> rumble = stackalloc Biquad[2];
        prefilter.Fill(HeadShelf(sampleRate));
        rumble.Fill(RumbleFilter(sampleRate));

        var frames = samples.Length / channels;
        // Frames in 100 ms, rounded: 44100 Hz gives 4410, and 48000 Hz gives 4800.
        var hop = (sampleRate + 5) / 10;
        // One slot per complete hop. There is at least one slot so that a cue shorter than a hop
        // still has somewhere to put its energy.
        var squares = new double[Math.Max(1, frames / hop)];
        double energy = 0;
        var count = 0;
        var used = 0;
        peak = 0;
        for (var offset = 0; offset < samples.Length; offset += channels)
        {
            for (var channel = 0; channel < channels; channel++)
            {
                var sample = samples[offset + channel];
                if (!double.IsFinite(sample))
                {
                    // Both callers treat zero as failure.
                    return 0;
                }

                peak = Math.Max(peak, Math.Abs(sample));
                // Each channel keeps its own shelf and high-pass state. Channel energies are
                // summed with equal weight.
                var weighted = rumble[channel].Process(prefilter[channel].Process(sample));
                energy += weighted * weighted;
            }

            if (++used == hop)
            {
                squares[count++] = energy;
                energy = 0;
                used = 0;
            }
        }

        // count - 3 overlapping windows of four hops each. Example: 23 full hops give 20 blocks.
        // Any trailing partial hop is left out on this path.
        var blocks = Math.Max(1, count - 3);
        if (count < 4)
        {
            // A cue under 400 ms becomes one block: its mean square over all frames, including the
            // partial hop.
            squares[0] = (squares.Sum() + energy) / frames;
        }
        else
        {
            // A 400 ms block, stepped 100 ms.
            for (var index = 0; index < blocks; index++)
            {
                // Writes in place. Slot index reads only index to index + 3, so no overwritten
                // slot is read again.
                squares[index] = (squares[index]
                    + squares[index + 1]
                    + squares[index + 2]
                    + squares[index + 3]) / (4 * hop);
            }
        }

        var blocksHeard = squares.AsSpan(0, blocks);
        // The first pass averages blocks above the absolute gate. A tenth of that mean, -10 LU,
        // becomes the relative gate.
        var relativeGate = MeanAbove(blocksHeard, AbsoluteGate);
        if (relativeGate <= 0)
        {
            return 0;
        }

        // The second mean cannot be zero, because the loudest gated block is above a tenth of the
        // first mean. Example: a measured energy of a quarter of the target gives a gain of 2 (+6
        // dB).
        return Math.Sqrt(TargetEnergy / MeanAbove(blocksHeard, Math.Max(AbsoluteGate, relativeGate * 0.1)));
    }

    private static double MeanAbove(ReadOnlySpan<double> blocks, double threshold)
    {
        double sum = 0;
        var count = 0;
        foreach (var energy in blocks)
        {
            if (energy <= threshold)
            {
                continue;
            }

            sum += energy;
            count++;
        }

        return count == 0 ? 0 : sum / count;
    }

    private static void ApplyLimiter(float[] samples, int sampleRate, int channels, double targetGain)
    {
        // The limiter decides each frame's gain on the unscaled samples and only then multiplies
        // by targetGain. Example: with a targetGain of 2 the ceiling is 0.4205, and a frame peak
        // of 0.6 gets about 0.70, so the output lands at 0.841.
        var ceiling = PeakCeiling / targetGain;
        var frames = samples.Length / channels;
        // A backward pass ramps the gain down over 5 ms ahead of each peak; a forward
        // pass lets it recover with a 60 ms time constant. One gain per frame keeps the
        // stereo image.
        var next = new double[frames];
        var held = 1.0;
        // The step per frame by which the held gain may rise going backward. At 48 kHz it is about
        // 0.00417, so a full ramp takes 240 frames.
        var release = 1.0 / (sampleRate * 0.005);
        for (var frame = frames - 1; frame >= 0; frame--)
        {
            var peak = Math.Abs(samples[frame * channels]);
            if (channels == 2)
            {
                peak = Math.Max(peak, Math.Abs(samples[frame * channels + 1]));
            }

            var wanted = peak > ceiling ? ceiling / peak : 1.0;
            // Taking the minimum makes the gain fall linearly in the frames before a peak rather
            // than jumping at the peak itself.
            held = Math.Min(wanted, held + release);
            next[frame] = held;
        }

        // The per-frame coefficient for a 60 ms exponential recovery: about 0.99965 at 48 kHz.
        var recovery = Math.Exp(-1.0 / (sampleRate * 0.06));
        var gain = next[0];
        for (var frame = 0; frame < frames; frame++)
        {
            // The gain drops at once to the pre-ramped value but climbs back toward 1 only by the
            // recovery coefficient.
            gain = Math.Min(next[frame], 1.0 - (1.0 - gain) * recovery);
            var scale = targetGain * gain;
            var offset = frame * channels;
            for (var channel = 0; channel < channels; channel++)
            {
                samples[offset + channel] = (float)(samples[offset + channel] * scale);
            }
        }
    }

    // BS.1770 K-weighting, bilinear transform at K = tan(pi * fc / fs).
    private static Biquad HeadShelf(int sampleRate)
    {
        // Prewarping depends on the sample rate, so the filter coefficients are rebuilt for each
        // rate.
        var k = Math.Tan(Math.PI * 1681.974450955533 / sampleRate);
        var k2 = k * k;
        var denominator = 1.0 + k / 0.7071752369554196 + k2;
        var emphasis = Math.Pow(10.0, 3.999843853973347 / 20.0);
        var shelf = Math.Pow(emphasis, 0.4996667741545416);
        return new Biquad(
            (emphasis + shelf * k / 0.7071752369554196 + k2) / denominator,
            2.0 * (k2 - emphasis) / denominator,
            (emphasis - shelf * k / 0.7071752369554196 + k2) / denominator,
            2.0 * (k2 - 1.0) / denominator,
            (1.0 - k / 0.7071752369554196 + k2) / denominator);
    }

    private static Biquad RumbleFilter(int sampleRate)
    {
        var k = Math.Tan(Math.PI * 38.13547087602444 / sampleRate);
        var k2 = k * k;
        var denominator = 1.0 + k / 0.5003270373238773 + k2;
        return new Biquad(1.0, -2.0, 1.0,
            2.0 * (k2 - 1.0) / denominator,
            (1.0 - k / 0.5003270373238773 + k2) / denominator);
    }

    /// <summary>
    /// A mutable struct kept in a Span. Process is called through the Span's ref indexer, so the
    /// delay state carries from one sample to the next.
    /// </summary>
    private struct Biquad(double b0, double b1, double b2, double a1, double a2)
    {
        private double delay1, delay2;

        internal double Process(double input)
        {
            // Transposed direct form II: two delay values hold the filter's whole memory.
            var output = b0 * input + delay1;
            delay1 = b1 * input - a1 * output + delay2;
            delay2 = b2 * input - a2 * output;
            return output;
        }
    }
}
