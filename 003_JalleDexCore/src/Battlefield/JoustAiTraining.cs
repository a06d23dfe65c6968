using System;
using JalleDex.Core.Contract;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// The training slider for the built-in King's Blade: how far its aim and
    /// strike timing move from the game's native behaviour toward the trained one.
    /// </summary>
    public static class JoustAiTraining
    {
        /// <summary>No training: the native King's Blade.</summary>
        public const int Minimum = 0;

        /// <summary>Fully trained.</summary>
        public const int Maximum = 100;
        /// <summary>
        /// Also the point where ForRider switches from the lower formula to the upper one.
        /// </summary>
        public const int Default = 50;

        /// <summary>The largest timing error, reached with no training.</summary>
        public const float NoviceTimingError = 0.3f;

        /// <summary>An absent value is <see cref="Default" />; any value is clamped
        ///  to [<see cref="Minimum" />; <see cref="Maximum" />].</summary>
        public static int Resolve(int? value) =>
            Math.Max(Minimum, Math.Min(Maximum, value ?? Default));

        /// <summary>
        /// An absent value resolves to Default, so null counts as on.
        /// </summary>
        public static bool Enabled(int? value) => Resolve(value) > 0;

        /// <summary>
        /// From 0 to 1. For example, 50 gives 0.5.
        /// </summary>
        public static float Strength(int? value) => Resolve(value) / (float)Maximum;

        /// <summary>Training applies to the built-in King's Blade only.</summary>
        public static bool Available(BattleAiChoice choice) =>
            BattleAi.IsJalleDex(choice);

        /// <summary>The slider for one rider, scaled by prowess: none where the AI is
        ///  not the King's Blade or the slider is off. Up to the default it is the
        ///  rider's prowess share scaled with the slider; above it, it rises toward
        ///  twice the square root of that share.</summary>
        public static int ForRider(int? slider, int? prowess,
            BattleAiChoice battleAi = BattleAiChoice.JalleDex)
        {
            // Any AI other than the King's Blade gets no training, whatever the slider says.
            if (!Available(battleAi)) return Minimum;
            int value = Resolve(slider);
            if (value == Minimum) return Minimum;
            // Prowess 10 or less gives 0 and 50 or more gives 1. Absent prowess gives 0.
            double own = Math.Max(0, Math.Min(1, ((prowess ?? 0) - 10) / 40.0));
            // 2√own is never below own on [0, 1], so the share never falls above Default. At
            // prowess 20 or more, top is 1.
            double top = Math.Min(1, 2 * Math.Sqrt(own));
            double share = value <= Default
                ? own * value / Default
                : own + (top - own) * (value - Default) / Default;
            // Example, prowess 20: own is 0.25. Slider 25 gives 12.5, which rounds to 13. Slider
            // 75 gives 0.625, which rounds to 63. Slider 100 gives 100.
            return (int)Math.Round(share * 100, MidpointRounding.AwayFromZero);
        }

        /// <summary>One rider's timing error: the game's own at full training,
        ///  blended toward three times its zero-skill error as training drops.</summary>
        public static float TimingError(int skill, float unit, int? training)
        {
            int value = Resolve(training);
            if (value == Minimum) return 0;
            float native = JoustStrike.TimingError(skill, unit);
            if (value == Maximum) return native;
            float floor = JoustStrike.TimingError(0, unit) * 3;
            // At 50 the result sits halfway between the two. With native 0.1 and floor 0.6 it is
            // 0.35.
            return native + (floor - native) * (1 - Strength(value));
        }

        /// <summary>The largest timing error at that setting: 0.1 at full training,
        ///  rising to <see cref="NoviceTimingError" /> as training drops.</summary>
        public static float MaxTimingError(int? training)
        {
            int value = Resolve(training);
            if (value == Maximum) return 0.1f;
            // 50 gives 0.2 and 0 gives 0.3. Unlike TimingError, a setting of 0 is not
            // special-cased here.
            return 0.1f + (NoviceTimingError - 0.1f) * (1 - Strength(value));
        }

        /// <summary>Mixes the native and trained aim directions by the training's
        ///  strength and normalizes the mix.</summary>
        public static (float x, float y, float z) BlendAim(
            (float x, float y, float z) native, (float x, float y, float z) trained, int? training)
        {
            int value = Resolve(training);
            // The two ends return their input as it is, without normalizing it.
            if (value == Minimum) return native;
            if (value == Maximum) return trained;
            // a degenerate direction is no answer to mix: the other one stands in for it.
            if (!Finite(native)) return Finite(trained) ? trained : (0, 0, 0);
            if (!Finite(trained)) return native;
            float strength = Strength(value);
            // The mix is done in double so the normalization below keeps its precision.
            double x = native.x * (1d - strength) + (double)trained.x * strength;
            double y = native.y * (1d - strength) + (double)trained.y * strength;
            double z = native.z * (1d - strength) + (double)trained.z * strength;
            double length = Math.Sqrt(x * x + y * y + z * z);
            // A length near zero happens when the two aims oppose. For example, (1,0,0) and
            // (-1,0,0) at 50 cancel out, and native is returned.
            return length < 1e-6 ? native : ((float)(x / length), (float)(y / length), (float)(z / length));
        }

        /// <summary>
        /// False if any component is NaN or infinite.
        /// </summary>
        private static bool Finite((float x, float y, float z) direction) =>
            !float.IsNaN(direction.x) && !float.IsInfinity(direction.x) &&
            !float.IsNaN(direction.y) && !float.IsInfinity(direction.y) &&
            !float.IsNaN(direction.z) && !float.IsInfinity(direction.z);
    }
}
