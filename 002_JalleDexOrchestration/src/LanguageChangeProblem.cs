namespace JalleDex.Orchestration;

public enum LanguageChangeProblem { None, Unsupported, ProcessCheck, InvalidSettings, ConcurrentChange, SaveFailed, Running }
