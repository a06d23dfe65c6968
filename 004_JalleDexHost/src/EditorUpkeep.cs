using JalleDex.Core.Ck3;
using JalleDex.Core.Editor;

namespace JalleDex.Host;

// Before a start, each installed editor's module is brought in line with this build: a manifest that no longer
// matches is rewritten, and a line says so. CK3's files and the mapping are what the editors were made from.
internal static class EditorUpkeep
{
    internal static IReadOnlyList<string> KeepCurrent(string bannerlordRoot, Ck3Files? ck3, string mappingPath)
    {
        var said = new List<string>();
        foreach (EditorBook book in EditorBook.All)
        {
            string folder = EditorModule.Folder(bannerlordRoot, book);
            if (EditorModule.KeepManifestCurrent(book, folder))
                said.Add($"{book.DisplayName}: its module manifest was brought up to date for this build"
                         + (ck3 is null ? " (CK3 not found)." : "."));
        }
        return said;
    }
}
