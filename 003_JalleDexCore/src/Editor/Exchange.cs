/*
 * Exports an editor's custom troop pack to an XML file and imports it back. ToText serialises the
 * troops and each year's non-empty cultures under a root tagged with the book's module id. Write
 * stores that text under a unique timestamped name, and Files lists exports newest first. Read
 * checks the root, module, troop ids, years and culture ids, and rebuilds a pack. It returns an
 * EditorImport carrying either the pack or a refusal with detail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using JalleDex.Core.Mapping;
namespace JalleDex.Core.Editor {
	/// <summary>
	/// Within this file, Pack is set only with Refusal None. Every refusal carries a null Pack and
	/// a detail naming the offending value.
	/// </summary>
	public sealed class EditorImport {
		internal EditorImport(CustomTroopsPack? pack, EditorImportRefusal refusal, string detail) { Pack = pack; Refusal = refusal; Detail = detail; }
		public CustomTroopsPack? Pack { get; }
		public EditorImportRefusal Refusal { get; }
		public string Detail { get; }
	}
	public static class EditorExchange {
		public static string Folder(string gameDocuments, EditorBook book) => Path.Combine(gameDocuments, book.ExportFolder);
		const string Root = "JalleDexEditorExport";
		public static string ToText(EditorBook book, CustomTroopsPack pack) {
			var data = new XElement(Root,
				new XAttribute("module", book.ModuleId),
				new XElement("NPCCharacters", pack.Troops.Values.Select(troop => new XElement(troop))));
			foreach (var era in pack.Years) {
				data.Add(new XElement("Era",
					new XAttribute("year", era.Key.ToString(CultureInfo.InvariantCulture)),
					era.Value.Where(culture => !culture.Value.IsEmpty).Select(culture => culture.Value.ToElement(culture.Key))));
			}
			return EditorModule.WriteXml(new XDocument(data));
		}
		public static string Write(string folder, EditorBook book, CustomTroopsPack pack, DateTime localNow) {
			Directory.CreateDirectory(folder);
			var name = book.ExportFolder + " " + localNow.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
			var file = Path.Combine(folder, name + ".xml");
			// If the timestamped name is taken, " 2", " 3" and so on are appended until a free
			// name is found.
			for (int number = 2; File.Exists(file); number++) { file = Path.Combine(folder, name + " " + number.ToString(CultureInfo.InvariantCulture) + ".xml"); }
			AtomicFile.WriteAllText(file, ToText(book, pack));
			return file;
		}
		public static IReadOnlyList<string> Files(string folder) {
			// Sorted by last write time, newest first. A missing folder or a read failure gives an
			// empty list.
			try { return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml", SearchOption.TopDirectoryOnly).OrderByDescending(File.GetLastWriteTimeUtc).ToList() : Array.Empty<string>(); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
		}
		public static EditorImport Read(EditorBook book, string path, IReadOnlyList<EditionTab>? tabs = null) {
			XElement root;
			try { root = EditorModule.ReadXml(path).Root; }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException) { return Refused(EditorImportRefusal.NotAnExport, ex.Message); }
			if (root == null || root.Name != Root) { return Refused(EditorImportRefusal.NotAnExport, Path.GetFileName(path)); }
			var module = (string?)root.Attribute("module") ?? string.Empty;
			// A missing module attribute compares as empty and is refused as OtherEditor.
			if (!string.Equals(module, book.ModuleId, StringComparison.OrdinalIgnoreCase)) { return Refused(EditorImportRefusal.OtherEditor, module); }
			// Tab-dated books get the given tabs, or an empty set. Other books get null, so years
			// are checked against EquipmentEras.
			var pack = new CustomTroopsPack(book.DatedByTabs ? tabs ?? Array.Empty<EditionTab>() : null);
			foreach (var troop in root.Elements("NPCCharacters").Elements("NPCCharacter")) {
				var id = (string?)troop.Attribute("id");
				// One foreign or blank troop id rejects the whole file. A repeated id keeps its
				// last element.
				if (string.IsNullOrWhiteSpace(id) || !CustomTroopsPack.IsCustomId(book, id)) { return Refused(EditorImportRefusal.ForeignTroop, id ?? string.Empty); }
				pack.Troops[id] = new XElement(troop);
			}
			var skipped = new List<Issue>();
			foreach (var era in root.Elements("Era")) {
				var text = (string?)era.Attribute("year");
				// A year must parse, then map to a tab in tab-dated packs, or else equal a known
				// era's year.
				if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var year) || (pack.Tabs != null ? pack.TabOf(year) == null : !EquipmentEras.All.Any(known => EquipmentEras.FromYear(known) == year))) { return Refused(EditorImportRefusal.UnknownEra, text ?? string.Empty); }
				foreach (var culture in era.Elements("Culture")) {
					var id = (string?)culture.Attribute("id");
					// Culture ids may hold only ASCII letters, digits, underscores and hyphens.
					if (string.IsNullOrWhiteSpace(id) || !CultureId.IsMatch(id)) { return Refused(EditorImportRefusal.NotAnExport, id ?? string.Empty); }
					// Tab-dated packs accept only the book's own cultures and no remap attribute.
					if (pack.Tabs != null && (!book.OwnCultures.Contains(id, StringComparer.OrdinalIgnoreCase) || !string.IsNullOrEmpty((string?)culture.Attribute("remap")))) { return Refused(EditorImportRefusal.NotAnExport, id); }
					var read = TroopPackLoader.ReadCulture(id, culture, Path.GetFileName(path), id, skipped);
					var target = pack.Culture(year, id);
					// Troops merge into any culture already read for that year, with later keys
					// overwriting earlier ones.
					foreach (var troop in read.Troops) { target.Troops[troop.Key] = troop.Value; }
					// Empty guard and champion lists are stored as null, not as empty lists.
					target.Guards = read.KingsGuard.Count > 0 ? read.KingsGuard.ToList() : null;
					target.Champions = read.Champions.Count > 0 ? read.Champions.ToList() : null;
					target.RemapTo = read.RemapTo;
				}
			}
			return new EditorImport(pack, EditorImportRefusal.None, string.Empty);
		}
		static EditorImport Refused(EditorImportRefusal why, string detail) => new EditorImport(null, why, detail);
		static readonly Regex CultureId = new Regex("^[A-Za-z0-9_-]+$", RegexOptions.Compiled);
	}
}
