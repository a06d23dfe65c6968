/*
 * Describes each editor module and holds the fixed list of them in All. Callers look an editor up
 * by module id, then ask it whether its add-on is present (LoadsWith, OfferedWith). They can also
 * ask which other editor owns a culture it lacks (ElsewhereFor). Every book is built once as a
 * static instance, and books are compared by reference, not by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace JalleDex.Core.Editor {
	public sealed class EditorBook {
		/// <summary>
		/// The constructor is private, so the three static instances are the only books there are.
		/// </summary>
		EditorBook(string moduleId, string displayName, string appliesTo, string troopPrefix, string exportFolder, string openRequestFile, IReadOnlyList<string> dependsOn, IReadOnlyList<string> ownCultures, string? standsOn, IReadOnlyList<string> itemsFirst, string? tabsOf = null) {
			ModuleId = moduleId; DisplayName = displayName; AppliesTo = appliesTo; TroopPrefix = troopPrefix; ExportFolder = exportFolder; OpenRequestFile = openRequestFile;
			DependsOn = dependsOn; OwnCultures = ownCultures; StandsOn = standsOn; ItemsFirst = itemsFirst; TabsOf = tabsOf;
		}
		/// <summary>
		/// Compares ids case-insensitively and returns the first match in All, or null when no book
		/// has that id.
		/// </summary>
		public static EditorBook? ForModule(string moduleId) => All.FirstOrDefault(book => string.Equals(book.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase));
		/// <summary>
		/// Returns null when this book owns the culture itself, or when no other book owns it.
		/// Otherwise it prefers the first owner that loaded accepts, and falls back to the first
		/// owner. For example, JalleDex asking for "japanese" with loaded matching only Shogunate
		/// returns Shogunate.
		/// </summary>
		public EditorBook? ElsewhereFor(string culture, Func<EditorBook, bool>? loaded = null) {
			if (OwnCultures.Contains(culture, StringComparer.OrdinalIgnoreCase)) { return null; }
			var owners = All.Where(other => !ReferenceEquals(other, this) && other.OwnCultures.Contains(culture, StringComparer.OrdinalIgnoreCase)).ToList();
			var found = loaded == null ? null : owners.FirstOrDefault(loaded);
			return found ?? owners.FirstOrDefault();
		}
		public bool LoadsWith(IEnumerable<string>? addOns) {
			// A null add-on list counts as empty. Then only books with no StandsOn load, which
			// here means JalleDex.
			var present = new HashSet<string>(addOns ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			// ShogunsBlade is excluded whenever "ShogunsBladeShogunate" is present. With both
			// add-ons present, JalleDex and Shogunate load but ShogunsBlade does not.
			return (StandsOn == null || present.Contains(StandsOn)) && (!ReferenceEquals(this, ShogunsBlade) || !present.Contains("ShogunsBladeShogunate"));
		}
		/// <summary>
		/// Runs the same dependency test as LoadsWith but without the ShogunsBlade exclusion.
		/// ShogunsBlade is therefore still offered when Shogunate is installed.
		/// </summary>
		public bool OfferedWith(IEnumerable<string>? addOns) => StandsOn == null || (addOns ?? Array.Empty<string>()).Contains(StandsOn, StringComparer.OrdinalIgnoreCase);
		public string? StandsOn { get; }
		public IReadOnlyList<string> ItemsFirst { get; }
		public string? TabsOf { get; }
		/// <summary>
		/// Only Shogunate sets TabsOf, so it is the only book whose eras come from edition tabs.
		/// </summary>
		public bool DatedByTabs => TabsOf != null;
		public string ModuleId { get; }
		public string DisplayName { get; }
		public string AppliesTo { get; }
		public string TroopPrefix { get; }
		public string ExportFolder { get; }
		public string OpenRequestFile { get; }
		public IReadOnlyList<string> DependsOn { get; }
		public IReadOnlyList<string> OwnCultures { get; }
		/// <summary>
		/// These base game modules start every book's DependsOn list.
		/// </summary>
		static readonly string[] Game = { "Native", "SandBoxCore", "CustomBattle" };
		/// <summary>
		/// JalleDex owns no cultures and stands on no add-on, so it always loads.
		/// </summary>
		public static readonly EditorBook JalleDex = new EditorBook("JalleDexEditor", "JalleDex Editor", "JalleDex", "kb_custom", "JalleDex Editor", "open-jalledex-editor.txt",
			Game.Concat(new[] { "JalleDex" }).ToArray(), Array.Empty<string>(), null, new[] { "JalleDexLateCultures" }, null);
		public static readonly EditorBook ShogunsBlade = new EditorBook("ShogunsBladeEditor", "ShōgunsBlade Editor", "ShōgunsBlade", "sb_custom", "ShogunsBlade Editor", "open-shogunsblade-editor.txt",
			Game.Concat(new[] { "JalleDex", "ShogunsBlade" }).ToArray(), new[] { "japanese" }, "ShogunsBlade", new[] { "ShogunsBlade" }, null);
		public static readonly EditorBook Shogunate = new EditorBook("ShogunsBladeShogunateEditor", "Shogunate Editor", "Shogunate Edition", "sbse_custom", "Shogunate Editor", "open-shogunate-editor.txt",
			Game.Concat(new[] { "JalleDex", "ShogunsBlade", "ShogunsBladeShogunate" }).ToArray(), new[] { "japanese" }, "ShogunsBladeShogunate", new[] { "ShogunsBladeShogunate", "ShogunsBlade" }, "ShogunsBladeShogunate");
		/// <summary>
		/// Order matters. ForModule returns the first match, and ElsewhereFor falls back to the
		/// first owner, so "japanese" from JalleDex resolves to ShogunsBlade.
		/// </summary>
		public static readonly IReadOnlyList<EditorBook> All = new[] { JalleDex, ShogunsBlade, Shogunate };
	}
}
