/*
 * Reads the embedded "JalleDex.RbmArmour.json" resource into bytes once and builds a single
 * RbmScale from it. Every public member forwards to that instance, so all callers share one scale
 * and its source bytes. A missing resource makes the class unusable for the rest of the process.
 */
using System.IO;
using System.Xml.Linq;

namespace JalleDex.Orchestration.RbmCulturePacks;

/// <summary>
/// Places the locked ladders over the mod's items. Constructed once per process,
/// from the embedded armour data.
/// </summary>
public static class RbmArmourScale
{
    public static byte[] SourceBytes => Locked.SourceBytes;
    /// <summary>
    /// Runs in the type initializer on first use of the class. If ReadSource throws, callers see a
    /// TypeInitializationException, and every later access to the class fails the same way.
    /// </summary>
    public static RbmScale Locked { get; } = new(ReadSource(), null);

    public static string? MissileGroup(string weaponClass, string usage, string damageType) =>
        Locked.MissileGroup(weaponClass, usage, damageType);

    public static IReadOnlyDictionary<string, string> PlaceMissile(
        string weaponClass, string group, int damage) =>
        Locked.PlaceMissile(weaponClass, group, damage);

    public static IReadOnlyList<int> Ladder(string slot) => Locked.Ladder(slot);

    public static int Place(string slot, int peak) => Locked.Place(slot, peak);

    public static Dictionary<string, int> AtRbmScale(
        IReadOnlyDictionary<string, int> values, string slot) =>
        Locked.AtRbmScale(values, slot);

    public static Dictionary<string, int> Tiered(
        IReadOnlyDictionary<string, int> values, string slot, int tier) =>
        Locked.Tiered(values, slot, tier);

    public static List<XElement> Copies(
        IEnumerable<XElement> items, string tierPrefix, Func<string, XElement?>? rbmsOwn = null) =>
        Locked.Copies(items, tierPrefix, rbmsOwn);

    public static XElement MissileAtRbmScale(XElement item) => Locked.MissileAtRbmScale(item);

    private static byte[] ReadSource()
    {
        // GetManifestResourceStream returns null when the name doesn't match an embedded resource
        // exactly, and that null is turned into the exception here.
        using var stream = typeof(RbmArmourScale).Assembly.GetManifestResourceStream(
            "JalleDex.RbmArmour.json") ?? throw new InvalidOperationException(
            "The RBM culture packs' armour data is missing.");
        // Copies the whole stream into memory so the scale gets one complete byte array.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
