namespace JalleDex.Orchestration.RbmCulturePacks;

public enum RbmCulturePacksState { RbmNotInstalled, NotPrepared, Outdated, Ready }
