using System.Collections.Generic;

namespace JalleDex.Core.Ck3;

/// <summary>
/// One emblem as it was drawn: its texture, its colours and where each drawn
/// copy of it sits.
/// </summary>
public sealed record LiveCoatOfArmsEmblem(
    string Texture,
    LiveCoatOfArmsColors Colors,
    IReadOnlyList<LiveCoatOfArmsInstance> Instances);
