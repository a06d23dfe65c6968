/*
 * Builds a case-insensitive map from key to culture name out of the embedded JSON resource, read
 * once on first access. Regular expressions pull out the string pairs instead of a JSON parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
namespace JalleDex.Core.Editor {
	public static class EditorBaseCultures {
		public static IReadOnlyDictionary<string, string> ByKey => Read.Value;
		const string Resource = "JalleDex.TroopMapping.json";
		static IReadOnlyDictionary<string, string> Load() {
			var cultures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			using (var stream = typeof(EditorBaseCultures).Assembly.GetManifestResourceStream(Resource)) {
				// A missing resource yields an empty map instead of an exception.
				if (stream == null) { return cultures; }
				using (var reader = new StreamReader(stream)) {
					// Only quoted string-to-string pairs inside the first "cultureByKey" object
					// are matched. If that object is absent, the rows group is empty and no pairs
					// are found.
					var pairs = Regex.Matches(Regex.Match(reader.ReadToEnd(), "\"cultureByKey\"\\s*:\\s*\\{(?<rows>[^}]*)\\}").Groups["rows"].Value, "\"(?<key>[^\"]+)\"\\s*:\\s*\"(?<value>[^\"]+)\"");
					// On a duplicate key, compared case-insensitively, the later pair wins.
					foreach (Match pair in pairs) { cultures[pair.Groups["key"].Value] = pair.Groups["value"].Value; }
				}
			}
			return cultures;
		}
		static readonly Lazy<IReadOnlyDictionary<string, string>> Read = new Lazy<IReadOnlyDictionary<string, string>>(Load);
	}
}
