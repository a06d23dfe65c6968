/*
 * Scans the XML files in module data folders to collect, for each item, the mesh names it can
 * render with, plus its team-color, tableau and material-override flags. Own folders are read
 * first, then extra folders that supply crafting pieces only. Within a folder, files are read in
 * case-insensitive path order, and that order decides which duplicate piece wins. Pieces from all
 * files go into one table, and crafted items are resolved against it only after every file has
 * been read, so a crafted item can name pieces defined in a later file or folder.
 */
using System.Xml;

namespace JalleDex.Orchestration.Engine.Shaders;

/// <summary>
/// Holds one entry per Item or CraftedItem; Meshes may repeat names and is empty when the item
/// names none.
/// </summary>
public sealed record ItemShaderSource(
    string Id,
    IReadOnlyList<string> Meshes,
    bool TeamColor,
    bool Tableau,
    IReadOnlyList<string> MaterialOverrides);

public static class ItemShaderSources
{
    /// <summary>
    /// Suffixes added to an item's base mesh, so mesh helm yields helm, helm_male, helm_female,
    /// helm_slim, helm_converted and helm_converted_slim.
    /// </summary>
    public static readonly string[] Forms = ["", "_male", "_female", "_slim", "_converted", "_converted_slim"];

    public static IReadOnlyList<ItemShaderSource> Read(
        IEnumerable<string> moduleDataFolders,
        IEnumerable<string>? pieceFolders = null)
    {
        // Maps a piece id to its mesh list using ordinal comparison; it is shared across all files
        // and read only in the final crafted pass.
        var pieces = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var items = new List<ItemShaderSource>();
        // Crafted items wait here until the piece table is complete.
        var crafted = new List<(string Id, List<string> Pieces)>();

        // Order file paths case insensitively.
        static int Ordered(string left, string right) => StringComparer.OrdinalIgnoreCase.Compare(left, right);

        var own = moduleDataFolders.Where(Directory.Exists).ToList();
        // An extra folder that matches an own folder, ignoring case, is dropped, so that folder is
        // read once as an own folder and its items are kept.
        var others = (pieceFolders ?? Array.Empty<string>())
            .Where(Directory.Exists)
            .Where(folder => !own.Contains(folder, StringComparer.OrdinalIgnoreCase));

        foreach (var (folder, fromOther) in own.Select(folder => (folder, false))
                     .Concat(others.Select(folder => (folder, true))))
        {
            var files = Directory.GetFiles(folder, "*.xml")
                .OrderBy(path => path, Comparer<string>.Create(Ordered))
                .ToList();

            foreach (var file in files)
            {
                XmlDocument xml;
                try
                {
                    // DTDs are ignored and no resolver is set, so no external DTD or entity is
                    // fetched while loading.
                    xml = new XmlDocument { XmlResolver = null };
                    using var reader = XmlReader.Create(file, new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Ignore,
                        XmlResolver = null
                    });
                    // Only XmlException is caught, so file access errors while loading still
                    // propagate and stop the whole read.
                    xml.Load(reader);
                }
                catch (XmlException)
                {
                    // A malformed file is skipped.
                    continue;
                }

                // GetElementsByTagName matches at any depth; a piece's mesh list is its own mesh
                // followed by each BladeData holster mesh.
                foreach (XmlElement piece in xml.GetElementsByTagName("CraftingPiece"))
                {
                    var meshes = new List<string>();
                    var mesh = piece.GetAttribute("mesh");
                    if (mesh is { Length: > 0 })
                    {
                        meshes.Add(mesh);
                    }

                    foreach (var data in piece.GetElementsByTagName("BladeData").Cast<XmlElement>())
                    {
                        var holster = data.GetAttribute("holster_mesh");
                        if (holster is { Length: > 0 })
                        {
                            meshes.Add(holster);
                        }
                    }

                    // Pieces from other folders only fill in ids that are still missing.
                    if (!fromOther || !pieces.ContainsKey(piece.GetAttribute("id")))
                    {
                        // In own folders a later definition of the same id replaces the earlier
                        // one, so file and folder order decide which one wins.
                        pieces[piece.GetAttribute("id")] = meshes;
                    }
                }

                // Extra folders stop here, and their Item and CraftedItem entries are ignored.
                if (fromOther)
                {
                    continue;
                }

                foreach (XmlElement item in xml.GetElementsByTagName("Item"))
                {
                    var meshes = new List<string>();
                    var mesh = item.GetAttribute("mesh");
                    if (mesh is { Length: > 0 })
                    {
                        // Only the base mesh gets the form suffixes; holster, flying, horse and
                        // reins meshes are added exactly as written.
                        meshes.AddRange(Forms.Select(form => mesh + form));
                    }

                    foreach (var attribute in new[] { "holster_mesh", "holster_mesh_with_weapon", "flying_mesh" })
                    {
                        var extra = item.GetAttribute(attribute);
                        if (extra is { Length: > 0 })
                        {
                            meshes.Add(extra);
                        }
                    }

                    var overrides = new List<string>();
                    // Horse Mesh names become extra meshes, while Horse Material names go into the
                    // overrides list rather than the mesh list.
                    foreach (var el in item.GetElementsByTagName("Horse").Cast<XmlElement>())
                    {
                        foreach (var variant in el.GetElementsByTagName("Mesh").Cast<XmlElement>())
                        {
                            var name = variant.GetAttribute("name");
                            if (name is { Length: > 0 })
                            {
                                meshes.Add(name);
                            }
                        }

                        foreach (var material in el.GetElementsByTagName("Material").Cast<XmlElement>())
                        {
                            var name = material.GetAttribute("name");
                            if (name is { Length: > 0 })
                            {
                                overrides.Add(name);
                            }
                        }
                    }

                    foreach (var armor in item.GetElementsByTagName("Armor").Cast<XmlElement>())
                    {
                        foreach (var attribute in new[] { "reins_mesh", "reins_rope_mesh" })
                        {
                            var extra = armor.GetAttribute(attribute);
                            if (extra is { Length: > 0 })
                            {
                                meshes.Add(extra);
                            }
                        }
                    }

                    var teamColor = false;
                    // Team color is on if any Flags element under the item has UseTeamColor equal
                    // to true in any letter case; a missing attribute counts as false.
                    foreach (var flags in item.GetElementsByTagName("Flags").Cast<XmlElement>())
                    {
                        teamColor |= string.Equals(flags.GetAttribute("UseTeamColor"), "true", StringComparison.OrdinalIgnoreCase);
                    }
                    var tableau = string.Equals(item.GetAttribute("using_tableau"), "true", StringComparison.OrdinalIgnoreCase);

                    items.Add(new ItemShaderSource(
                        item.GetAttribute("id"),
                        meshes,
                        teamColor,
                        tableau,
                        overrides));
                }

                // Crafted items come only from own folders; their piece ids are kept unchecked
                // here and resolved after all files are read.
                foreach (XmlElement item in xml.GetElementsByTagName("CraftedItem"))
                {
                    var pieceRefs = new List<string>();
                    foreach (var slot in item.GetElementsByTagName("Piece").Cast<XmlElement>())
                    {
                        pieceRefs.Add(slot.GetAttribute("id"));
                    }

                    crafted.Add((item.GetAttribute("id"), pieceRefs));
                }
            }
        }

        foreach (var (id, pieceRefs) in crafted)
        {
            // Meshes of the referenced pieces are joined in slot order; an unknown id adds
            // nothing, and a piece referenced twice adds its meshes twice.
            var meshes = pieceRefs.SelectMany(piece => pieces.TryGetValue(piece, out var found) ? found : []).ToList();
            // Crafted items never carry team color, tableau or overrides, and they come after all
            // plain items whatever their file order.
            items.Add(new ItemShaderSource(id, meshes, false, false, []));
        }

        return items;
    }
}
