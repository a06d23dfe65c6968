/*
 * Computes timing and geometry for the camera handover that precedes a commander speech. The blend
 * window is always the last CameraBlendSeconds of the speech duration, or the whole duration if it
 * is shorter. CameraPlanStart, ShouldSealCameraPlan, CameraBlend and MaximumRouteWidth all derive
 * from CameraBlendStart, so they agree on when that window opens. CommanderSpeechCameraClock keeps
 * its own elapsed time, advanced by clamped frame deltas, and returns smoothstepped progress;
 * Begin must run before Advance and ObserveRender for its flags to mean anything. Two records
 * carry voice and passage metadata.
 */
using System;

namespace JalleDex.Core.Battlefield
{
    /// <summary>
    /// Math-only helpers for the pre-speech camera handover: start times, smooth curves and seam blend.
    /// </summary>
    public static class CommanderSpeechHandover
    {
        public const float PreparationStartSeconds = 0.5f;
        /// <summary>
        /// Length of the closing blend window in seconds, measured back from the end of the speech
        /// duration.
        /// </summary>
        public const float CameraBlendSeconds = 2.0f;
        public const float CameraPlanningLeadSeconds = 0.75f;
        public const int CameraPathSamples = 24;
        public const int CameraPathChecksPerFrame = 3;

        public static float CameraBlendStart(float durationSeconds)
        {
            // Non-finite durations degrade to the no-delay blend — same early-out as CameraBlend, so
            // start and blend cannot disagree about the state of a broken input.
            if (!IsFinite(durationSeconds) || durationSeconds <= 0.0f)
            {
                return 0.0f;
            }
            // Example: a 5 s speech starts blending at 3 s, while a 1.5 s speech starts at 0 and
            // blends over its whole length.
            return Math.Max(0.0f, durationSeconds - CameraBlendSeconds);
        }

        public static float CameraPlanStart(float durationSeconds)
        {
            // Planning opens 0.75 s before the blend, floored at zero. Example: 5 s gives blend 3
            // and plan 2.25; 2.5 s gives blend 0.5 and plan 0 after clamping.
            return Math.Max(0.0f, CameraBlendStart(durationSeconds) - CameraPlanningLeadSeconds);
        }

        public static bool ShouldSealCameraPlan(
            float elapsedSeconds,
            float durationSeconds,
            bool requested)
        {
            // A request seals the plan even when the timing inputs are invalid. Otherwise sealing
            // happens once elapsed time reaches the blend start.
            return requested || (IsFinite(elapsedSeconds)
                                 && IsFinite(durationSeconds)
                                 && durationSeconds > 0.0f
                                 && elapsedSeconds >= CameraBlendStart(durationSeconds));
        }

        /// <summary>
        /// Only finite, non-negative differences within tight tolerances allow a camera plan to be reused.
        /// </summary>
        public static bool CanReuseCameraPlan(
            float cameraDistance,
            float orientationDifference,
            float fovDifference,
            float subjectDistance)
        {
            // Negative values are rejected as well as non-finite ones, so a caller must pass
            // magnitudes, not signed differences.
            return IsFinite(cameraDistance)
                   && IsFinite(orientationDifference)
                   && IsFinite(fovDifference)
                   && IsFinite(subjectDistance)
                   && cameraDistance >= 0.0f && cameraDistance <= 0.001f
                   && orientationDifference >= 0.0f && orientationDifference <= 0.000001f
                   && fovDifference >= 0.0f && fovDifference <= 0.00001f
                   && subjectDistance >= 0.0f && subjectDistance <= 0.001f;
        }

        public static float CameraBlend(float elapsedSeconds, float durationSeconds)
        {
            if (float.IsNaN(elapsedSeconds) || float.IsNaN(durationSeconds)
                || float.IsInfinity(elapsedSeconds) || float.IsInfinity(durationSeconds)
                || durationSeconds <= 0.0f)
            {
                return 0.0f;
            }
            float handoverStart = CameraBlendStart(durationSeconds);
            // For a valid duration the divisor equals min(duration, 2), so the 0.001 floor only
            // matters for tiny durations. Example: duration 5 and elapsed 4 give start 3 and raw
            // 0.5; any elapsed before 3 clamps to 0.
            float raw = Math.Max(0.0f, Math.Min(1.0f,
                (elapsedSeconds - handoverStart) / Math.Max(0.001f, durationSeconds - handoverStart)));
            // Smoothstep 3r² − 2r³ has zero slope at 0 and 1, so the camera eases in and out of
            // the blend.
            return raw * raw * (3.0f - 2.0f * raw);
        }

        public static float MaximumRouteWidth(float durationSeconds, float naturalSpeed)
        {
            // Example: duration 5 and speed 2 give (3 − 0.25) × 2 = 5.5. A negative speed, or a
            // blend start under 0.25 s, gives 0.
            return Math.Max(0.0f, CameraBlendStart(durationSeconds) - 0.25f) * Math.Max(0.0f, naturalSpeed);
        }

        public static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static float Smooth(float value)
        {
            value = Math.Max(0.0f, Math.Min(1.0f, value));
            return value * value * (3.0f - 2.0f * value);
        }

        public static float AttachedHeightBias(float distance, float agentScale, float localOffsetLength)
        {
            // The 0.01 floor keeps the division below finite when agentScale is zero or negative.
            float scale = Math.Max(0.01f, agentScale);
            double angular = (distance / scale - 0.2f) * 30.0f + 20.0f;
            // The 3500th power of cos(1/angular) stays near 1 only when angular is large. Example:
            // angular 20 (distance 0.2 × scale) gives about 0.013, while angular 200 gives about
            // 0.96. An offset length of 1 or more zeroes the bias.
            return (float)(scale * Math.Max(0.0f, 1.0f - localOffsetLength) * 0.7
                           * Math.Pow(Math.Cos(1.0 / Math.Max(0.01, angular)), 3500.0));
        }

        public static float CameraFovDegrees(
            bool firstPerson,
            float firstPersonFov,
            float zoom,
            float maximumZoom,
            float multiplier)
        {
            // Third person uses a fixed 65 degree base. Full zoom moves linearly toward 37 /
            // maximumZoom, with maximumZoom floored at 1.
            float baseFov = firstPerson ? firstPersonFov : 65.0f;
            zoom = Math.Max(0.0f, Math.Min(1.0f, zoom));
            // Example: base 65, zoom 0.5 and maximum zoom 1 give 65 + (37 − 65) × 0.5 = 51
            // degrees, before the multiplier.
            return (baseFov + (37.0f / Math.Max(1.0f, maximumZoom) - baseFov) * zoom)
                   * multiplier;
        }

        public static float CameraCollisionRadius(float verticalFovRadians, float aspectRatio)
        {
            if (!IsFinite(verticalFovRadians) || verticalFovRadians <= 0.0f
                || verticalFovRadians >= Math.PI
                || !IsFinite(aspectRatio) || aspectRatio <= 0.0f)
            {
                // Infinity signals unusable view parameters.
                return float.PositiveInfinity;
            }
            // Half-height of the view at distance 0.2. The radius is the half-diagonal plus a 0.02
            // margin. Example: 90° vertical and aspect 1 give sqrt(0.08) + 0.02 ≈ 0.303.
            double half = 0.2 * Math.Tan(verticalFovRadians * 0.5);
            return (float)(Math.Sqrt(half * half * (1.0 + aspectRatio * aspectRatio)) + 0.02);
        }

        /// <summary>
        /// Interpolates an offset along the shortest or long angular arc; radius is interpolated
        /// separately to keep zoom and direction independent.
        /// </summary>
        public static void OrbitOffset(
            float fromX,
            float fromY,
            float toX,
            float toY,
            float blend,
            bool longArc,
            out float x,
            out float y)
        {
            double start = Math.Atan2(fromY, fromX);
            double end = Math.Atan2(toY, toX) - start;
            // Wraps the angular difference into [−π, π], so the default path is the shortest arc.
            while (end > Math.PI)
            {
                end -= 2.0 * Math.PI;
            }
            while (end < -Math.PI)
            {
                end += 2.0 * Math.PI;
            }
            if (longArc)
            {
                // Swaps to the complementary direction. Example: +π/2 becomes −3π/2. A zero
                // difference becomes a full −2π turn.
                end += end >= 0.0 ? (-2.0 * Math.PI) : (2.0 * Math.PI);
            }

            double fromRadius = Math.Sqrt(fromX * fromX + fromY * fromY);
            double toRadius = Math.Sqrt(toX * toX + toY * toY);
            // Blend is not clamped here, so values outside 0..1 extrapolate both radius and angle.
            double radius = fromRadius * (1.0 - blend) + toRadius * blend;
            double angle = start + end * blend;
            x = (float)(Math.Cos(angle) * radius);
            y = (float)(Math.Sin(angle) * radius);
        }
    }

    /// <summary>
    /// Phrase clock for the camera tail. It advances by clamped frame deltas and freezes while paused.
    /// </summary>
    public sealed class CommanderSpeechCameraClock
    {
        /// <summary>
        /// Caps each frame's advance, so a long stall moves the clock by at most 50 ms.
        /// </summary>
        public const float MaximumFrameStep = 0.05f;
        private float _elapsed;

        public float Duration { get; private set; } = 1.0f;
        /// <summary>
        /// Duration is never zero: it starts at 1 and Begin floors it at 0.35, so this division is
        /// defined.
        /// </summary>
        public float Progress => Math.Min(1.0f, _elapsed / Duration);
        public bool ReachedEnd => Progress >= 1.0f;
        public bool FinalPoseRendered { get; private set; }

        public void Begin(float seconds)
        {
            // Non-finite input falls back to the 0.35 s minimum.
            Duration = CommanderSpeechHandover.IsFinite(seconds)
                ? Math.Max(0.35f, seconds)
                : 0.35f;
            _elapsed = 0.0f;
            FinalPoseRendered = false;
        }

        public float Advance(float realDt, bool paused)
        {
            if (!paused && CommanderSpeechHandover.IsFinite(realDt))
            {
                // Negative deltas count as zero. Clamping to Duration keeps Progress at most 1,
                // and paused or non-finite frames leave the elapsed time untouched.
                _elapsed = Math.Min(
                    Duration,
                    _elapsed + Math.Max(0.0f, Math.Min(MaximumFrameStep, realDt)));
            }
            // The smoothed value is still returned while paused, so the camera holds its current
            // pose.
            return CommanderSpeechHandover.Smooth(Progress);
        }

        /// <summary>
        /// The final pose counts as rendered only once the phrase clock has reached its end.
        /// </summary>
        public void ObserveRender(bool isFinalPose)
        {
            // The flag latches: once set it stays true until the next Begin resets it.
            if (ReachedEnd && isFinalPose)
            {
                FinalPoseRendered = true;
            }
        }
    }

    /// <summary>
    /// Metadata for a commander speech voice.
    /// </summary>
    public sealed record CommanderSpeechVoice(
        string Id,
        bool Female,
        string CultureFamily = null,
        string AgeBand = null,
        System.Collections.Generic.IReadOnlyList<string> RallyDispositions = null,
        string RallyCultureFamily = null,
        bool ProductionApproved = false,
        bool ReviewedAgeFlexible = false,
        string CanonicalVoiceId = null,
        bool UniversalFallbackApproved = false,
        System.Collections.Generic.IReadOnlyList<string> ApprovedCultureFamilies = null);

    /// <summary>
    /// A speech clip together with its authoring notes.
    /// </summary>
    public sealed record CommanderSpeechPassage(
        string SourceId,
        string Text,
        System.Collections.Generic.IReadOnlyList<string> PersonalityThemes = null,
        string ScriptStatus = null,
        CommanderSpeechSelection Selection = null,
        System.Collections.Generic.IReadOnlyList<string> RequiredFacts = null,
        string DataGateStatus = null,
        string ClosingLine = null);
}
