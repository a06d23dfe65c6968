namespace JalleDex.Core.Battlefield;

/// <summary>
/// The battle-AI choices: the ids they are saved under, which pieces of JalleDex's own
/// AI each of them runs, and what is said of RBM's AI under each.
/// </summary>
public static class BattleAi
{
    /// <summary>Bannerlord's own AI, no JalleDex behaviour inside a battle</summary>
    public const string BannerlordId = "bannerlord";

    /// <summary>RBM's AI, JalleDex's own turned off inside a battle</summary>
    public const string RbmId = "rbm";

    /// <summary>The id <see cref="BattleAiChoice.JalleDex"/> is saved under</summary>
    public const string JalleDexId = "jalledex";

    /// <summary>The id <see cref="BattleAiChoice.JalleDexV2"/> is saved under</summary>
    public const string JalleDexV2Id = "jalledex2";

    /// <summary>The id <see cref="BattleAiChoice.JalleDexV3"/> is saved under</summary>
    public const string JalleDexV3Id = "jalledex3";

    /// <summary>
    /// The choice the setting starts on: JalleDex's own v1.
    /// </summary>
    public const BattleAiChoice Default = BattleAiChoice.JalleDex;

    /// <summary>
    /// The AI a battle is started on when nothing was asked for.
    /// </summary>
    /// <param name="version">Retired; every start answers the same AI now</param>
    public static BattleAiChoice AppDefault(string version) => BattleAiChoice.JalleDexV3;

    /// <summary>
    /// Whether the battle being played runs on the v3 side; true until set otherwise.
    /// </summary>
    public static bool ThisBattleIsV3
    {
        // Volatile reads and writes let a value set on one thread be seen by another without a
        // lock.
        get => System.Threading.Volatile.Read(ref _thisBattleIsV3);
        set => System.Threading.Volatile.Write(ref _thisBattleIsV3, value);
    }

    /// <summary>
    /// Starts true, so reading it before anything sets it answers v3, the same side AppDefault
    /// gives.
    /// </summary>
    private static bool _thisBattleIsV3 = true;

    /// <summary>
    /// These ids are what gets saved. Renaming one makes the old saved id unknown, and TryParse
    /// then reads it as v1. Every choice needs an arm here: otherwise IdOf throws, and so does
    /// TryParse, which calls it for every enum value.
    /// </summary>
    public static string IdOf(BattleAiChoice choice) => choice switch
    {
        BattleAiChoice.JalleDex => JalleDexId,
        BattleAiChoice.JalleDexV2 => JalleDexV2Id,
        BattleAiChoice.JalleDexV3 => JalleDexV3Id,
        BattleAiChoice.Bannerlord => BannerlordId,
        BattleAiChoice.Rbm => RbmId,
        _ => throw new System.ArgumentOutOfRangeException(nameof(choice), choice, "no such battle AI"),
    };

    /// <summary>
    /// Parses a saved or typed id, ordinal and exact; an unknown id reads as
    /// <see cref="BattleAiChoice.JalleDex"/>.
    /// </summary>
    public static bool TryParse(string id, out BattleAiChoice choice)
    {
        // Walks every defined choice and takes the first whose id matches, so ids must stay
        // distinct.
        foreach (BattleAiChoice candidate in System.Enum.GetValues(typeof(BattleAiChoice)))
        {
            // The comparison is ordinal and exact, so case and spaces matter. A null id matches no
            // choice and ends in false.
            if (System.StringComparer.Ordinal.Equals(id, IdOf(candidate)))
            {
                choice = candidate;
                return true;
            }
        }

        // The out value is always set. An unknown id gives v1 (the same as Default, not
        // AppDefault's v3), so callers that ignore the result get v1.
        choice = BattleAiChoice.JalleDex;
        return false;
    }

    /// <summary>Parses an id written by a config by hand, falling back to JalleDex's own v1</summary>
    public static BattleAiChoice FromRequest(string id) =>
        id is null ? BattleAiChoice.JalleDex :
        TryParse(id, out var choice) ? choice :
        BattleAiChoice.JalleDex;

    // Whether JalleDex's own AI is the one in the battle.
    public static bool IsJalleDex(BattleAiChoice choice) => choice is BattleAiChoice.JalleDex or BattleAiChoice.JalleDexV2 or BattleAiChoice.JalleDexV3;

    // Every piece since the release runs under the v2 and v3 choices.
    public static bool HasTheNewPieces(BattleAiChoice choice) => choice is BattleAiChoice.JalleDexV2 or BattleAiChoice.JalleDexV3;

    // The pieces made since the release, which the v1 choice never runs.
    public static bool OnlyInV2(JalleDexAi piece) => piece is
        JalleDexAi.WingOrders or JalleDexAi.InfantryKeepsRanks
        or JalleDexAi.OtherArmiesFire or JalleDexAi.SpearRules
        or JalleDexAi.HorseCharges
        or JalleDexAi.ShieldsAndSpears
        or JalleDexAi.FormedAdvance
        or JalleDexAi.ArmyBrain
        or JalleDexAi.CavalryKeepTheirSide
        or JalleDexAi.RamCrew
        or JalleDexAi.RegimentsKeepTheirWidth
        or JalleDexAi.HoldAgainstCavalry
        or JalleDexAi.LaddersFedFromBehind
        or JalleDexAi.LadderStream
        or JalleDexAi.EveryWayIn;

    /// <summary>
    /// Whether <paramref name="piece"/> runs in a battle played under <paramref name="choice"/>.
    /// Three pieces run under every choice.
    /// </summary>
    public static bool Runs(JalleDexAi piece, BattleAiChoice choice) =>
        piece is JalleDexAi.BattleDeployment or JalleDexAi.StrongholdBench or JalleDexAi.CastleArcherPosts
            || (OnlyInV2(piece) ? HasTheNewPieces(choice) : IsJalleDex(choice));

    /// <summary>
    /// What RBM's AI is doing in a battle played under <paramref name="choice"/>,
    /// <paramref name="rbmAiInTheGame"/> saying whether RBM's own AI is in the game at all.
    /// </summary>
    public static RbmAiInTheBattle ForRbm(BattleAiChoice choice, bool rbmAiInTheGame) =>
        !rbmAiInTheGame ? RbmAiInTheBattle.NotInTheGame
        : choice == BattleAiChoice.Rbm ? RbmAiInTheBattle.Kept
        : RbmAiInTheBattle.TakenOff;

    /// <summary>
    /// RBM Stance's posture and stamina, which go with RBM's AI;
    /// <paramref name="stanceInTheGame"/> says whether they are in the game at all.
    /// </summary>
    public static RbmAiInTheBattle ForRbmStance(BattleAiChoice choice, bool stanceInTheGame) =>
        ForRbm(choice, stanceInTheGame);

    /// <summary>True only while RBM's AI is kept in the battle</summary>
    public static bool TakesOffRbmSiegeMorale(RbmAiInTheBattle rbm) =>
        rbm == RbmAiInTheBattle.Kept;

    /// <summary>The line shown beside the setting's options; <paramref name="choice"/> is the option being shown</summary>
    public static string Said(BattleAiChoice choice) => choice switch
    {
        BattleAiChoice.JalleDex =>
            "JalleDex's own, v1: its deployment and its battle AI as released",
        BattleAiChoice.JalleDexV2 =>
            "JalleDex's own, v2: its deployment and its battle AI with every piece since the release, as in 0.9.9.4-d",
        BattleAiChoice.JalleDexV3 =>
            "JalleDex's own, v3: v2 and everything made for its battle AI after 0.9.9.4-d",
        BattleAiChoice.Bannerlord =>
            "Bannerlord's own: none of JalleDex's deployment or battle AI, and none of RBM's; the AI armies keep their regiments and the lord can make for his keep",
        _ => "RBM's: none of JalleDex's deployment or battle AI; the AI armies keep their regiments and the lord can make for his keep",
    };

    /// <summary>How a battle played under the chosen AI is said to be, once <paramref name="rbm"/> is asked</summary>
    public static string Said(BattleAiChoice choice, RbmAiInTheBattle rbm) => rbm switch
    {
        RbmAiInTheBattle.Kept => "RBM's AI fights this battle.",
        RbmAiInTheBattle.TakenOff => "RBM's AI is off for this battle (" + IdOf(choice) + " AI was chosen); RBM's armour and combat rules stay.",
        _ => choice is BattleAiChoice.Rbm
            ? "RBM AI was chosen, but RBM's AI is not in this game (RBM not loaded, or its AI is off in RBM's own settings), so Bannerlord's own fights it."
            : "RBM's AI is not in this game.",
    };

    /// <summary>How a battle played under the chosen AI is said for RBM's posture and stamina, once <paramref name="stance"/> is asked</summary>
    public static string SaidStance(BattleAiChoice choice, RbmAiInTheBattle stance) => stance switch
    {
        RbmAiInTheBattle.Kept => "RBM's posture and stamina are on in this battle, with RBM's AI.",
        RbmAiInTheBattle.TakenOff => "RBM's posture and stamina are off for this battle (" + IdOf(choice) + " AI was chosen); they go with RBM's AI.",
        _ => "RBM Stance (posture and stamina) is not in this game.",
    };
}
