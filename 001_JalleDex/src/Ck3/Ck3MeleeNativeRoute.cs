/*
 * Holds one table set's eight addresses for the melee native route, plus a tag that an activity
 * must carry at offset 12. For picks the set by exact, case-sensitive name and returns null for
 * any other name or null; Tagged then compares the tag read from memory.
 */
namespace JalleDex.Ck3;

public sealed record Ck3MeleeNativeRoute(
    long ActivityDatabase,
    long ActivityVtable,
    long PhaseVtable,
    long AddEffectVtable,
    long AddEffect,
    long AddContinuation,
    long SubsetLookup,
    long CurrentPhase)
{
    public const int ActivityTagValue = 0x41637469;

    public int ActivityTag { get; init; } = ActivityTagValue;

    /// <summary>
    /// Checks the activity's tag at +12. The 1.19.0.6 table has no tag check.
    /// </summary>
    public bool Tagged(ICk3Memory memory, long activity)
    {
        // A zero tag short-circuits to true, so memory is neither read nor null-checked; otherwise
        // a null memory throws.
        return ActivityTag == 0 ||
               (memory ?? throw new ArgumentNullException(nameof(memory))).ReadInt32(activity + 12) == ActivityTag;
    }

    public static Ck3MeleeNativeRoute? For(string tables) => tables switch
    {
        "1.19.0.6" => new Ck3MeleeNativeRoute(91_276_640, 70_201_128, 71_361_224, 71_492_600, 48_620_864, 35_211_552, 17_531_520, 35_227_680) { ActivityTag = 0 },
        "1.20.1" => new Ck3MeleeNativeRoute(97_721_296, 74_704_840, 76_349_008, 75_747_232, 46_897_424, 37_734_752, 18_633_136, 37_750_640),
        "1.20.1.1" => new Ck3MeleeNativeRoute(97_721_168, 74_704_840, 76_349_008, 75_747_232, 46_897_424, 37_734_752, 18_633_136, 37_750_640),
        "1.20.1.2" => new Ck3MeleeNativeRoute(97_725_584, 74_705_416, 76_349_592, 75_745_112, 46_898_080, 37_735_392, 18_633_168, 37_751_280),
        "1.21.0" => new Ck3MeleeNativeRoute(111_568_856, 82_052_800, 83_900_216, 83_222_880, 52_532_336, 42_233_888, 19_292_144, 42_248_208),
        "1.21.1.1" => new Ck3MeleeNativeRoute(112_013_112, 82_391_456, 84_250_792, 83_569_536, 52_824_384, 42_449_984, 19_382_496, 42_464_304),
        _ => null,
    };
}
