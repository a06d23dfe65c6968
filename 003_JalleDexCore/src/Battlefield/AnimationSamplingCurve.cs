/*
 * Turns an agent's squared distance into the seconds between animation samples, so near agents are
 * sampled often and far ones slowly. A Parameters value holds three checked coefficients, taken
 * from one of two fixed presets or built by Custom from a wanted far interval. IntervalSeconds
 * applies them as n / (FarFrequency·n + 10000), with n = DistanceSquaredScale·distance² +
 * NumeratorBias. As distance grows the result rises towards 1 / FarFrequency, and it is then
 * multiplied by the scene scale.
 */
using System;

namespace JalleDex.Core.Battlefield
{
    public static class AnimationSamplingCurve
    {
        public const int DefaultFarIntervalMilliseconds = 350;
        public const int MinimumFarIntervalMilliseconds = 100;
        public const int MaximumFarIntervalMilliseconds = 500;
        public const float FixedDenominatorBias = 10000f;

        public static Parameters StockHigh => new Parameters(0.32f, 79.36508f, 18f);
        public static Parameters StockLow => new Parameters(0.75f, 200f, 10f);

        /// <summary>
        /// FarFrequency is samples per second at long range: 350 ms gives 1000/350 ≈ 2.86, so the
        /// far interval tends to 0.35 s. Values outside 100–500 ms throw.
        /// </summary>
        public static Parameters Custom(int farIntervalMilliseconds, bool lowQuality = false)
        {
            if (farIntervalMilliseconds < MinimumFarIntervalMilliseconds ||
                farIntervalMilliseconds > MaximumFarIntervalMilliseconds)
            {
                throw new ArgumentOutOfRangeException(nameof(farIntervalMilliseconds));
            }

            return new Parameters(
                lowQuality ? 0.14f : 0.04f,
                lowQuality ? 200f : 160f,
                1000f / farIntervalMilliseconds);
        }

        public static float IntervalSeconds(float distanceSquared, Parameters parameters, float sceneScale = 1f)
        {
            // A NaN or +Infinity interval would poison the agents' sampling, so non-finite or negative inputs are refused.
            if (!Finite(distanceSquared) || distanceSquared < 0f || !Finite(sceneScale) || sceneScale <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(distanceSquared));
            }
            // A default(Parameters) skips the constructor's checks and has all three coefficients
            // zero, so they are tested again here.
            if (parameters.DistanceSquaredScale <= 0f || parameters.NumeratorBias <= 0f ||
                parameters.FarFrequency <= 0f)
            {
                throw new ArgumentException("The visual sampling coefficients are uninitialized.", nameof(parameters));
            }

            // Worked in double: with Custom(350) at distance 0, n = 160 and the result is 160 /
            // (2.86·160 + 10000) ≈ 0.015 s.
            double numerator = (double)parameters.DistanceSquaredScale * distanceSquared + parameters.NumeratorBias;
            double duration = numerator / (parameters.FarFrequency * numerator + FixedDenominatorBias);
            return (float)(duration * sceneScale);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public readonly struct Parameters
        {
            public float DistanceSquaredScale { get; }
            public float NumeratorBias { get; }
            public float FarFrequency { get; }

            public Parameters(float distanceSquaredScale, float numeratorBias, float farFrequency)
            {
                if (!Finite(distanceSquaredScale) || distanceSquaredScale <= 0f ||
                    !Finite(numeratorBias) || numeratorBias <= 0f ||
                    !Finite(farFrequency) || farFrequency <= 0f)
                {
                    throw new ArgumentOutOfRangeException(nameof(distanceSquaredScale));
                }

                DistanceSquaredScale = distanceSquaredScale;
                NumeratorBias = numeratorBias;
                FarFrequency = farFrequency;
            }
        }
    }
}
