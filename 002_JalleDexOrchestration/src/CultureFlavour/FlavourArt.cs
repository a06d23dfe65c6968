using System.Xml.Linq;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>
/// Gathering the art a flavoured armoury copy names from the donor's packages into a package of
/// its own.
/// </summary>
internal static class FlavourArt
{
    public const string Package = "AssetPackages/kb_burning_empires_equipment.tpac";
    const string DonorName = "Burning Empires";

    /// <summary>Every resource in a module's art packages.</summary>
    static List<TpacExtractor.Resource> Tables(string module, CancellationToken cancellation)
    {
        var found = new List<TpacExtractor.Resource>();
        foreach (var path in FlavourPackInstall.ArtPackages(module))
        {
            cancellation.ThrowIfCancellationRequested();
            // A package that fails to read stops the build, naming the file.
            try { found.AddRange(TpacExtractor.ReadTable(path)); }
            catch (ShogunsBladeBuildException failure) { throw FlavourBuildException.From($"{Path.GetFileName(path)} could not be read: {failure.Message}"); }
        }
        return found;
    }

    /// <summary>Writes the package holding every look the copies name from the donor, with what
    /// those resources need, and checks it once written.</summary>
    public static void Write(string bannerlordRoot, string burningEmpires, string package, IReadOnlyList<string> names, IProgress<double>? progress, CancellationToken cancellation)
    {
        var donor = Tables(burningEmpires, cancellation);
        // The game's resources come from Native and SandBoxCore, and finding none means its files
        // are missing.
        var game = new[] { "Native", "SandBoxCore" }.SelectMany(id => Tables(Path.Combine(bannerlordRoot, "Modules", id), cancellation)).ToList();
        if (game.Count == 0) throw FlavourBuildException.From(
            $"Bannerlord is missing files this pack needs. Verify the game's files in Steam.");
        var theirs = donor.Select(resource => resource.Name).ToHashSet(StringComparer.Ordinal);
        var games = game.Select(resource => resource.Name).ToHashSet(StringComparer.Ordinal);
        var refused = names.Where(name => !theirs.Contains(name) && !games.Contains(name)).ToArray();
        // A name the donor lacks is no loss while the game itself already carries it.
        if (refused.Length > 0) throw FlavourBuildException.From(
            $"{DonorName} has no {string.Join(", ", refused.Take(5))} to make Culture Pack Flavour from: install its current download.");
        try
        {
            // Only names the donor carries are copied, along with the resources Closure gathers
            // for them from the donor and the game.
            var kept = TpacExtractor.Closure(names.Where(theirs.Contains).ToArray(), donor, game, []);
            // A resource the game's own packages already carry would shadow the copy, so the
            // build stops instead.
            var shadowed = TpacExtractor.Shadowing(kept.Chosen, game);
            if (shadowed is { Count: > 0 }) throw FlavourBuildException.From($"{DonorName} could not be read: {string.Join(", ", shadowed.Take(5))}");
            var record = TpacExtractor.PackageGuid(kept.Chosen);
            // Cancellation is checked at every progress step, so writing and checking can stop
            // part way.
            var written = TpacExtractor.Write(package, kept.Chosen, record, (done, total) => { cancellation.ThrowIfCancellationRequested(); progress?.Report(TpacExtractor.Writing(done, total)); });
            TpacExtractor.Verify(package, written, (done, total) => { cancellation.ThrowIfCancellationRequested(); progress?.Report(TpacExtractor.Checking(done, total)); });
        }
        catch (ShogunsBladeBuildException failure)
        {
            // Any other reading failure is reported under the donor's name.
            throw FlavourBuildException.From($"{DonorName} could not be read: {failure.Message}");
        }
    }

    /// <summary>
    /// Attributes whose value names an art resource; Unfound and Names both read this list.
    /// </summary>
    internal static readonly string[] Named = ["mesh", "body_name", "shield_body_name", "holster_mesh", "holster_body_name", "holster_mesh_with_weapon", "flying_mesh"];

    /// <summary>Each resource name's spelling in the given modules' and the game's art packages,
    /// keyed by its lower case - the first module to ship it decides how it is spelled.</summary>
    internal static Dictionary<string, string> Spellings(string bannerlordRoot, IEnumerable<string> modules, CancellationToken cancellation)
    {
        var spelled = new Dictionary<string, string>(StringComparer.Ordinal);
        // Modules are read before Native and SandBoxCore, and TryAdd keeps the first entry, so a
        // module's spelling wins over the game's.
        foreach (var module in modules.Concat(new[] { "Native", "SandBoxCore" }.Select(id => Path.Combine(bannerlordRoot, "Modules", id))))
            foreach (var resource in Tables(module, cancellation)) spelled.TryAdd(resource.Name.ToLowerInvariant(), resource.Name);
        return spelled;
    }

    /// <summary>The names a flavoured armoury copy points at: its look assets, minus the "None"
    /// sentinel.</summary>
    public static IReadOnlyList<string> Names(XElement items) => items.DescendantsAndSelf().SelectMany(element => element.Attributes())
        .Where(attribute => Named.Contains(attribute.Name.LocalName, StringComparer.Ordinal)).Select(attribute => attribute.Value)
        .Where(name => name.Length > 0 && !name.Equals("None", StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();

    /// <summary>The bytes the package will take, counted before it is written.</summary>
    internal static long Size(string bannerlordRoot, string burningEmpires, IReadOnlyList<string> names, CancellationToken cancellation)
    {
        var donor = Tables(burningEmpires, cancellation);
        var game = new[] { "Native", "SandBoxCore" }.SelectMany(id => Tables(Path.Combine(bannerlordRoot, "Modules", id), cancellation)).ToList();
        var theirs = donor.Select(resource => resource.Name).ToHashSet(StringComparer.Ordinal);
        // Counts the same closure Write copies, each resource's record plus its decoded segment
        // lengths, summed as long. Names the donor lacks and shadowing are not checked here.
        try { return TpacExtractor.Closure(names.Where(theirs.Contains).ToArray(), donor, game, []).Chosen.Sum(resource => resource.Record.Length + resource.Segments.Sum(segment => (long)segment.Size)); }
        catch (ShogunsBladeBuildException failure) { throw FlavourBuildException.From($"{DonorName} could not be read: {failure.Message}"); }
    }
}
