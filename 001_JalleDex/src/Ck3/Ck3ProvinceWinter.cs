using JalleDex.Core.Battlefield;

namespace JalleDex.Ck3;

/// <summary>
/// A province's winter: a severity, a level, the reason they were taken, and the
/// thresholds for mild, normal and harsh winters.
/// </summary>
public sealed record Ck3ProvinceWinter(
    double? Severity,
    WinterLevel? Level,
    string Why,
    double Mild = 0.2,
    double Normal = 0.5,
    double Harsh = 0.9);
