namespace JalleDex.Orchestration.CultureFlavour;

public enum FlavourPackState { NotPrepared, SourceMissing, Outdated, Ready }
