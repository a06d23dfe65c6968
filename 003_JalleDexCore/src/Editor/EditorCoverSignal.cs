/*
 * Runs a file handshake in a shared directory between the side that asks for an editor cover and
 * the side that provides it. Ask writes a request file, and Read parses it back. Covered drops a
 * marker that IsCovered checks, and Clear removes both files. Abandoned decides, from elapsed time
 * and game state, when a pending request should be given up. File errors are turned into false,
 * null or no-ops instead of being thrown.
 */
using System;
using System.Globalization;
using System.IO;
namespace JalleDex.Core.Editor {
	public sealed record EditorCoverRequest(string ModuleId, EditorCoverWay Way, DateTime AskedUtc);
	public static class EditorCoverSignal {
		const string WantedFile = "editor-cover.txt";
		const string CoveredFile = "editor-cover.covered";
		public static bool Ask(string directory, string moduleId, EditorCoverWay way, DateTime utc) {
			try {
				// Deleting the marker first keeps a marker left from an earlier request from being
				// read as the answer to this one.
				File.Delete(Path.Combine(directory, CoveredFile));
				// Written as "moduleId|Way|ticks", e.g. "JalleDexEditor|Closing|<UTC ticks>".
				AtomicFile.WriteAllText(Path.Combine(directory, WantedFile), string.Join("|", moduleId, way.ToString(), utc.Ticks.ToString(CultureInfo.InvariantCulture)));
				return true;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
		}
		public static EditorCoverRequest? Read(string directory) {
			try {
				var file = Path.Combine(directory, WantedFile);
				if (!File.Exists(file)) { return null; }
				var parts = File.ReadAllText(file).Trim().Split('|');
				// The request must have exactly three fields, a non-empty id, a parsable way and
				// ticks within DateTime's range. Anything else reads as no request, which also
				// keeps the DateTime constructor from throwing.
				if (parts.Length == 3 && parts[0].Length > 0 && Enum.TryParse<EditorCoverWay>(parts[1], out var way)
					&& long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks) && ticks > 0L && ticks <= DateTime.MaxValue.Ticks) {
					return new EditorCoverRequest(parts[0], way, new DateTime(ticks, DateTimeKind.Utc));
				}
				return null;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
		}
		public static void Covered(string directory) {
			try { AtomicFile.WriteAllText(Path.Combine(directory, CoveredFile), "covered"); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
		}
		public static bool IsCovered(string directory) {
			try { return File.Exists(Path.Combine(directory, CoveredFile)); }
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
		}
		public static void Clear(string directory) {
			foreach (var name in new[] { WantedFile, CoveredFile }) {
				try { File.Delete(Path.Combine(directory, name)); }
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
			}
		}
		public static bool Abandoned(EditorCoverRequest wanted, DateTime utc, bool bannerlordUp, bool sawBannerlord, bool openRequestWaiting, bool upWhenAsked) {
			var waited = utc - wanted.AskedUtc;
			// The checks run in order: five minutes ends any request, and thirty seconds ends a
			// Closing one.
			if (waited >= MostOfAnyCover || (wanted.Way == EditorCoverWay.Closing && waited >= MostToClose)) { return true; }
			// If the game is down, the request is abandoned when the game had been seen earlier or
			// 120 seconds have passed.
			if (!bannerlordUp) { return sawBannerlord || waited >= MostToStart; }
			// While an open request waits, the limit is 15 seconds if the game was already up when
			// asked, else 120. For example, a non-Closing request 20 seconds old with the game up
			// throughout is abandoned.
			if (openRequestWaiting) { return waited >= (upWhenAsked ? MostToTakeIt : MostToStart); }
			return false;
		}
		public static readonly TimeSpan MostToWaitForTheCover = TimeSpan.FromSeconds(2d);
		public static readonly TimeSpan MostToWaitToLeave = TimeSpan.FromSeconds(1d);
		static readonly TimeSpan MostOfAnyCover = TimeSpan.FromMinutes(5d);
		static readonly TimeSpan MostToClose = TimeSpan.FromSeconds(30d);
		static readonly TimeSpan MostToStart = TimeSpan.FromSeconds(120d);
		static readonly TimeSpan MostToTakeIt = TimeSpan.FromSeconds(15d);
	}
}
