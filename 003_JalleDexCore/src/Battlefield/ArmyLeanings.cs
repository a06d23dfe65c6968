namespace JalleDex.Core.Battlefield;

/// <summary>
/// The main root and the main heritage each lean an army slightly one way — a shield-wall people
/// likes the line, a horse people the horse. A light tilt rather than a rule; behind a switch, the
/// newer battle reads the plans a little differently from the original one.
/// </summary>
public static class ArmyLeanings
{
    /// <summary>
    /// A plan the leaning calls for is weighted by this and every other plan by LeansAway. For a
    /// shield-wall commander the line assault weighs 1.25 and the strong wing 0.9, about 1.39 times
    /// apart. Neutral stays at 1 for every plan.
    /// </summary>
    public const float LeansTo = 1.25f;
    /// <summary>
    /// Below 1, so a leaning pushes down every plan outside it as well as lifting its own.
    /// </summary>
    public const float LeansAway = 0.9f;

    /// <summary>
    /// Matched regardless of case, and always asked before the heritage table.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, ArmyLeaning> ByCulture =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["anglo_saxon"] = ArmyLeaning.ShieldWall,
            ["old_saxon"] = ArmyLeaning.ShieldWall,
            ["hungarian"] = ArmyLeaning.Knightly,
            ["roman"] = ArmyLeaning.Imperial,
            ["alan"] = ArmyLeaning.Steppe,
            ["saka"] = ArmyLeaning.Steppe,
        };

    /// <summary>
    /// Matched regardless of case like the culture table. It is only reached when the culture key
    /// is null or not listed. Any heritage missing here gives Neutral.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, ArmyLeaning> ByHeritage =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["heritage_north_germanic"] = ArmyLeaning.ShieldWall,
            ["heritage_gothic"] = ArmyLeaning.ShieldWall,
            ["heritage_frankish"] = ArmyLeaning.Knightly,
            ["heritage_central_germanic"] = ArmyLeaning.Knightly,
            ["heritage_west_germanic"] = ArmyLeaning.Knightly,
            ["heritage_latin"] = ArmyLeaning.Knightly,
            ["heritage_iberian"] = ArmyLeaning.Knightly,
            ["heritage_goidelic"] = ArmyLeaning.Hill,
            ["heritage_brythonic"] = ArmyLeaning.Hill,
            ["heritage_albanian"] = ArmyLeaning.Hill,
            ["heritage_ainuic"] = ArmyLeaning.Hill,
            ["heritage_tibetan"] = ArmyLeaning.Hill,
            ["heritage_hmongic"] = ArmyLeaning.Hill,
            ["heritage_tai"] = ArmyLeaning.Hill,
            ["heritage_qiangic"] = ArmyLeaning.Hill,
            ["heritage_east_slavic"] = ArmyLeaning.Slavic,
            ["heritage_west_slavic"] = ArmyLeaning.Slavic,
            ["heritage_south_slavic"] = ArmyLeaning.Slavic,
            ["heritage_vlach"] = ArmyLeaning.Slavic,
            ["heritage_baltic"] = ArmyLeaning.Forest,
            ["heritage_balto_finnic"] = ArmyLeaning.Forest,
            ["heritage_volga_finnic"] = ArmyLeaning.Forest,
            ["heritage_ugro_permian"] = ArmyLeaning.Forest,
            ["heritage_nivkh"] = ArmyLeaning.Forest,
            ["heritage_byzantine"] = ArmyLeaning.Imperial,
            ["heritage_ancient_greek"] = ArmyLeaning.Imperial,
            ["heritage_caucasian"] = ArmyLeaning.Imperial,
            ["heritage_arabic"] = ArmyLeaning.PersianArab,
            ["heritage_egyptian"] = ArmyLeaning.PersianArab,
            ["heritage_syriac"] = ArmyLeaning.PersianArab,
            ["heritage_israelite"] = ArmyLeaning.PersianArab,
            ["heritage_phoenician"] = ArmyLeaning.PersianArab,
            ["heritage_iranian"] = ArmyLeaning.PersianArab,
            ["heritage_tocharian"] = ArmyLeaning.PersianArab,
            ["heritage_turkic"] = ArmyLeaning.Steppe,
            ["heritage_mongolic"] = ArmyLeaning.Steppe,
            ["heritage_hunnic"] = ArmyLeaning.Steppe,
            ["heritage_magyar"] = ArmyLeaning.Steppe,
            ["heritage_tungusic"] = ArmyLeaning.Steppe,
            ["heritage_berber"] = ArmyLeaning.DesertHorse,
            ["heritage_sahelian"] = ArmyLeaning.DesertHorse,
            ["heritage_central_african"] = ArmyLeaning.DesertHorse,
            ["heritage_somalian"] = ArmyLeaning.DesertHorse,
            ["heritage_indo_aryan"] = ArmyLeaning.ElephantSouth,
            ["heritage_dravidian"] = ArmyLeaning.ElephantSouth,
            ["heritage_burman"] = ArmyLeaning.ElephantSouth,
            ["heritage_mon_khmer"] = ArmyLeaning.ElephantSouth,
            ["heritage_austronesian"] = ArmyLeaning.ElephantSouth,
            ["heritage_chinese"] = ArmyLeaning.FormationEast,
            ["heritage_korean"] = ArmyLeaning.FormationEast,
            ["heritage_buyeo"] = ArmyLeaning.FormationEast,
            ["heritage_viet"] = ArmyLeaning.FormationEast,
            ["heritage_japonic"] = ArmyLeaning.Japanese,
            ["heritage_west_african"] = ArmyLeaning.Bush,
            ["heritage_akan"] = ArmyLeaning.Bush,
            ["heritage_yoruba"] = ArmyLeaning.Bush,
            ["heritage_bantu"] = ArmyLeaning.Bush,
            ["heritage_senegambian"] = ArmyLeaning.Bush,
            ["heritage_east_african"] = ArmyLeaning.Bush,
        };

    /// <summary>The heritages we have a list for.</summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> Heritages => ByHeritage.Keys;

    /// <summary>The cultures we have a list for.</summary>
    public static System.Collections.Generic.IReadOnlyCollection<string> Cultures => ByCulture.Keys;

    /// <summary>
    /// The leaning of a commander by his culture, else his heritage, else neutral — a culture is the
    /// little fold and says more than the language family it sits in.
    /// </summary>
    public static ArmyLeaning Of(string? cultureKey, string? heritageKey)
    {
        // A listed culture wins even where its heritage points another way: "hungarian" gives
        // Knightly whatever heritage comes with it. Surrounding spaces are trimmed, so padded keys
        // still match.
        if (cultureKey is not null && ByCulture.TryGetValue(cultureKey.Trim(), out ArmyLeaning byCulture))
        {
            return byCulture;
        }

        // A null or unlisted heritage gives Neutral, which Factor turns into a weight of 1 for
        // every plan.
        return heritageKey is not null && ByHeritage.TryGetValue(heritageKey.Trim(), out ArmyLeaning byHeritage)
            ? byHeritage
            : ArmyLeaning.Neutral;
    }

    /// <summary>
    /// Whether a leaning calls for this plan. Neutral answers no for all of them — the middle way
    /// is the tune, not a lean. While the switch is off, the original battle's reading is used.
    /// </summary>
    public static bool Leans(ArmyLeaning leaning, ArmyPlanKind kind) =>
        BattleAi.ThisBattleIsV3
            ? leaning switch
            {
                ArmyLeaning.ShieldWall => OnFoot(kind),
                ArmyLeaning.Knightly => OnHorse(kind),
                ArmyLeaning.Hill => OnFoot(kind) || kind == ArmyPlanKind.ShootThenIn,
                ArmyLeaning.Slavic => OnFoot(kind) || kind == ArmyPlanKind.HorseFirst,
                ArmyLeaning.Forest => ByShooting(kind),
                ArmyLeaning.Imperial => OnFoot(kind) || kind == ArmyPlanKind.StrongWing,
                ArmyLeaning.PersianArab => kind == ArmyPlanKind.ShootThenIn || kind == ArmyPlanKind.StrongWing,
                ArmyLeaning.Steppe => OnHorse(kind) || kind == ArmyPlanKind.ShootThenIn || kind == ArmyPlanKind.HorseArcherHarassment,
                ArmyLeaning.DesertHorse => kind == ArmyPlanKind.HorseFirst || kind == ArmyPlanKind.ShootThenIn,
                ArmyLeaning.ElephantSouth => OnFoot(kind) || kind == ArmyPlanKind.ArchersBattle || kind == ArmyPlanKind.Elephants,
                ArmyLeaning.FormationEast => OnFoot(kind) || ByShooting(kind),
                ArmyLeaning.Japanese => OnFoot(kind) || kind == ArmyPlanKind.ShootThenIn,
                ArmyLeaning.Bush => OnFoot(kind) || kind == ArmyPlanKind.ShootThenIn,
                _ => false,
            }
            : LeansV2(leaning, kind);

    /// <summary>
    /// The weight a leaning puts on a plan: neutral leaves it be, a plan it leans to is raised and
    /// any other is lowered.
    /// </summary>
    public static float Factor(ArmyLeaning leaning, ArmyPlanKind kind) =>
        leaning == ArmyLeaning.Neutral ? 1f : Leans(leaning, kind) ? LeansTo : LeansAway;

    /// <summary>
    /// With the switch on, the supported advance counts as a foot plan, so every foot leaning also
    /// leans to it. With the switch off, only the three older foot plans count. LeansV2 calls this
    /// too, so its answer for foot plans follows the switch as well.
    /// </summary>
    static bool OnFoot(ArmyPlanKind kind)
    {
        return BattleAi.ThisBattleIsV3
            ? (kind is ArmyPlanKind.LineAssault or ArmyPlanKind.PinAndFlank or ArmyPlanKind.SteadyCentre or ArmyPlanKind.SupportedAdvance)
            : OnFootV2(kind);
    }

    /// <summary>
    /// The whole horse set for Knightly and Steppe. Slavic takes only HorseFirst and Imperial only
    /// StrongWing.
    /// </summary>
    static bool OnHorse(ArmyPlanKind kind) =>
        kind == ArmyPlanKind.StrongWing || kind == ArmyPlanKind.HorseFirst;

    /// <summary>
    /// Both shooting plans, for Forest and FormationEast. The other shooting leanings name
    /// ShootThenIn alone.
    /// </summary>
    static bool ByShooting(ArmyPlanKind kind) =>
        kind == ArmyPlanKind.ShootThenIn || kind == ArmyPlanKind.ArchersBattle;

    /// <summary>Whether a leaning calls for this plan in the original battle — the frozen reading, behind the switch.</summary>
    public static bool LeansV2(ArmyLeaning leaning, ArmyPlanKind kind) => leaning switch
    {
        ArmyLeaning.ShieldWall => OnFoot(kind),
        ArmyLeaning.Knightly => OnHorse(kind),
        ArmyLeaning.Hill => OnFoot(kind) || kind == ArmyPlanKind.ShootThenIn,
        ArmyLeaning.Slavic => OnFoot(kind) || kind == ArmyPlanKind.HorseFirst,
        ArmyLeaning.Forest => ByShooting(kind),
        ArmyLeaning.Imperial => OnFoot(kind) || kind == ArmyPlanKind.StrongWing,
        ArmyLeaning.PersianArab => kind == ArmyPlanKind.ShootThenIn || kind == ArmyPlanKind.StrongWing,
        ArmyLeaning.Steppe => OnHorse(kind) || kind == ArmyPlanKind.ShootThenIn,
        ArmyLeaning.DesertHorse => kind == ArmyPlanKind.HorseFirst || kind == ArmyPlanKind.ShootThenIn,
        ArmyLeaning.ElephantSouth => OnFoot(kind) || kind == ArmyPlanKind.ArchersBattle || kind == ArmyPlanKind.Elephants,
        ArmyLeaning.FormationEast => OnFoot(kind) || ByShooting(kind),
        ArmyLeaning.Japanese => OnFoot(kind) || kind == ArmyPlanKind.ShootThenIn,
        ArmyLeaning.Bush => OnFoot(kind) || kind == ArmyPlanKind.ShootThenIn,
        _ => false,
    };

    /// <summary>
    /// The older foot set, without the supported advance, which OfV2 never builds and turns into
    /// the line assault.
    /// </summary>
    static bool OnFootV2(ArmyPlanKind kind) => kind is ArmyPlanKind.LineAssault or ArmyPlanKind.PinAndFlank or ArmyPlanKind.SteadyCentre;
}
