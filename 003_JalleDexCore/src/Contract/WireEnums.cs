namespace JalleDex.Core.Contract;

// Wire enums of the request and result contract. The zero member is what an absent field reads as.

public enum EngagementKind { Unspecified, Field, Siege, Sally, Joust, Archery, Melee, Duel, Spar }

public enum BattleOutcome { Unknown, AttackerVictory, DefenderVictory, Draw, Abandoned }

public enum HeroState { Unknown, Unharmed, Wounded, Slain }

public enum HeroRole { Unknown, Commander, Knight, CommanderAndKnight, Duellist, Contestant }

public enum TroopSourceKind { Unknown, Levies, MenAtArms }

public enum RealmBannerSource { Unknown, Ck3, Ck3Lowborn, Faction, GeneratedCustom }

public enum RequestPieceRule { Unknown, WhereEmpty, WhereItHolds }

public enum JoustDecision { Points, Knockout, Disqualified, Abandoned }

public enum SpeechWithheld { Unknown, None, MartialTooLow, NotEnoughPoints, ZealNotSettled, ImpactOff }
