/*
 * Bundles optional battle and commander details into one immutable record with value equality;
 * every nullable member defaults to null, so a caller sets only the values it has and can tell
 * unset from zero or false.
 */
namespace JalleDex.Core.Battlefield;


/// <summary>
/// PreferVoicedRally is the only flag that defaults to true; RequirePinnedProductionVoice,
/// UseCharacterScoring and MedievalSpeeches default to false.
/// </summary>
public sealed record CommanderSpeechContext(
    bool? IsAttacker = null,
    bool? IsSiege = null,
    float? FriendlyToEnemyRatio = null,
    string? BattleSeed = null,
    int? CommanderTacticsMultiplier = null,
    int? CommanderSpeechPositiveMartial = null,
    bool PreferVoicedRally = true,
    string? Ground = null,
    int? WallLevel = null,
    int? Breaches = null,
    string? PinnedVoiceId = null,
    bool RequirePinnedProductionVoice = false,
    bool UseCharacterScoring = false,
    M2twSpeechPack? MedievalPack = null,
    bool MedievalSpeeches = false,
    string? EnemyCultureKey = null,
    float? FriendlyHorse = null,
    float? EnemyHorse = null,
    float? FriendlyMissiles = null,
    float? EnemyMissiles = null,
    M2twTakeDeck? MedievalTakes = null);
