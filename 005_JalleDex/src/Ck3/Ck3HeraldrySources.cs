using System.Linq;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>Where a game production reads its heraldry from: some folders, each the game or a mod over
/// the one under it, plus what the live state says each picture is used for.</summary>
/// <param name="Files">The game folder and the mods over it, in CK3's load order.</param>
/// <param name="InUse">The heraldry textures the live game shows, with how.</param>
public sealed record Ck3HeraldrySources(
    Ck3Files Files,
    IReadOnlyCollection<Ck3HeraldryTextureUse> InUse)
{
    /// <summary>What live arms show: each one's pattern and its emblems' textures.</summary>
    public static IReadOnlyCollection<Ck3HeraldryTextureUse> TexturesOf(IEnumerable<LiveCoatOfArms> arms)
    {
        // The set merges the same kind and texture named by several coats, and names that match
        // once trimmed.
        var textures = new HashSet<Ck3HeraldryTextureUse>();

        foreach (var coat in arms)
        {
            if (!string.IsNullOrWhiteSpace(coat.Pattern))
                textures.Add(new(Ck3HeraldryAssetKind.Pattern, coat.Pattern.Trim()));

            foreach (var emblem in coat.Emblems)
                if (!string.IsNullOrWhiteSpace(emblem.Texture))
                    textures.Add(new(Ck3HeraldryAssetKind.ColoredEmblem, emblem.Texture.Trim()));
        }

        return textures;
    }

    /// <summary>Every <paramref name="pattern"/> file under <paramref name="folder"/> across the game and
    /// its mods, each with the path the game reads it by once the sources are laid over one another.</summary>
    public IReadOnlyList<(string Relative, string Source)> TexturesIn(string folder, string pattern = "*.dds")
    {
        // The game comes first, then the mods in load order; a file's path is taken from the first
        // of these that holds it.
        var folders = new[] { Files.Game }
            .Concat(Files.Mods.Select(mod => mod.Root))
            .ToArray();

        var textures = new List<(string Relative, string Source)>();

        foreach (var file in Files.Files(folder, pattern, true))
            foreach (var container in folders)
            {
                var relative = Path.GetRelativePath(
                    Path.Combine(container, folder.Replace('/', Path.DirectorySeparatorChar)), file);
                // Here the file lies outside this container's folder; a path on another drive
                // comes back rooted.
                if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
                    continue;

                textures.Add((relative.Replace('\\', '/'), file));
                // Each file is listed once, under the first container that holds it.
                break;
            }

        return textures;
    }
}
