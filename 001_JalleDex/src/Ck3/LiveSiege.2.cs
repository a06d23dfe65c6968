using JalleDex.Core.Battlefield;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3;

/// <summary>
/// One besieged defender, as the save carries it.
/// </summary>
public sealed record LiveSiegeDefender(int Handle, bool Occupied, string Why)
{
    /// <summary>Is the post held by a character still present in the save.</summary>
    public bool Known => PackedHandle.IsPresent(Handle);
}

/// <summary>
/// A siege in which a character takes part, with the side the character is on.
/// </summary>
public sealed record PlayerSiege(LiveSiege Siege, LiveSiegeDefender Defender, PlayerSide Side)
{
    /// <summary>Is the character on the first side.</summary>
    public bool Attacks => Side.SideIndex == 0;

    /// <summary>Is the character on the second side.</summary>
    public bool Defends => Side.SideIndex == 1;

    /// <summary>Is the character on either side.</summary>
    public bool Fights => Attacks || Defends;
}

/// <summary>
/// A battle in the record — the two sides as it carried them, and where the save put it.
/// </summary>
public sealed record LiveBattle(
    int Id,
    long Address,
    int State,
    int Winner,
    System.Collections.Generic.IReadOnlyList<LiveSide> Sides,
    int? Province = null,
    string? LandednessNote = null,
    string? GarrisonNote = null)
{
    /// <summary>Is it the pursuit.</summary>
    public bool IsInPursuit => State == 2;

    /// <summary>Has it been won, and is nothing left but the books.</summary>
    public bool IsFinalising => State == 3;

    /// <summary>Can a character still throw themselves in.</summary>
    public bool IsFightable => State == 0 || State == 1;

    /// <summary>Is it past its opening.</summary>
    public bool IsReadyToFight => State == 1;

    /// <summary>In words a person would use.</summary>
    public string StateName => State switch
    {
        1 => "ongoing",
        0 => "pending",
        2 => "pursuit",
        3 => "finalising",
        _ => "unrecognised",
    };

    /// <summary>Which side won, or <c>null</c> while there is none to have.</summary>
    public int? WinningSide => Winner == -1 ? null : Winner;
}
