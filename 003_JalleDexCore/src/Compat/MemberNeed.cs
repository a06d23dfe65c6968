namespace JalleDex.Core.Compat;

/// <summary>Whether JalleDex cannot work without a game member, or only loses a part.</summary>
public enum MemberNeed { Required, Optional }
