using System.Xml;
using System.Xml.Linq;
using JalleDex.Core;

namespace JalleDex.Orchestration.Installs;

/// <summary>Moving our optional culture packs out of Bannerlord's module
/// folder into a set-aside folder, one module at a time, and clearing that
/// set-aside folder later.</summary>
public static class CulturePackRemoval
{
    /// <summary>Our optional culture packs, by module folder name.</summary>
    public static readonly IReadOnlyList<string> Modules = ["JalleDexLateCultures", "JalleDexFlavourEOE", "JalleDexFlavourSwadian", "JalleDexFlavourBurningEmpires", "JalleDexWarElephants", "JalleDexRBM", "ShogunsBladeShogunate"];
    public const string SetAsideName = "JalleDex-removed-culture-packs";

    /// <summary>The file a moved folder carries when this class put it in the
    /// set-aside folder; a folder without it is not cleared.</summary>
    private const string RemovalReceipt = ".jalledex-removed-pack";

    /// <summary>The name the moved module folder gets inside its set-aside
    /// folder.</summary>
    private const string MovedModuleName = "module";

    /// <summary>The display names of our packs whose module folder
    /// exists.</summary>
    public static IReadOnlyList<string> Installed(string bannerlord)
        => Modules.Where(id => Directory.Exists(ModuleFolder(bannerlord, id))).Select(BannerlordModuleFolder.DisplayName).ToArray();

    /// <remarks>Best-effort across the optional packs, each folder on its own:
    /// one folder that refuses to move does not keep the others in place. A
    /// folder whose SubModule.xml names another id, or that holds a link
    /// anywhere, stays where it is and is reported back.</remarks>
    public static CulturePackRemovalOutcome RemoveAll(string bannerlord)
    {
        var removed = new List<string>();
        var left = new List<CulturePackLeft>();
        var setAside = Path.Combine(bannerlord, SetAsideName);
        foreach (var id in Modules)
        {
            var folder = ModuleFolder(bannerlord, id);
            if (!Directory.Exists(folder))
            {
                continue;
            }
            var label = BannerlordModuleFolder.DisplayName(id);
            // This check runs outside the try. NotOurs catches its own read failures and turns
            // them into a reason.
            var notOurs = NotOurs(folder, id);
            if (notOurs != null)
            {
                left.Add(new(label, true, notOurs));
                continue;
            }
            try
            {
                // A folder holding a link anywhere is never moved.
                if (HasLinks(folder))
                {
                    left.Add(new(label, false, "its folder holds linked files or folders"));
                    continue;
                }
                MoveAside(folder, setAside, id);
                removed.Add(label);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Only IO and access failures are recorded per folder. Any other exception ends
                // the whole run.
                left.Add(new(label, false, error.Message));
            }
        }
        return new(
            removed,
            left,
            removed.Count > 0 ? setAside : null);
    }

    /// <summary>Clears the set-aside folder of the folders this class put
    /// there: named after one of our modules, a dot and a GUID, carrying the
    /// receipt and no link. Anything else is left alone, and the set-aside
    /// folder goes only once it is empty.</summary>
    public static void DeleteSetAside(string bannerlord)
    {
        var setAside = Path.Combine(bannerlord, SetAsideName);
        // This is the same lock MoveAside holds, so within this process clearing never runs
        // between a receipt's creation and its folder's move.
        lock (SetAsideGate)
        {
            // A set-aside folder that is itself a link is never entered.
            if (!Directory.Exists(setAside) || IsLink(setAside))
            {
                return;
            }
            foreach (var entry in Directory.EnumerateDirectories(setAside))
            {
                var name = Path.GetFileName(entry);
                var dot = name.LastIndexOf('.');
                // Only "<module id>.<32 hex digits>" names pass, such as "JalleDexRBM." followed
                // by a GUID in "N" form. The name is split at the last dot, and the id is matched
                // ignoring case.
                if (dot < 0 || !Modules.Contains(name[..dot], StringComparer.OrdinalIgnoreCase) || !Guid.TryParseExact(name[(dot + 1)..], "N", out _))
                {
                    continue;
                }
                try
                {
                    if (IsLink(entry))
                    {
                        continue;
                    }
                    var receipt = Path.Combine(entry, RemovalReceipt);
                    if (!File.Exists(receipt) || IsLink(receipt))
                    {
                        continue;
                    }
                    var module = Path.Combine(entry, MovedModuleName);
                    // The module can be absent: the receipt is written before the move, so a
                    // failed move leaves a folder with only its receipt, and that folder is still
                    // cleared.
                    if (Directory.Exists(module))
                    {
                        if (HasLinks(module))
                        {
                            // The receipt stays, so a later run tries again.
                            continue;
                        }
                        Directory.Delete(module, true);
                    }
                    // The receipt goes only after the module is deleted, so a partly failed delete
                    // keeps the folder eligible for a later run.
                    File.Delete(receipt);
                    // Anything else put in the folder keeps it in place.
                    if (!Directory.EnumerateFileSystemEntries(entry).Any())
                    {
                        Directory.Delete(entry);
                    }
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // A folder that cannot be cleared now stays for a later run.
                }
            }
            // The set-aside folder goes only when it is empty, including entries skipped above.
            if (!Directory.EnumerateFileSystemEntries(setAside).Any())
            {
                Directory.Delete(setAside);
            }
        }
    }

    /// <remarks>Serializes moves into and clearing of the set-aside folder
    /// within this process.</remarks>
    private static readonly object SetAsideGate = new();

    private static void MoveAside(string folder, string setAside, string id)
    {
        lock (SetAsideGate)
        {
            Directory.CreateDirectory(setAside);
            // The check comes after CreateDirectory, so an existing link in that place is refused
            // before anything moves.
            if (IsLink(setAside))
            {
                throw new IOException("The folder for removed culture packs is a link.");
            }
            // The GUID "N" form is the same form DeleteSetAside parses. Without it the folder
            // would never be cleared.
            var destination = Path.Combine(setAside, $"{id}.{Guid.NewGuid():N}");
            if (Directory.Exists(destination))
            {
                throw new IOException("The folder for this removed culture pack already exists.");
            }
            Directory.CreateDirectory(destination);
            // CreateNew refuses an existing file. Because the receipt exists before the move,
            // every moved module sits beside its receipt.
            using (new FileStream(Path.Combine(destination, RemovalReceipt), FileMode.CreateNew))
            {
            }
            Directory.Move(folder, Path.Combine(destination, MovedModuleName));
        }
    }

    private static string ModuleFolder(string bannerlord, string id)
        => Path.Combine(bannerlord, "Modules", id);

    /// <remarks>A module folder that is not ours anymore: a SubModule.xml
    /// whose id differs from the pack's is reported back with what was found;
    /// no SubModule.xml at all counts as ours. No DTD and no outside document
    /// is read.</remarks>
    private static string? NotOurs(string folder, string id)
    {
        var submodule = Path.Combine(folder, "SubModule.xml");
        if (!File.Exists(submodule))
        {
            return null;
        }
        try
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(submodule, settings);
            var found = XDocument.Load(reader).Root?.Element("Id")?.Attribute("value")?.Value;
            // The id is compared ignoring case. A missing root, Id element or value attribute
            // counts as not ours.
            return string.Equals(found, id, StringComparison.OrdinalIgnoreCase)
                ? null
                : found ?? "a SubModule.xml with no id";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or XmlException)
        {
            // An unreadable SubModule.xml keeps the folder in place.
            return "a SubModule.xml that cannot be read";
        }
    }

    /// <remarks>A reparse point anywhere in the folder, the folder itself
    /// included.</remarks>
    private static bool HasLinks(string path)
        => IsLink(path) || Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any(HasLinks);

    /// <summary>
    /// GetAttributes throws for a missing path. Its FileNotFoundException and
    /// DirectoryNotFoundException are IOExceptions, which the callers' catches absorb.
    /// </summary>
    private static bool IsLink(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}

/// <summary>What one removal reports back: what it removed, what it left and
/// why, and where the files went.</summary>
public sealed record CulturePackRemovalOutcome(
    IReadOnlyList<string> Removed,
    IReadOnlyList<CulturePackLeft> Left,
    string? SetAside);

/// <param name="Name">The pack's display name.</param>
/// <param name="NotOurs">Whether the folder's SubModule.xml names another
/// module; otherwise <paramref name="Detail"/> says what kept it.</param>
public sealed record CulturePackLeft(string Name, bool NotOurs, string Detail);
