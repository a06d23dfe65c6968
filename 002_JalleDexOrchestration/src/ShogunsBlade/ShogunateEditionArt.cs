using System.Runtime;
using System.Linq;
using System.Runtime.InteropServices;
using JalleDex.Core;
using JalleDex.Ck3;

namespace JalleDex.Orchestration.ShogunsBlade;

/// <summary>
/// Makes the edition's art visible to the simulation (<c>shogunate_edition_art_package.py</c>,
/// §3.5): a Shōgunateship has to mint its own armour and banners, and rendering the edition's manifest over the
/// game's packages alone is not enough — a <b>dedicated</b> server never loads the launcher's shared Views
/// project, so the published page's <c>&lt;Prefab&gt;</c>/<c>&lt;MaterialReference&gt;</c> bridges carry their
/// resources (and ShōgunsBlade's) into the simulation. What this writes is <c>shokuho.tpac</c>'s resource
/// <b>section only</b>; absence and closure were proven once when the game read it.
/// </summary>
public static class ShogunateEditionArt
{
    public static int Extract(
        string shokuhoPackages,
        string bannerlord,
        ShogunateEditionArtPlan plan,
        string output,
        Action<double>? progress = null)
        => Extract([shokuhoPackages], bannerlord, plan, output, progress);

    /// <summary>
    /// The same, when the edition is built up from more than one manifest
    /// (<c>shogunate_edition_art_package.Extract(source_packages, …)</c>).
    /// </summary>
    public static int Extract(
        IReadOnlyList<string> sourcePackages,
        string bannerlord,
        ShogunateEditionArtPlan plan,
        string output,
        Action<double>? progress = null)
    {
        // This is checked before any table is read, so an existing output costs no work.
        if (File.Exists(output))
        {
            throw Refuse(output + " already exists; a package is never written over.");
        }

        var selected = Cut(Tables(sourcePackages, bannerlord), plan);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);

        var written = TpacExtractor.Write(output, selected, TpacExtractor.PackageGuid(selected),
            (done, total) => progress?.Invoke(TpacExtractor.Writing(done, total)));
        try
        {
            TpacExtractor.Verify(output, written, (done, total) => progress?.Invoke(TpacExtractor.Checking(done, total)));
        }
        catch
        {
            // A package that fails its check is deleted, so it is never used, and the next run is
            // not refused by the existing-file check.
            File.Delete(output);
            throw;
        }

        // The number of resources written, not bytes.
        return written.Count;
    }

    /// <summary>The byte size of what <see cref="Extract"/> would write.</summary>
    internal static long Size(ArtTables tables, ShogunateEditionArtPlan plan)
        => Cut(tables, plan).Sum(resource => resource.Record.Length
            + resource.Segments.Sum(segment => (long)segment.Size));

    /// <summary>The tables the edition is cut from: shogunate's own sources, the game's, and our own.</summary>
    internal static ArtTables Tables(IReadOnlyList<string> sourcePackages, string bannerlord)
    {
        // shogunate_edition_art_package.tables.
        var sourceRoots = sourcePackages.Select(PyPaths.Resolve).ToList();
        var sourceTables = sourceRoots.Select(
                root => PyPaths.Sorted(PyPaths.Glob(root, "*.tpac")).SelectMany(TpacExtractor.ReadTable).ToList())
            .ToList();
        var source = sourceTables.SelectMany(resources => resources).ToList();
        var game = PyPaths.Sorted(PyPaths.Glob(Path.Combine(bannerlord, "Modules"), "*/AssetPackages/*.tpac"))
            .Where(p => !sourceRoots.Any(root => PyPaths.IsRelativeTo(PyPaths.Resolve(p), root))
                        && !TpacExtractor.ReplacementPackage(p))
            .SelectMany(TpacExtractor.ReadTable).ToList();

        // edition_art_package_sources: a name from two sources is only acceptable when it is the very same
        // resource — the game re-exports, it does not contradict.
        var namesFrom = new Dictionary<(Guid Type, string Lower), (int Package, HashSet<Guid> Guids)>();
        var disagreed = new SortedSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < sourceTables.Count; index++)
        {
            foreach (var resource in sourceTables[index])
            {
                // The key is the type plus the upper-cased name, so names differing only in case
                // collide. Index is the source root, not the file: two .tpac files under one root
                // may repeat a name freely.
                if (!namesFrom.TryGetValue((resource.Type, resource.Name.ToUpperInvariant()), out var seen))
                {
                    namesFrom[(resource.Type, resource.Name.ToUpperInvariant())] = (index, [resource.Guid]);
                }
                else if (seen.Package != index && !seen.Guids.Contains(resource.Guid))
                {
                    // The original-case name goes into an ordinal sorted set, so the refusal lists
                    // each name once, in a stable order.
                    disagreed.Add(resource.Name);
                }
                else
                {
                    seen.Guids.Add(resource.Guid);
                }
            }
        }

        if (disagreed.Count > 0)
        {
            throw Refuse("Shokuho and Dreams of Legends both name these resources for different ones: "
                         + string.Join(", ", disagreed));
        }

        var module = Path.Combine(ShogunsBladeInstall.ModuleFolder(bannerlord), "AssetPackages", "shogunsblade.tpac");
        if (!File.Exists(module))
        {
            throw Refuse("ShōgunsBlade's package is missing (" + module + "): the edition is built on an installed ShōgunsBlade.");
        }

        var ours = TpacExtractor.ReadTable(module);
        // The missing ShōgunsBlade package is reported before empty tables.
        if (source.Count == 0 || game.Count == 0)
        {
            throw Refuse("no source packages or no game packages were found");
        }

        return new ArtTables(source, game, ours);
    }

    /// <summary><c>shogunate_edition_art_package.cut</c>.</summary>
    internal static List<TpacExtractor.Resource> Cut(ArtTables tables, ShogunateEditionArtPlan plan)
    {
        var (source, game, ours) = tables;

        var meshes = aux(plan.Items.Meshes);
        var materials = aux(plan.Items.Materials);
        var bodies = aux(plan.Items.Bodies);
        var variants = aux(plan.Items.NamedVariants);

        var wanted = meshes.Union(materials).Union(plan.Clips).Union(plan.Particles).Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        // Bodies already in wanted are left out here, so each name is asked for once and is
        // reported under only one heading.
        var collision = bodies.Except(wanted, StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
        var named = variants.Except(wanted, StringComparer.Ordinal).Except(collision, StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal).ToList();

        // edition_art_package_cut: ask for every authored name, state who holds it, say what is missing, and
        // only then compute the closure — so one sitting names everything that is wrong at once.
        var sourceNames = source.Select(r => r.Name).ToHashSet(StringComparer.Ordinal);
        var known = game.Concat(ours).Select(r => r.Name).ToHashSet(StringComparer.Ordinal);

        foreach (var (what, names) in new[]
                 {
                     ("named by the edition but in no package", wanted),
                     ("collision bodies in no package (a battle would hang preloading them; substitute a Native body)",
                         collision),
                 })
        {
            // A name fails only when no table holds it. Names held only by the game or
            // ShōgunsBlade pass here but are not packaged.
            var gone = names.Where(n => !sourceNames.Contains(n) && !known.Contains(n)).ToList();
            if (gone.Count > 0)
            {
                throw Refuse(what + ": " + string.Join(", ", gone));
            }
        }

        // Only source-held names seed the closure. Their dependencies are looked up in both the
        // source and the game tables.
        var selected = TpacExtractor.Closure(
            wanted.Concat(collision).Concat(named).Where(sourceNames.Contains).ToList(),
            source, game, Array.Empty<Guid>()).Item1;
        var ourGuids = ours.Select(r => r.Guid).ToHashSet();
        // Resources whose GUID ShōgunsBlade already ships are dropped, so the package adds only
        // what is missing.
        var pack = selected.Where(resource => !ourGuids.Contains(resource.Guid)).ToList();

        // A packaged name that matches a different game or ShōgunsBlade resource would hide it, so
        // it is refused.
        var shadowing = TpacExtractor.Shadowing(pack, game.Concat(ours));
        if (shadowing.Count > 0)
        {
            throw Refuse("these names would shadow a different resource of the game's or ShōgunsBlade's: "
                         + string.Join(", ", shadowing));
        }

        if (pack.Count == 0)
        {
            throw Refuse("the edition has no art of its own to package");
        }

        return pack;
    }

    private static ShogunsBladeBuildException Refuse(string message)
        => ShogunateEditionBuilder.Refuse(message);

    /// <summary>Names from a dictionary's value lists (<c>edition_art_package_aux</c>).</summary>
    internal static List<string> aux(IReadOnlyDictionary<string, List<string>> map)
        => map.Values.SelectMany(v => v).Distinct(StringComparer.Ordinal)
            .OrderBy(n => n, StringComparer.Ordinal).ToList();

    /// <summary>The three tables an edition's art is cut from.</summary>
    internal sealed record ArtTables(
        List<TpacExtractor.Resource> Source,
        List<TpacExtractor.Resource> Game,
        List<TpacExtractor.Resource> ShogunsBlade)
    {
        public HashSet<string> Names()
            => Source.Concat(Game).Concat(ShogunsBlade).Select(r => r.Name).ToHashSet(StringComparer.Ordinal);
    }
}
