using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using JalleDex.Core;
using JalleDex.Orchestration.LateCultures;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// Puts downloaded module folders into Bannerlord's Modules folder.
/// Only the folders naming the wanted module ids are taken from an archive,
/// and a certified download is first checked file by file against the size
/// and SHA-256 published for it.
/// </summary>
public static class ModuleDownloadInstall
{
    private const string BensArmoryId = "Ben's Armory";

    /// <summary>XIIIc Armory, exactly as its locked source describes it.</summary>
    public static ModuleDownload XiiicArmory()
    {
        var (nexusId, files) = LateCulturesInstall.LockedSource("XIIIc Armory");
        return new ModuleDownload("XIIIc Armory", nexusId, "XIIIcArmory", files);
    }

    /// <summary>Every version of Ben's Armory that is accepted, exactly as its locked sources describe them.</summary>
    public static IReadOnlyList<ModuleDownload> BensArmory() =>
        LateCulturesInstall.LockedSources(BensArmoryId)
            .Select(locked => new ModuleDownload(BensArmoryId, locked.Version, BensArmoryId, locked.Files))
            .ToList()
            .AsReadOnly();

    /// <param name="bannerlordRoot">Bannerlord's game folder.</param>
    /// <param name="archive">The downloaded archive.</param>
    /// <param name="expected">The version that archive is said to be, exactly as published.</param>
    /// <param name="progress">Reported from 0 to 1.</param>
    /// <returns>The folder now in Modules.</returns>
    public static string Install(
        string bannerlordRoot,
        string archive,
        ModuleDownload expected,
        IProgress<double>? progress = null,
        CancellationToken cancellation = default)
    {
        return Install(bannerlordRoot, archive, [expected], progress, cancellation);
    }

    /// <param name="bannerlordRoot">Bannerlord's game folder.</param>
    /// <param name="archive">The downloaded archive.</param>
    /// <param name="accepted">Every version this module is made for; the archive must match one exactly.</param>
    /// <param name="progress">Reported from 0 to 1.</param>
    /// <returns>The folder now in Modules.</returns>
    public static string Install(
        string bannerlordRoot,
        string archive,
        IReadOnlyList<ModuleDownload> accepted,
        IProgress<double>? progress = null,
        CancellationToken cancellation = default)
    {
        // Every accepted version must share one module id, since a single id is searched for in
        // the archive and in Modules. An empty list is rejected here.
        if (accepted.Count == 0
            || accepted.Any(download => download.ModuleId != accepted[0].ModuleId))
            throw new ArgumentException("The versions accepted are of one module.", nameof(accepted));

        string moduleId = accepted[0].ModuleId;
        string root = Path.GetFullPath(bannerlordRoot);
        string modules = Path.Combine(root, "Modules");
        if (!Directory.Exists(modules))
            throw new InvalidDataException("Bannerlord's Modules folder is missing.");

        // A fresh id per run keeps the scratch folders of two runs, or leftovers from a run that
        // was cut short, from colliding.
        string run = Guid.NewGuid().ToString("N");
        // Scratch folders sit in the game folder beside Modules so that Directory.Move stays on
        // one volume, where it can work.
        string staging = Path.Combine(root, $".jalledex-unpacking-{run}");
        string aside = Path.Combine(root, $".jalledex-replaced-{run}");
        try
        {
            // Extraction fills 0 to 0.85 of the progress and checking fills the rest.
            DownloadedArchive.Extract(
                archive, staging, name => name,
                new Scaled(progress, 0, 0.85), cancellation);

            string moduleRoot = ModuleRoot(staging, moduleId)
                ?? throw new InvalidDataException(
                    $"This download holds no {moduleId} module.");
            // A manifest without a Version reads as empty and then has to match an accepted
            // version exactly like any other.
            string version = (string?)ReadXml(Path.Combine(moduleRoot, "SubModule.xml"))
                .Root?.Element("Version")?.Attribute("value") ?? "";
            ModuleDownload expected = accepted.FirstOrDefault(download => download.Version == version)
                ?? throw new InvalidDataException(
                    $"This download is {moduleId} {version}; JalleDex is made for "
                    + string.Join(" or ", accepted.Select(download => download.Version)) + ".");

            // Everything is checked before Modules is touched, so a download that differs leaves
            // Modules as it was.
            Check(moduleRoot, expected, new Scaled(progress, 0.85, 1), cancellation);

            string? installed = Installed(modules, expected.ModuleId);
            // An existing install is replaced in place under its own folder name. A module sitting
            // at the archive's top level has no folder name of its own, so the published one is
            // used.
            string destination = installed
                ?? Path.Combine(modules, string.Equals(moduleRoot, staging, StringComparison.OrdinalIgnoreCase)
                    ? expected.FolderName : Path.GetFileName(moduleRoot));
            // A folder of that name that holds another module's id is never overwritten.
            if (installed is null && Directory.Exists(destination))
                throw new InvalidDataException(
                    $"Modules\\{Path.GetFileName(destination)} already holds another module.");

            // The old install is set aside rather than deleted, so it can be put back if the move
            // in fails.
            if (installed is not null) Directory.Move(installed, aside);
            try
            {
                Directory.Move(moduleRoot, destination);
            }
            catch
            {
                // The old install goes back only if the failed move left its place empty.
                if (installed is not null && !Directory.Exists(installed))
                    Directory.Move(aside, installed);
                throw;
            }
            // The replaced copy is dropped only once the new folder is in. Remove ignores a
            // failure to delete, so a leftover may remain.
            Remove(aside);
            if (progress is not null) progress.Report(1);
            return destination;
        }
        finally
        {
            // Runs on success too. A module moved out of staging is no longer there to delete.
            Remove(staging);
        }
    }

    /// <summary>
    /// RBM may come as two folders in one archive: RBM itself and RBM_WS. Each the archive
    /// holds is moved across together or not at all, so that a download never leaves Modules
    /// running one and not the other. Checked against nothing.
    /// </summary>
    /// <returns>RBM's version, as its SubModule.xml names it.</returns>
    public static string InstallRbm(
        string bannerlordRoot,
        string archive,
        IProgress<double>? progress = null,
        CancellationToken cancellation = default)
    {
        string root = Path.GetFullPath(bannerlordRoot);
        string modules = Path.Combine(root, "Modules");
        if (!Directory.Exists(modules))
            throw new InvalidDataException("Bannerlord's Modules folder is missing.");

        string run = Guid.NewGuid().ToString("N");
        string staging = Path.Combine(root, $".jalledex-unpacking-{run}");
        string aside = Path.Combine(root, $".jalledex-replaced-{run}");
        try
        {
            DownloadedArchive.Extract(
                archive, staging, name => name,
                new Scaled(progress, 0, 0.95), cancellation);

            string rbm = ModuleRoot(staging, "RBM")
                ?? throw new InvalidDataException(
                    "This download holds no RBM module. Choose the RBM file from its public releases.");
            // A missing Version gives an empty result rather than an error.
            string? version = (string?)ReadXml(Path.Combine(rbm, "SubModule.xml"))
                .Root?.Element("Version")?.Attribute("value");
            // RBM_WS is optional. Without it, only RBM is moved.
            string? rbmWs = ModuleRoot(staging, "RBM_WS");

            List<(string Source, string Id)> parts = [];
            if (rbmWs is not null) parts.Add((rbmWs, "RBM_WS"));
            parts.Add((rbm, "RBM"));
            // The parts that were there go back when another cannot go in.
            MoveAllIn(modules, parts, aside);
            if (progress is not null) progress.Report(1);
            return version ?? string.Empty;
        }
        finally
        {
            Remove(staging);
        }
    }

    /// <summary>
    /// The culture flavour add-ons are made from other mods. Whatever of them the chosen
    /// archives hold is moved into Modules together or not at all. Checked against nothing,
    /// as RBM is.
    /// </summary>
    public static FlavourSourcesInstalled InstallFlavourSources(
        string bannerlordRoot,
        IReadOnlyList<string> archives,
        IProgress<double>? progress = null,
        CancellationToken cancellation = default)
    {
        string root = Path.GetFullPath(bannerlordRoot);
        string modules = Path.Combine(root, "Modules");
        if (!Directory.Exists(modules))
            throw new InvalidDataException("Bannerlord's Modules folder is missing.");

        string[] wanted = BannerlordModuleFolder.CultureFlavourAddOns
            .SelectMany(BannerlordModuleFolder.FlavourDonors).ToArray();
        List<(string Source, string Id)> parts = [];
        List<string> empty = [];

        // Progress goes by the archives' sizes, not by how many are done.
        double[] size = archives.Select(archive => (double)Math.Max(1, new FileInfo(archive).Length)).ToArray();
        double everything = size.Sum();
        double done = 0;
        string run = Guid.NewGuid().ToString("N");
        string staging = Path.Combine(root, $".jalledex-unpacking-{run}");
        string aside = Path.Combine(root, $".jalledex-replaced-{run}");
        try
        {
            for (int i = 0; i < archives.Count; i++)
            {
                cancellation.ThrowIfCancellationRequested();
                // Each archive unpacks into its own numbered folder, so folders of the same name
                // in two archives cannot collide.
                string archiveRoot = Path.Combine(staging, i.ToString());
                double next = done + size[i];
                DownloadedArchive.Extract(
                    archives[i], archiveRoot, name => name,
                    new Scaled(progress, 0.95 * (done / everything), 0.95 * (next / everything)), cancellation);
                var bundled = wanted
                    .Select(id => (Root: ModuleRoot(archiveRoot, id), Id: id))
                    .Where(module => module.Root is not null)
                    .Select(module => (Source: module.Root!, module.Id))
                    .ToList();
                // Archives that hold none of the wanted mods are reported back by name.
                if (bundled.Count == 0) empty.Add(Path.GetFileName(archives[i]));
                parts.AddRange(bundled);
                done = next;
            }
            if (parts.Count == 0)
                throw new InvalidDataException(empty.Count == 1
                    ? $"{empty[0]} holds none of the mods Culture Pack Flavour is made from."
                    : "None of the files chosen holds a mod Culture Pack Flavour is made from: "
                        + $"{string.Join(", ", empty)}.");

            // A mod found in more than one archive is taken from the last of them.
            IEnumerable<(string Source, string Id)> moved = parts
                .GroupBy(module => module.Id, StringComparer.Ordinal)
                .Select(copies => copies.Last());
            // This is the last point where cancelling helps. Once the moves start, they run to the
            // end or roll back.
            cancellation.ThrowIfCancellationRequested();
            MoveAllIn(modules, moved, aside);
            if (progress is not null) progress.Report(1);
            return new([.. parts.Select(module => module.Id)], empty);
        }
        finally
        {
            Remove(staging);
        }
    }

    private sealed record Moved(string Destination, string? Replaced, string AsideAs);

    /// <summary>
    /// Moves each part into Modules. If one cannot go in, those already moved are taken out
    /// again and the folders they replaced put back, so that a download never ends up running
    /// one and not the rest.
    /// </summary>
    private static void MoveAllIn(string modules, IEnumerable<(string Source, string Id)> parts, string aside)
    {
        List<Moved> moved = [];
        try
        {
            foreach ((string root, string id) in parts)
                moved.Add(MoveIn(modules, root, id, Path.Combine(aside, id)));
        }
        catch
        {
            // The undo runs in reverse order, so each module's old folder returns after the folder
            // that replaced it is gone.
            foreach ((string destination, string? replaced, string asideAs) in moved.AsEnumerable().Reverse())
            {
                Remove(destination);
                if (replaced is not null && Directory.Exists(asideAs) && !Directory.Exists(replaced))
                    Directory.Move(asideAs, replaced);
            }
            // aside is deleted only when empty, so a replaced folder that could not be put back
            // stays there rather than being lost.
            if (Directory.Exists(aside)
                && !Directory.EnumerateFileSystemEntries(aside).Any())
                Directory.Delete(aside);
            throw;
        }
        Remove(aside);
    }

    /// <summary>Moves one module in, setting the folder it replaces aside as <paramref name="asideAs"/>.</summary>
    private static Moved MoveIn(
        string modules, string root, string moduleId, string asideAs)
    {
        string? installed = Installed(modules, moduleId);
        // With nothing installed, the new folder is named after the module id.
        string destination = installed ?? Path.Combine(modules, moduleId);
        if (installed is null && Directory.Exists(destination))
            throw new InvalidDataException(
                $"Modules\\{Path.GetFileName(destination)} already holds another module.");

        if (installed is not null)
        {
            // The aside folder is only made when something is actually replaced.
            Directory.CreateDirectory(Path.GetDirectoryName(asideAs)!);
            Directory.Move(installed, asideAs);
        }
        try
        {
            Directory.Move(root, destination);
        }
        catch
        {
            if (installed is not null && !Directory.Exists(installed))
                Directory.Move(asideAs, installed);
            throw;
        }
        return new(destination, installed, asideAs);
    }

    private static string? ModuleRoot(string staging, string moduleId)
    {
        // Only the staging folder itself and its direct subfolders are searched, and ids match
        // case-sensitively. Two matches throw rather than picking one.
        List<string> matches = Enumerable.Concat([staging], Directory.EnumerateDirectories(staging))
            .Where(folder => File.Exists(Path.Combine(folder, "SubModule.xml"))
                && (string?)ReadXml(Path.Combine(folder, "SubModule.xml")).Root?.Element("Id")?.Attribute("value")
                    == moduleId)
            .ToList();
        return matches.Count switch
        {
            0 => null,
            1 => Path.GetFullPath(matches[0]),
            _ => throw new InvalidDataException(
                $"This download holds {moduleId} more than once."),
        };
    }

    /// <summary>The folder already installed as <paramref name="moduleId"/>, wherever it sits.</summary>
    private static string? Installed(string modules, string moduleId) =>
        Directory.EnumerateDirectories(modules).FirstOrDefault(folder =>
        {
            // Only direct subfolders of Modules are looked at, and the first folder whose id
            // matches wins.
            string manifest = Path.Combine(folder, "SubModule.xml");
            try
            {
                return File.Exists(manifest)
                    && (string?)ReadXml(manifest).Root?.Element("Id")?.Attribute("value") == moduleId;
            }
            // Somebody's broken folder is not this module's install, and a
            // folder that would not even open is certainly not it.
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or XmlException)
            {
                return false;
            }
        });

    /// <summary>
    /// Every file the project published, at exactly the size and to the hash.
    /// </summary>
    private static void Check(
        string root, ModuleDownload expected, IProgress<double> progress, CancellationToken cancellation)
    {
        // Each file counts as at least one byte, so empty files still move the progress and total
        // is never zero. For files of 0 and 99 bytes, total is 100 and the first reports 0.01.
        long total = Math.Max(1, expected.Files.Sum(file => Math.Max(1, file.Size)));
        long done = 0;
        foreach ((string path, long size, string sha256) in expected.Files)
        {
            cancellation.ThrowIfCancellationRequested();
            // Published paths use '/'. Files in the download that are not listed are never looked
            // at.
            string file = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
            // The resolved path must stay under root, so a published path with ".." cannot reach
            // outside it. The size is compared before the costlier hash.
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || !File.Exists(file) || new FileInfo(file).Length != size)
                throw new InvalidDataException(
                    $"This download is not {expected.ModuleId} {expected.Version} as published: {path} differs.");
            using (FileStream stream = File.OpenRead(file))
                if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant()
                    != sha256)
                    throw new InvalidDataException(
                        $"This download is not {expected.ModuleId} {expected.Version} as published: {path} differs.");
            done += Math.Max(1, size);
            progress.Report((double)done / total);
        }
    }

    // The manifest is read with DTDs prohibited and no resolver.
    private static XDocument ReadXml(string path)
    {
        using XmlReader reader = XmlReader.Create(path, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
        });
        return XDocument.Load(reader);
    }

    private static void Remove(string folder)
    {
        try
        {
            // A folder that cannot be deleted is left behind instead of failing an install that
            // already succeeded.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only scratch space.
        }
    }

    /// <summary>
    /// Reports a stage's progress scaled onto its stretch of the whole.
    /// </summary>
    private sealed class Scaled : IProgress<double>
    {
        private readonly IProgress<double>? whole;
        private readonly double from, to;

        public Scaled(IProgress<double>? whole, double from, double to)
        {
            this.whole = whole;
            this.from = from;
            this.to = to;
        }

        public void Report(double value)
        {
            // Values are clamped to 0..1 first. From 0.85 to 1, a report of 0.5 becomes 0.925.
            // With no whole, nothing is reported.
            whole?.Report(from + (to - from) * Math.Clamp(value, 0, 1));
        }
    }
}
