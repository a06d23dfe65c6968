/*
 * Settings for a cheering crowd, such as the one ChargeCheer plays.
 */
namespace JalleDex.Core.Battlefield;

public sealed record CrowdPulse(int Voices, float IntervalSeconds, float MaximumDistance, float SameManAgainSeconds, int Nearest);
