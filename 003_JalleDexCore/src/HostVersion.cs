namespace JalleDex.Core;

/// <summary>The program's own version: read from what the build stamps in, compared with a module's, and told.</summary>
public static class HostVersion
{
    /// <summary>The version number alone, without the "+commit" a build may add; "0.0.0" when none was stamped.</summary>
    public static string Number(string? informational)
    {
        string number = (informational ?? string.Empty).Split('+')[0].Trim();
        return number.Length > 0 ? number : "0.0.0";
    }

    /// <summary>How two versions order: above zero when <paramref name="a"/> is later, below when earlier; null when either does not read.</summary>
    public static int? Compare(string? a, string? b) =>
        Parse(a) is { } first && Parse(b) is { } second ? first.CompareTo(second) : null;

    private static Version? Parse(string? text)
    {
        string core = (text ?? string.Empty).TrimStart('v', 'V').Split('+', '-')[0];
        return Version.TryParse(core, out var parsed) ? parsed : null;
    }

    /// <summary>A tester build carries a pre-release tag ("1.2.0-beta.3").</summary>
    public static bool IsTesterBuild(string version) => Number(version).Contains('-');

    /// <summary>Tester builds always keep the debug log; other builds as the setting says.</summary>
    public static bool KeepsDebugLog(bool setting, string version) => setting || IsTesterBuild(version);

    /// <summary>The program's name with its version, as Windows lists it.</summary>
    public static string ProgramName(string version) => "JalleDex " + Number(version);

    /// <summary>The version line: the stamped version, with the build it stands for after it when the build said.</summary>
    public static string Describe(string? informational, string? build)
    {
        string number = Number(informational);
        return string.IsNullOrWhiteSpace(build) ? "Version " + number : $"Version {number} (build {build})";
    }
}
