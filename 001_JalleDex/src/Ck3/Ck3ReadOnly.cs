namespace JalleDex.Ck3;

/// <summary>
/// Whether JalleDex may write, inject, trap or run inside a game
/// process — and the single place that decides, so no caller can
/// disarm it by forgetting one particular path's check.
///
/// JalleDex is read-only when forced, either by the environment
/// variable or by <see cref="Force"/>, and otherwise for any
/// <see cref="Ck3Layout"/> whose <see cref="Ck3Layout.WritesVerified"/>
/// is false.
/// </summary>
public static class Ck3ReadOnly
{
    /// <summary>The read-only flag as an environment variable, so a
    /// child process inherits it without threading the flag through.</summary>
    public const string EnvironmentVariable = "JALLEDEX_READ_ONLY";

    // Read once, from the environment, when this class is first used.
    private static readonly bool FromEnvironment = IsOn(
        Environment.GetEnvironmentVariable(EnvironmentVariable));

    // Set at most once, by Force.
    private static int _asked;

    /// <summary>True once arming is refused. Either the environment
    /// variable <i>or</i> a call to <see cref="Force"/>.</summary>
    public static bool Forced => FromEnvironment
        || Volatile.Read(ref _asked) == 1;

    /// <summary>Locks in read-only for the rest of this process.</summary>
    public static void Force() => Interlocked.Exchange(ref _asked, 1);

    /// <summary>The spellings accepted: <c>1</c> or <c>true</c>,
    /// case-insensitive and trimmed.</summary>
    public static bool IsOn(string value) =>
        value is not null
            && (value.Trim() == "1"
                || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Why writing is refused for this layout, or <c>null</c> where it
    /// is allowed; throws <see cref="ArgumentNullException"/> on an
    /// absent layout.
    /// </summary>
    public static string Refusal(Ck3Layout layout)
        => Refusal(layout, Forced);

    /// <summary>Explicit-forced overload, for callers that read
    /// <see cref="Forced"/> once and reuse it.</summary>
    public static string Refusal(Ck3Layout layout, bool forced)
    {
        // A null layout throws even when read-only is forced, so a missing layout is reported the
        // same way in every mode.
        if (layout is null)
        {
            throw new ArgumentNullException(nameof(layout));
        }
        // Forcing wins over the layout. A verified layout is still refused while forced. A null
        // result is the only signal that writing is allowed, so callers must treat any non-null
        // string as a refusal.
        return forced
            ? "JalleDex is READ-ONLY in this process (cb --read-only, or "
                + $"{EnvironmentVariable}): it reads CK3 and changes nothing."
            : layout.WritesVerified ? null
                : $"CK3 {layout.Build} is READ-ONLY for JalleDex: its field map "
                    + "has not had a write-back verified live yet, so nothing is "
                    + "written, injected, trapped or run in it. Reading works.";
    }
}
