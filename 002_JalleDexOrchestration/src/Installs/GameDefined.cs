namespace JalleDex.Orchestration.Installs;

/// <summary>The item and troop ids the loaded modules define.</summary>
/// <param name="Items">Every item id some loaded module defines.</param>
/// <param name="Troops">Every troop id some loaded module defines.</param>
/// <param name="Unread">The loaded module ids whose folders could not be read.</param>
public sealed record GameDefined(ISet<string> Items, ISet<string> Troops,
	IReadOnlyList<string> Unread)
{
	/// <summary>True when every loaded module could be read.</summary>
	public bool Whole => Unread.Count == 0;
}
