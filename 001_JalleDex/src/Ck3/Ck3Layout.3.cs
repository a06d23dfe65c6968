/*
 * Holds a set of integer layout values, each set once through an init accessor, plus a string
 * named Sha256 and two flags. Five skill values are not stored but computed from CharacterSkills
 * plus a fixed step of 0, 4, 8, 12 or 16. Many members default to -1 as an "unset" marker, while
 * the rest default to 0. Two computed properties test these values so callers can check whether a
 * feature is usable before reading it.
 */
namespace JalleDex.Ck3;

public sealed partial record Ck3Layout
{
    public int CharacterTraitCapacity { get; init; }
    public int CharacterTraitCount { get; init; }
    public int CharacterTraitLocked { get; init; }
    public int CharacterDeathRecord { get; init; }
    public int DeathRecordDate { get; init; }
    public int CharacterSkills { get; init; }
    /// <summary>
    /// Prowess is stored on its own rather than derived from CharacterSkills, and it stays -1
    /// whenever an initializer leaves it out.
    /// </summary>
    public int CharacterProwess { get; init; } = -1;

    /// <summary>
    /// The skill values sit 4 apart in the order diplomacy, martial, stewardship, intrigue,
    /// learning, so only CharacterSkills needs setting. For example, CharacterSkills = 0x100 gives
    /// Diplomacy 0x100, Martial 0x104, Stewardship 0x108, Intrigue 0x10C and Learning 0x110.
    /// </summary>
    public int CharacterMartial => CharacterSkills + 4;
    public int CharacterDiplomacy => CharacterSkills;
    public int CharacterStewardship => CharacterSkills + 8;
    public int CharacterIntrigue => CharacterSkills + 12;
    public int CharacterLearning => CharacterSkills + 16;

    public int CharacterCulture { get; init; }

    /// <summary>
    /// The -1 default is the marker that HasRites checks, so a layout that never sets this member
    /// reports no rites.
    /// </summary>
    public int CharacterRite { get; init; } = -1;

    /// <summary>
    /// True for any value other than exactly -1, so 0 or another negative number counts as present.
    /// </summary>
    public bool HasRites => CharacterRite != -1;
    public int CultureTemplate { get; init; }
    public int CultureTemplateIsPointer { get; init; }
    public int CultureTemplateSize { get; init; }
    public int CultureKey { get; init; }
    public int CultureDisplayName { get; init; }

    public int RiteId { get; init; }
    public int RiteTemplate { get; init; }

    public int TemplateName { get; init; }
    public int TemplateNameSet { get; init; }
    public int TemplateTag { get; init; }
    public int PlayerCharacter { get; init; }
    public int CharacterRealm { get; init; }

    public int CharacterCourtData { get; init; }

    public int CourtDataEmployer { get; init; }

    public int CourtDataSize { get; init; }

    public int CharacterAliveData { get; init; }

    public int AliveLocation { get; init; }

    public int CharacterPlayableData { get; init; }

    public int PlayableKnights { get; init; }

    public int PlayableKnightCount { get; init; }

    public int RealmTitleArray { get; init; }
    public int RealmTitleCount { get; init; }

    /// <summary>
    /// Both values must be zero or greater, and zero is accepted for each. These two members have
    /// no -1 default, so a layout that sets neither still yields true. For example, RealmTitleArray
    /// = 0x40 with RealmTitleCount = -1 yields false.
    /// </summary>
    public bool CanReadRealmPrimaryTitle => RealmTitleArray >= 0 && !(RealmTitleCount < 0);
    public int RealmGovernment { get; init; }
    public int RealmCapitalBarony { get; init; }
    public int GovernmentKey { get; init; }
    public int RealmRoyalCourt { get; init; }
    public int RealmDormantRoyalCourt { get; init; }
    public int RoyalCourtSize { get; init; }
    public int RoyalCourtGrandeur { get; init; }
    public int GrandeurBase { get; init; }
    public int GrandeurValue { get; init; }
    public int GrandeurExpected { get; init; }
    public int GrandeurGraceLevel { get; init; }
    public int GrandeurGraceEnd { get; init; }
    public int GrandeurLevel { get; init; }
    public int GrandeurExpectedLevel { get; init; }

    public int GovernmentRules { get; init; }

    public int HouseHead { get; init; }

    public int HouseCoatOfArms { get; init; }

    public int DynastyCoatOfArms { get; init; }

    public int DynastyGoodForRealmName { get; init; }

    public int CoatOfArmsGameState { get; init; }
    public int GameStateDate { get; init; }

    public int CoatOfArmsDatabase { get; init; }
    public int CoatOfArmsBucketArray { get; init; }
    public int CoatOfArmsBucketMask { get; init; }
    public int CoatOfArmsBucketStride { get; init; }
    public int CoatOfArmsBucketOccupied { get; init; }
    public int CoatOfArmsBucketKey { get; init; }
    public int CoatOfArmsBucketValue { get; init; }
    public int CoatOfArmsSize { get; init; }
    public int CoatOfArmsRenderArray { get; init; }

    public int CoatOfArmsRenderCount { get; init; }
    public int CoatOfArmsRenderStride { get; init; }
    public int RenderPattern { get; init; }
    public int RenderColor1 { get; init; }
    public int RenderColorStride { get; init; }

    public int RenderColoredEmblemArray { get; init; }
    public int RenderColoredEmblemCount { get; init; }
    public int ColoredEmblemStride { get; init; }

    public int ColoredEmblemTexture { get; init; }

    public int ColoredEmblemInstanceArray { get; init; }
    public int ColoredEmblemInstanceCount { get; init; }

    public int ColoredEmblemColor1 { get; init; }
    public int EmblemColorStride { get; init; }

    public int ColorSlotValue { get; init; }

    public int ColorSlotPresent { get; init; }
    public int EmblemInstanceStride { get; init; }
    public int InstanceScaleX { get; init; }
    public int InstanceScaleY { get; init; }
    public int InstancePositionX { get; init; }
    public int InstancePositionY { get; init; }
    public int InstanceRotation { get; init; }
    public int DatabaseSlotArray { get; init; }
    public int DatabaseBound { get; init; }
    public int DatabaseSlotStride { get; init; }
    public int DatabaseFirstSlot { get; init; }

    /// <summary>
    /// From here through TitleHouseArmsKind, every title member defaults to -1, so a title member
    /// that an initializer leaves out can be told apart from one set to 0. No property in this
    /// record tests these values the way HasRites tests CharacterRite.
    /// </summary>
    public int LandedTitleSize { get; init; } = -1;

    public int TitleId { get; init; } = -1;

    public int TitleNameBlock { get; init; } = -1;
    public int TitleNameBlockIsPointer { get; init; } = -1;
    public int TitleNameBlockSize { get; init; } = -1;

    public int TitleName { get; init; } = -1;

    public int TitleArticle { get; init; } = -1;

    public int TitleCustomName { get; init; } = -1;

    public int TitleDefiniteForm { get; init; } = -1;

    public int TitleDefinition { get; init; } = -1;

    public int TitleDefinitionKey { get; init; } = -1;

    public int TitleDefinitionTier { get; init; } = -1;

    public int LandedTitleDefinitionSize { get; init; } = -1;
    public int TitleHolder { get; init; } = -1;
    public int TitleDeFactoLiege { get; init; } = -1;
    public int TitleCoatOfArms { get; init; } = -1;
    public int TitleDeJureLiege { get; init; } = -1;
    public int TitleUsesLiegeArms { get; init; } = -1;
    public int TitleDynastyNamedGate { get; init; } = -1;
    public int TitleDynastyNamedBlock { get; init; } = -1;
    public int TitleHouseArmsGate { get; init; } = -1;
    public int TitleHouseArmsBlock { get; init; } = -1;

    public int TitleHouseArmsKind { get; init; } = -1;
    /// <summary>
    /// Sha256 has no initializer, so it stays null unless a layout sets it.
    /// </summary>
    public string Sha256 { get; init; }
    /// <summary>
    /// Both flags default to false when an initializer leaves them out.
    /// </summary>
    public bool WritesVerified { get; init; }
    public bool Dropped { get; init; }
}
