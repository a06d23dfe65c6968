namespace JalleDex.Ck3;

public static class Ck3Block
{
    /// <summary>The address of a block held by <paramref name="owner"/>: inline at the offset,
    /// or behind a pointer there. Null when the pointer does not look like a user-space address.</summary>
    public static long? At(ICk3Memory memory, long owner, int at, int isPointer)
    {
        // Any non-zero isPointer means the offset holds a pointer rather than the block itself.
        if (isPointer == 0) return owner + at;
        long? pointer = memory.ReadInt64(owner + at);
        // A failed read, or a value outside the bounds, gives null rather than an address to
        // follow.
        return pointer is long p && p > 0x10000 && p < 0x7FFFFFFFFFFF ? p : null;
    }

    public static long? TitleNames(ICk3Memory memory, Ck3Layout layout, long title) =>
        At(memory, title, layout.TitleNameBlock, layout.TitleNameBlockIsPointer);

    public static long? CultureTemplate(ICk3Memory memory, Ck3Layout layout, long culture) =>
        At(memory, culture, layout.CultureTemplate, layout.CultureTemplateIsPointer);
}
