using JalleDex.Core;
using JalleDex.Core.Editor;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// Checks the editor module's custom troops pack against the ids the loaded modules define, and
/// names the modules that would supply what is missing.
/// </summary>
public static class EditorFielding
{
	/// <summary>
	/// The troops of the editor's pack that sit out against the loaded modules, or null when there is
	/// nothing to report: the editor is not installed, it uses no custom troops, or some loaded module
	/// could not be read.
	/// </summary>
	public static EditorSittingOut? SittingOut(string? bannerlordRoot, IEnumerable<string>? libraries,
		EditorBook book, IReadOnlyCollection<string> modules)
	{
		var editor = EditorModule.Folder(bannerlordRoot, book);
		if (!EditorModule.IsInstalled(book, editor) || !EditorModule.UsesCustom(editor))
		{
			return null;
		}

		// This is materialised once because both lookups below enumerate it.
		var list = libraries?.ToList();
		var defined = GameDefinitions.Loaded(bannerlordRoot, list, modules);
		// With a module unread, what is defined is not known in full.
		if (!defined.Whole)
		{
			return null;
		}

		var pack = CustomTroopsPack.Load(editor);
		var sitting = pack.SittingOut(defined.Items.Contains, defined.Troops.Contains);
		if (sitting.Count == 0)
		{
			// A non-null result with nothing sitting out tells a complete check apart from null.
			return new EditorSittingOut(sitting, Array.Empty<string>(), Array.Empty<string>());
		}
		// Every sitting troop's items once each; a troop naming no item stands for itself. All
		// definers are found in one read.
		var wanted = sitting.SelectMany(troop => troop.Items.Count > 0
			? troop.Items : new[] { troop.TroopId }).Distinct(StringComparer.Ordinal).ToList();
		var definers = GameDefinitions.Definers(bannerlordRoot, list, wanted);

		// For each id, the first module defining it that is not loaded, each module at most once.
		var loaded = modules.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Example: an id defined by loaded A and by unloaded B and C gives B. An id that only
		// loaded modules define gives none.
		var givers = wanted
			.SelectMany(id => definers[id].Where(module => !loaded.Contains(module)).Take(1))
			.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		// The ids every definer of which is already loaded.
		var subset = wanted.Where(id => definers[id].All(loaded.Contains)).ToList();

		// The subset also holds ids no module defines, since All is true for an empty list.
		return new EditorSittingOut(sitting, givers, subset);
	}
}
