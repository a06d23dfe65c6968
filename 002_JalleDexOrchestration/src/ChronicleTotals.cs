using System.Text.Json;

namespace JalleDex.Orchestration;

/// <summary>
/// Quick totals for a chronicle.
/// </summary>
public sealed record ChronicleTotals(
    int Fought,
    int Won,
    int Lost,
    int Sieges,
    int YourDead,
    int TheirDead,
    int Duels          = 0,
    int DuelsWon       = 0,
    int? ChampionsKilled = null,
    int ByYourHand     = 0,
    int Tournaments    = 0,
    int TournamentsWon = 0);
