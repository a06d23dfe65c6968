namespace JalleDex.Host;

// Moving JalleDex's data out of its old folder into the data folder. A file already in the new
// folder wins; the old folder goes only once nothing is left in it.
internal sealed record JalleDexDataMove(bool Moved, bool? SourceRemoved, string Summary)
{
    internal static JalleDexDataMove Run(string legacy, string dataRoot)
    {
        string from = Path.GetFullPath(legacy).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string to = Path.GetFullPath(dataRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!Directory.Exists(from) || string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
        {
            return new(false, null, "nothing to move");
        }

        int moved = 0, left = 0;
        var problems = new List<string>();
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(to, file.Substring(from.Length + 1));
            try
            {
                if (File.Exists(target)) { left++; continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target);
                moved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                left++;
                problems.Add(ex.Message);
            }
        }

        bool removed = false;
        if (left == 0)
        {
            try
            {
                Directory.Delete(from, recursive: true);
                removed = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                problems.Add(ex.Message);
            }
        }

        string summary = $"{moved} file(s) moved from {from} to {to}"
            + (left > 0 ? $", {left} left where they were" : "")
            + (removed ? ", and the old folder removed" : ", and the old folder kept")
            + (problems.Count > 0 ? $" ({string.Join("; ", problems.Distinct())})" : "");
        return new(moved > 0, removed, summary);
    }
}
