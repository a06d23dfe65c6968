using JalleDex.Core.Ck3;


namespace JalleDex.Ck3;

/// <summary>
/// A battle-result block read back out of the game.
/// </summary>
/// <param name="Address">Where the block is.</param>
/// <param name="AttackerCommander">The character the war's attacking side was led by.</param>
/// <param name="AttackerMen">The men that side fielded.</param>
/// <param name="AttackerCasualties">The dead it counted among them.</param>
/// <param name="DefenderCommander">The character the defending side was led by.</param>
/// <param name="DefenderMen">The men that side fielded.</param>
/// <param name="DefenderCasualties">Its dead.</param>
/// <param name="Location">Where the battle was.</param>
/// <param name="WarScore">The battle's war score, in hundred-thousandths.</param>
/// <param name="AttackerWon">Whether the war's attacking side is the winner.</param>
/// <param name="AttackerInitiated">Whether the war's attacking side is the one that attacked here.</param>
public sealed record AssaultRecordRead(
    long Address,
    int AttackerCommander,
    int AttackerMen,
    int AttackerCasualties,
    int DefenderCommander,
    int DefenderMen,
    int DefenderCasualties,
    long Location,
    long WarScore,
    bool AttackerWon,
    bool AttackerInitiated);

/// <summary>
/// What the assault's battle was put on CK3's books as.
/// </summary>
/// <param name="Recorded">Whether CK3 made the assault's battle this time.</param>
/// <param name="Said">The one line that says what happened, and what it could not say.</param>
/// <param name="Result">The war's last battle result as read back, when there is one to show.</param>
public sealed record AssaultRecorded(bool Recorded, string Said, AssaultRecordRead? Result = null);
