namespace JalleDex.Ck3;

public sealed partial record Ck3Layout
{
    private static void NonNegative(string name, int offset, string record, List<string> problems)
    {
        if (offset < 0) problems.Add($"{name} is negative (0x{offset:X}), which is no member of {record}");
    }

    private static void BoundNonNegative(string name, int offset, string record, List<string> problems) =>
        NonNegative(name, offset, record, problems);

    private static void BoundNonNegative(string record, (string Name, int Offset)[] fields, ref List<string> problems)
    {
        foreach (var field in fields) NonNegative(field.Name, field.Offset, record, problems);
    }

    /// <summary>The member must be non-negative and its <paramref name="width"/> bytes must end inside the record.</summary>
    private static void BoundNonNegative(string name, int offset, int width, string record, int recordSize, List<string> problems)
    {
        if (offset < 0)
            NonNegative(name, offset, record, problems);
        else if ((long)offset + width > recordSize)
            problems.Add($"{name} at 0x{offset:X} (+{width}) runs past the end of {record}, which is 0x{recordSize:X} bytes — it would read the next object");
    }

    /// <summary>No two members of one record share a byte, unless one is named as lying within the other.</summary>
    private static void BoundsCheck(string record, (string Name, int Offset, int Width, string? Within)[] fields, ref List<string> problems)
    {
        for (var index = 0; index < fields.Length; index++)
        for (var other = index + 1; other < fields.Length; other++)
        {
            var (a, b) = (fields[index], fields[other]);
            if (a.Offset < 0 || b.Offset < 0 || a.Within == b.Name || b.Within == a.Name) continue;
            if (a.Offset < (long)b.Offset + b.Width && b.Offset < (long)a.Offset + a.Width)
                problems.Add($"{a.Name} at 0x{a.Offset:X} (+{a.Width}) and {b.Name} at 0x{b.Offset:X} (+{b.Width}) OVERLAP inside {record}");
        }
    }

    /// <summary>An indicator is exactly 0 or 1.</summary>
    private static void ExactIndicator(string name, int value, List<string> problems)
    {
        if (value is not (0 or 1)) problems.Add($"{name} is {value}, but it can only be 0 or 1");
    }
}
