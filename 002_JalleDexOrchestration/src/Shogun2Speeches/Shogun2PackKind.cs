namespace JalleDex.Orchestration.Shogun2Speeches;

public enum Shogun2PackKind { Commander, Advisor, General, Preparation = Commander, Battle = Advisor, SpeechSet = Advisor }
