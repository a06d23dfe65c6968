namespace JalleDex.Orchestration.ShogunsBlade;

public enum ShaderPreparationStep { Reading, Sorting, Compiling, Keeping, Writing, Read = Reading, Sort = Sorting, Planning = Sorting, Build = Compiling }

public enum ShogunsBladeBuildStage { CheckingShokuho, Maps, Troops, ArtPackage, Writing, CheckingOrigin = CheckingShokuho, Module = Writing }

public enum ShogunateEditionBuildStage { CheckingShokuho, CheckingDreamsOfLegends, Troops, Guns, ArtPackage, Writing, Units = Troops, Art = Guns, Module = Writing }

public enum ShogunsBladeBuilt { No, Outdated, Yes, Ok = Yes, Missing = No, Stale = Outdated, Current = Yes, Ready = Yes, Inscribed = Yes,
    NotBuilt = No, UpToDate = Yes, Active = Yes, ThisInstall = Yes, Built = Yes }

public enum ShogunateEditionBuilt { No, Outdated, Yes, Missing = No, Stale = Outdated, Current = Yes, Forged = Yes, None = No, UpToDate = Yes, Built = Yes }

/// <summary>A ShōgunsBlade or Shogunate build that cannot go on, with what stopped it.</summary>
public class ShogunsBladeBuildException(string message) : Exception(message);
