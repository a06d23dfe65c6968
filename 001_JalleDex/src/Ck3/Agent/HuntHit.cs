namespace JalleDex.Ck3.Agent;

/// <summary>One needle occurrence in process memory.</summary>
public sealed record HuntHit(int Needle, long Address);
