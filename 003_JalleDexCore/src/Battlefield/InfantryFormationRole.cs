namespace JalleDex.Core.Battlefield;

/// <summary>
/// How an infantry body fights: with spears, as an assault, or as foot archers.
/// </summary>
public readonly record struct InfantryFormationRole(bool FightsWithSpears, bool Assault,
                                                    bool FootArcher = false);
