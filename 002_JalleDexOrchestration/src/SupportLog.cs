using System.Buffers;
using System.Text.Json.Serialization.Metadata;
using JalleDex.Core;
using JalleDex.Core.Ck3;
using JalleDex.Core.Contract;

namespace JalleDex.Orchestration;

/// A log the runtime has on hand, as it goes into a support archive.
public sealed record SupportLog
{
    /// <summary>
    /// Parameter names match the properties so that callers can use named arguments and
    /// deconstruction the same way they would with a positional record.
    /// </summary>
    public SupportLog(string Folder, string Name, string Path)
    {
        this.Folder = Folder;
        this.Name = Name;
        this.Path = Path;
    }

    public string Folder { get; init; }

    public string Name { get; init; }

    public string Path { get; init; }

    /// Its spot in a support archive — <c>folder/name</c>.
    public string InZip => Folder + "/" + Name;

    /// <summary>
    /// The order here matches the constructor, so `var (folder, name, path) = log` reads back
    /// exactly what was passed in.
    /// </summary>
    public void Deconstruct(out string Folder, out string Name, out string Path)
    {
        Folder = this.Folder;
        Name = this.Name;
        Path = this.Path;
    }
}
