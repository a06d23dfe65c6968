using System.Diagnostics;

namespace JalleDex.Ck3;

/// <summary>
/// The reference a write to a game is gated on. It can only be obtained through the build gate
/// (<see cref="For"/>) or as a synthetic target (<see cref="ForSyntheticTarget"/>). Writers ask
/// <see cref="MayModify"/> before they touch anything.
/// </summary>
public sealed class Ck3WriteAuthority
{
    private Ck3WriteAuthority(Ck3Layout layout, int pid, string exePath, string instance)
    {
        Layout = layout;
        Pid = pid;
        ExePath = exePath;
        Instance = instance;
    }

    public Ck3Layout Layout { get; }

    public int Pid { get; }

    public string ExePath { get; }

    /// <summary>
    /// The game identity behind <see cref="Pid"/>. A memory is only covered by this authority when
    /// it names the same identity (<see cref="Covers"/>).
    /// </summary>
    public string Instance { get; }

    /// <summary>
    /// True for an authority made over a synthetic target (<see cref="ForSyntheticTarget"/>).
    /// <see cref="MayModify"/> refuses such an authority when its pid names a running process.
    /// </summary>
    public bool Synthetic { get; private init; }

    /// <summary>
    /// Why this authority may only read, checked before anything else. Null when writing is not
    /// refused for that reason.
    /// </summary>
    public string ReadOnly { get; private init; }

    public bool MayModify(out string why)
    {
        // The read-only refusal is checked before the synthetic check, so a read-only authority
        // always reports that refusal as the reason, even when it is synthetic and its pid is
        // running.
        if (ReadOnly is { } game)
        {
            why = game;
            return false;
        }

        // A synthetic authority passes only while its pid names no live process, so the same
        // authority can be refused later once that pid is running.
        if (Synthetic && IsRunning(Pid))
        {
            why = $"REFUSING: a synthetic authority was handed a running process (pid {Pid}). "
                + "Nothing that has not been through the build gate may change a game.";
            return false;
        }

        // On success the reason is empty, not null.
        why = string.Empty;
        return true;
    }

    /// <summary>
    /// Whether PID names a live process.
    /// </summary>
    private static bool IsRunning(int pid)
    {
        try
        {
            // Only whether the lookup throws matters here, so the handle is disposed straight
            // away.
            using var _ = Process.GetProcessById(pid);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Mints the authority a write is gated on, or nothing. Null means <see cref="Ck3BuildGate.Check"/>
    /// refused, the target names no instance, or the verdict is not about this target; <paramref
    /// name="verdict"/> carries the gate's answer.
    /// </summary>
    public static Ck3WriteAuthority For(ICk3Memory target, out Ck3BuildGate.Verdict verdict)
    {
        // The gate is asked about the target's own path and pid, but its verdict is still compared
        // against the target below.
        verdict = Ck3BuildGate.Check(target.ExePath, target.Pid);
        var instance = target.Instance;
        // No authority without an instance, because Same never matches a null instance, so Covers
        // could never succeed for it.
        if (!verdict.Allowed || instance is null
            || !Same(verdict.ExePath, verdict.Pid, verdict.Instance, target))
        {
            return null;
        }

        // Even a gated authority may come back read-only, depending on the layout's refusal.
        return new Ck3WriteAuthority(verdict.Layout, target.Pid, target.ExePath, instance)
        {
            ReadOnly = Ck3ReadOnly.Refusal(verdict.Layout),
        };
    }

    /// <summary>
    /// An authority that has not been gated against a running game, for a synthetic target.
    /// <see cref="MayModify"/> refuses it wherever its pid names a running process.
    /// </summary>
    public static Ck3WriteAuthority ForSyntheticTarget(Ck3Layout layout, ICk3Target target)
        => new Ck3WriteAuthority(layout, target.Pid, target.ExePath, target.Instance ?? "synthetic")
            {
                Synthetic = true,
                ReadOnly = Ck3ReadOnly.Refusal(layout, false),
            };

    /// <summary>
    /// Whether this exact memory is the one the authority was made for: the same path, the same pid
    /// and the same game identity.
    /// </summary>
    public bool Covers(ICk3Memory memory)
        => Same(ExePath, Pid, Instance, memory);

    /// <summary>
    /// A null pid matches any pid. A path that differs only in letter case matches, but the
    /// instance must match exactly. A null path or instance never matches.
    /// </summary>
    private static bool Same(string exePath, int? pid, string instance, ICk3Memory memory)
        => exePath is not null
            && string.Equals(exePath, memory.ExePath, StringComparison.OrdinalIgnoreCase)
            && (pid is not { } authorityPid || authorityPid == memory.Pid)
            && instance is not null
            && string.Equals(instance, memory.Instance, StringComparison.Ordinal);
}

/// <summary>
/// What a single apply did, and what came back from reading after it.
/// <see cref="Before">Before</see> and <see cref="Requested">Requested</see> carry the caller's
/// own numbers.
/// </summary>
public sealed record WriteOutcome(
    bool Wrote,
    int Before,
    int Requested,
    int Verified,
    string Refusal,
    string Note = null)
{
    /// <summary>
    /// Something was written, reading it back gave the requested value, and nothing was refused.
    /// </summary>
    public bool Succeeded => Wrote && Verified == Requested && Refusal is null;
}

/// <summary>
/// The problems found when a plan was re-read before writing, and the combat entries read with them.
/// </summary>
public sealed record RevalidatedPlan(
    IReadOnlyList<string> Problems,
    IReadOnlyDictionary<int, long> CombatEntries);
