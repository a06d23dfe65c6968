namespace JalleDex.Ck3;

/// <summary>A game process as a write authority names it: its id, its executable and its instance.</summary>
public interface ICk3Target
{
    int Pid { get; }

    string ExePath { get; }

    string? Instance { get; }
}
