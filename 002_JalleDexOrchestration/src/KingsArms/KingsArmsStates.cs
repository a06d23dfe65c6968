namespace JalleDex.Orchestration.KingsArms;

public enum KingsArmsBuildStage { CheckingSource, Data, ArtPackage, Writing }

public enum KingsArmsBuilt { No, Outdated, Yes, Missing = No, Stale = Outdated, Ready = Yes }
