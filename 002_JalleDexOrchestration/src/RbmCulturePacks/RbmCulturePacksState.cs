namespace JalleDex.Orchestration.RbmCulturePacks;

public enum RbmCulturePacksState { RbmNotInstalled, NotPrepared, Outdated, Ready,
    NotInstalled = RbmNotInstalled, Installed = NotPrepared, Prepared = Ready, Current = Ready, Stale = Outdated,
    Available, Subscriber, NotNeeded, Preparing, Failed }
