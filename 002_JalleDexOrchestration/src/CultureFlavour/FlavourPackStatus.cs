using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using SharpCompress.Archives.SevenZip;

namespace JalleDex.Orchestration.CultureFlavour;

/// <summary>An optional flavour module and the state of its install.</summary>
public sealed record FlavourPackStatus(string ModuleId, FlavourPackState State, string Problem = "", bool Full = false)
{
    /// <summary>True when the module's state is ready.</summary>
    public bool Ready => State == FlavourPackState.Ready;
}
