namespace JalleDex.Core.Ck3;

/// <summary>
/// One place for the payload's own convention that a packed pointer field
/// carries <c>-1</c> for "no value", rather than each reader writing the
/// literal.
/// </summary>
public static class PackedHandle
{
    /// <summary>
    /// The wire value for an absent pointer. Not an arbitrary sentinel: this
    /// is the value the payload itself writes, and it means "nothing was read"
    /// rather than a handle to find.
    /// </summary>
    public const int Absent = -1;

    /// <summary>True when the handle names something. Reads as a question at
    /// the call site rather than as three-valued arithmetic.</summary>
    public static bool IsPresent(int handle) => handle != Absent;

    /// <summary>True when the handle is the payload's "no value".</summary>
    public static bool IsAbsent(int handle) => handle == Absent;

    /// <summary>True when a nullable handle names something. Nothing reads as
    /// <c>null</c>, which is how the parser reports an absent field rather
    /// than borrowing <see cref="Absent"/> for it.</summary>
    public static bool IsPresent(int? handle) => handle is { } h && h != Absent;
}
