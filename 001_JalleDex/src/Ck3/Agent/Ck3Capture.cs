using JalleDex.Core.Ck3;

namespace JalleDex.Ck3.Agent;

/// <summary>A captive to take after a battle: who (<paramref name="Captive"/>, its name) and the character who takes them.</summary>
public sealed partial record Ck3CapturePlan(string? Name, int Captive, Ck3Character Captor, string? CaptorName);

/// <summary>How taking a captive went: whether CK3 took them, the line that says so, and the prison it reported.</summary>
public sealed record Ck3CaptureTaken(bool Taken, string Said, PrisonType? Prison);
