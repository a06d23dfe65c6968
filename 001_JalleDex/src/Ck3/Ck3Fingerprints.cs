namespace JalleDex.Ck3;

/// <summary>
/// CK3 hand-coded fingerprints, selected by game build.
/// </summary>
internal static partial class Ck3Fingerprints
{
    /// <summary>
    /// Builds match exactly; any unlisted build returns null, not empty.
    /// </summary>
    internal static Function[] For(string build) => build switch
    {
        "1.20.1"   => Build1201,
        "1.20.1.1" => Build12011,
        "1.20.1.2" => Build12012,
        _ => null,
    };
}
