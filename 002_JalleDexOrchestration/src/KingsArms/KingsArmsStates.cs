namespace JalleDex.Orchestration.KingsArms;

public enum KingsArmsBuildStage { CheckingSource, Data, ArtPackage, Writing, Unpacking = CheckingSource, Tables = Data, Meshes = ArtPackage }

public enum KingsArmsBuilt { No, Outdated, Yes, Missing = No, Stale = Outdated, Ready = Yes, Absent = No, Damaged = Outdated, Current = Yes }
