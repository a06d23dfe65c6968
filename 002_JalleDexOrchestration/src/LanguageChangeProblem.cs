namespace JalleDex.Orchestration;

public enum LanguageChangeProblem { None, Unsupported, ProcessCheck, InvalidSettings, ConcurrentChange, SaveFailed, Running,
    CouldNotCheck = ProcessCheck, GameRunning = Running, InvalidSetting = InvalidSettings, Changed = ConcurrentChange }
