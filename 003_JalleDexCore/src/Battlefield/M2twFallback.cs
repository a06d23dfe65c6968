/*
 * Pairs a fallback reason with a flag saying whether it is fixable.
 */
namespace JalleDex.Core.Battlefield;

public sealed record M2twFallback(string Reason, bool Fixable);
