namespace JalleDex.Ck3.Agent;

/// <summary>Where a class's object can be caught as it is built: the code site, and the register that holds the object there.</summary>
public sealed record Ck3ObjectSite(string ClassName, Ck3CodeSite Code, Register Holds)
{
    public long Rva => Code.Rva;
}

/// <summary>The catch sites catalogued per build and class.</summary>
public static class Ck3ObjectSites
{
    // No build's catch site is catalogued yet: every class answers with the reason.
    private static readonly Dictionary<string, Ck3ObjectSite[]> Known = new(StringComparer.Ordinal);

    public static IReadOnlyList<Ck3ObjectSite> All(string? build) =>
        build is not null && Known.TryGetValue(build, out var sites) ? sites : Array.Empty<Ck3ObjectSite>();

    public static Ck3ObjectSite? For(string? build, string className, out string problem)
    {
        var site = All(build).FirstOrDefault(s => s.ClassName == className);
        problem = site is null ? $"no catch site for {className} is known for CK3 {build ?? "(unknown build)"}" : string.Empty;
        return site;
    }
}
