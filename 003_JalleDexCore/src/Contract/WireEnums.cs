namespace JalleDex.Core.Contract;

// Wire enums of the request and result contract. The zero member is what an absent field reads as.

// A second name after the wire names is the same value as other parts call it; the wire writes the first.
public enum EngagementKind { Unspecified, Field, Siege, Sally, Joust, Archery, Melee, Duel, Spar, War = Field, Tournament = Duel, TournamentMelee = Melee, ArcheryRound = Archery }

public enum BattleOutcome { Unknown, AttackerVictory, DefenderVictory, Draw, Abandoned, Ongoing, Fled, RetreatDisgrace, Victory = AttackerVictory, Defeat = DefenderVictory, Stalemate = Draw }

public enum HeroState { Unknown, Unharmed, Wounded, Slain, Fled, Captured, Serving, Active = Unharmed, Fit = Unharmed, Fallen = Wounded, Down = Wounded, Killed = Slain, Dead = Slain }

public enum HeroRole { Unknown, Commander, Knight, CommanderAndKnight, Duellist, Contestant }

public enum TroopSourceKind { Unknown, Levies, MenAtArms, Levy = Levies }

public enum RealmBannerSource { Unknown, Ck3, Ck3Lowborn, Faction, GeneratedCustom }

public enum RequestPieceRule { Unknown, WhereEmpty, WhereItHolds }

public enum JoustDecision { Points, Knockout, Disqualified, Abandoned, Unhorsed, KnockedOut = Knockout }

public enum SpeechWithheld { Unknown, None, MartialTooLow, NotEnoughPoints, ZealNotSettled, ImpactOff, BelowMartial = MartialTooLow, UnmarkedAddress = NotEnoughPoints, ImpactSlider = ImpactOff }
