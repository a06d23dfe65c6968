namespace JalleDex.Orchestration.ShogunsBlade;

public enum ShaderPreparationStep { Reading, Sorting, Compiling, Keeping, Writing }

public enum ShogunsBladeBuildStage { CheckingShokuho, Maps, Troops, ArtPackage, Writing }

public enum ShogunateEditionBuildStage { CheckingShokuho, CheckingDreamsOfLegends, Troops, Guns, ArtPackage, Writing }

public enum ShogunsBladeBuilt { No, Outdated, Yes, Ok = Yes, Missing = No, Stale = Outdated, Current = Yes, Ready = Yes, Inscribed = Yes }

public enum ShogunateEditionBuilt { No, Outdated, Yes, Missing = No, Stale = Outdated, Current = Yes, Forged = Yes }

/// <summary>A ShōgunsBlade or Shogunate build that cannot go on, with what stopped it.</summary>
public class ShogunsBladeBuildException(string message) : Exception(message);
