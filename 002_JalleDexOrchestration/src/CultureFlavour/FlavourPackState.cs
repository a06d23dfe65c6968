namespace JalleDex.Orchestration.CultureFlavour;

public enum FlavourPackState { NotPrepared, SourceMissing, Outdated, Ready,
    Installed = NotPrepared, Prepared = Ready, Unavailable = SourceMissing, NotInstalled = SourceMissing, Built = Ready, Enabled = Ready }
