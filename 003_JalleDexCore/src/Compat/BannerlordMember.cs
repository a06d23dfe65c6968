namespace JalleDex.Core.Compat;

/// <summary>A single game member JalleDex reads, writes or calls, and what its absence costs.</summary>
public sealed record BannerlordMember(
    string DeclaringType,
    string Member,
    MemberNeed Need,
    string Consequence);
