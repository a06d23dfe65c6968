using System.Text.Json;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>A side’s leader identity: the character’s handle, name and culture, plus
/// house, dynasty and nickname when known. Any missing fields are left absent.</summary>
public sealed record LiveSideIdentity(
    int Handle,
    string Name,
    string CultureKey,
    string CultureName,
    string? House = null,
    string? Dynasty = null,
    string? Nickname = null,
    string? NicknameKey = null);
