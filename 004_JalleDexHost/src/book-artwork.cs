/*
 * Reads a JSON artwork manifest into a checked, date-ordered list, then picks one artwork to show.
 * An artwork can be picked by a rotation whose to-come list is kept in settings, or by stepping
 * forward or back from the one on screen. Choose and Turn take a load callback and pass over any
 * artwork whose image comes back null. BookArtworkImage reads the catalog once from the
 * application directory and falls back to the Grunwald entry. It records the picked id in
 * settings, saving them only when asked, and disposes the loaded image with itself.
 */
using System.Text.Json;
using System.Drawing;

namespace JalleDex.Host;

public sealed record BookArtwork(string Id, string Image, string LeftCaption, string RightCaption)
{
	public static BookArtwork Grunwald { get; } = new(
		"grunwald-1410",
		"loading-background.jpg",
		"The Battle of Grunwald · 15 July 1410",
		"Jan Matejko · 1878");
}

public sealed record BookArtworkChoice<T>(BookArtwork Artwork, T Image, IReadOnlyList<string> ToCome)
	where T : class;

public static class BookArtworkCatalog
{
	public static IReadOnlyList<BookArtwork> Parse(string json)
	{
		try
		{
			using var document = JsonDocument.Parse(json);
			if (document.RootElement.ValueKind != JsonValueKind.Object
				|| !document.RootElement.TryGetProperty("artworks", out var entries)
				|| entries.ValueKind != JsonValueKind.Array)
			{
				return [];
			}
			var kept = new List<(BookArtwork Artwork, string Date)>();
			foreach (var entry in entries.EnumerateArray())
			{
				var id = Text(entry, "id");
				// Backslashes become forward slashes so the checks below split on one separator,
				// e.g. "folds\\a.jpg" becomes "folds/a.jpg".
				var path = Text(entry, "runtime_image").Replace('\\', '/');
				var image = Text(entry, "left_caption");
				var week = Text(entry, "right_caption");
				// Rooted paths, paths with a colon and paths with empty, "." or ".." segments are
				// skipped, so "a//b.jpg" and "../b.jpg" never enter the list.
				if (id.Length == 0
					|| image.Length == 0
					|| week.Length == 0
					|| path.Length == 0
					|| Path.IsPathRooted(path)
					|| path.Contains(':')
					|| path.Split('/').Any(part => part is "" or "." or ".."))
				{
					continue;
				}
				if (!JalleDex.Core.WindowBackground.IsPicture(path)
					|| kept.Any(kept => string.Equals(kept.Artwork.Id, id, StringComparison.OrdinalIgnoreCase)))
				{
					continue;
				}
				kept.Add((new BookArtwork(id, path, image, week), Text(entry, "battle_date")));
			}
			// Dated entries come first, in ordinal order of their battle_date text; undated ones
			// follow in manifest order, since OrderBy is stable.
			return kept.OrderBy(kept => kept.Date.Length == 0)
				.ThenBy(kept => kept.Date, StringComparer.Ordinal)
				.Select(kept => kept.Artwork)
				.ToList();
		}
		catch (JsonException)
		{
			// Malformed JSON gives an empty list instead of an exception, which lets the caller
			// fall back.
			return [];
		}
	}

	public static BookArtworkChoice<T>? Choose<T>(IReadOnlyList<BookArtwork> artworks, IReadOnlyList<string>? toCome, string? last, Random random, Func<BookArtwork, T?> load)
		where T : class
	{
		// Ids are made unique so the First lookup below matches the picked id to one artwork.
		var pool = artworks.DistinctBy(art => art.Id, StringComparer.OrdinalIgnoreCase).ToList();
		while (pool.Count > 0)
		{
			var turn = JalleDex.Core.WindowBackground.Next(pool.Select(art => art.Id).ToArray(), toCome, last, random);
			var artwork = pool.First(art => string.Equals(art.Id, turn.Picture, StringComparison.OrdinalIgnoreCase));
			var image = load(artwork);
			if (image is not null)
			{
				return new(artwork, image, turn.ToCome);
			}
			// Each failed load removes one artwork, so the loop ends after at most one attempt per
			// distinct artwork.
			pool.Remove(artwork);
			toCome = turn.ToCome;
		}
		return null;
	}

	public static (BookArtwork Artwork, T Image)? Turn<T>(IReadOnlyList<BookArtwork> artworks, string? showing, bool forward, Func<BookArtwork, T?> load)
		where T : class
	{
		var pool = artworks.DistinctBy(art => art.Id, StringComparer.OrdinalIgnoreCase).ToList();
		var current = pool.FindIndex(art => string.Equals(art.Id, showing, StringComparison.OrdinalIgnoreCase));
		// A found starting artwork is not retried, so only the others are tried; an unknown one
		// leaves every artwork to try, and an empty pool gives zero passes.
		var passes = current < 0 ? pool.Count : pool.Count - 1;
		if (current < 0)
		{
			// Starting at -1 makes the first forward pass land on index 0; starting at Count makes
			// the first backward pass land on the last index.
			current = forward ? -1 : pool.Count;
		}
		for (var pass = 1; pass <= passes; pass++)
		{
			// The double modulo keeps negative steps in range: with 4 artworks, current 0 and
			// backward pass 1, (-1 % 4 + 4) % 4 gives 3.
			var next = ((current + (forward ? pass : -pass)) % pool.Count + pool.Count) % pool.Count;
			if (load(pool[next]) is not null and var image)
			{
				return (pool[next], image);
			}
		}
		return null;
	}

	/// <summary>
	/// Missing, non-string or non-object values all read as an empty string, which the checks in
	/// Parse then reject.
	/// </summary>
	private static string Text(JsonElement entry, string name) =>
		entry.ValueKind == JsonValueKind.Object && entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
			? (value.GetString() ?? string.Empty).Trim()
			: string.Empty;
}

/// <summary>The window's centre-fold choice: read from the build tree's manifest and, only
/// when that yields none, the shipped <c>grunwald-1410</c> fallback, with the loaded graphic.</summary>
internal sealed class BookArtworkImage : IDisposable
{
	internal BookArtwork Artwork { get; }
	internal Image Image { get; }

	public BookArtworkImage(BookArtwork artwork, Image image)
	{
		Artwork = artwork;
		Image = image;
	}

	internal static BookArtworkImage? Choose(HostSettings? settings, bool persist = true)
	{
		var choice = BookArtworkCatalog.Choose(
			Catalog.Value,
			settings?.BookArtworksToCome,
			settings?.LastBookArtwork,
			Random.Shared,
			art => LoadingWindow.LoadBackdrop(art.Image));
		if (choice is null)
		{
			return null;
		}
		if (settings is not null)
		{
			settings.LastBookArtwork = choice.Artwork.Id;
			// The returned to-come list is stored so the next Choose continues the same rotation.
			settings.BookArtworksToCome = choice.ToCome.ToList();
			if (persist)
			{
				settings.Save();
			}
		}
		return new BookArtworkImage(choice.Artwork, choice.Image);
	}

	/// <summary>One step of the cycle: the next artwork with a graphic, walking <see cref="Artworks"/> from
	/// the shown one by <paramref name="forward"/>, and skipping one whose graphic would not open.</summary>
	internal static BookArtworkImage? Turn(BookArtwork? showing, bool forward, HostSettings? settings, bool persist = true)
	{
		var turned = BookArtworkCatalog.Turn(Catalog.Value, showing?.Id, forward, art => LoadingWindow.LoadBackdrop(art.Image));
		if (turned is null)
		{
			return null;
		}
		var (artwork, image) = turned.Value;
		if (settings is not null)
		{
			// A manual turn changes only the last id and leaves the stored to-come list as it was.
			settings.LastBookArtwork = artwork.Id;
			if (persist)
			{
				settings.Save();
			}
		}
		return new BookArtworkImage(artwork, image);
	}

	internal static IReadOnlyList<BookArtwork> Artworks => Catalog.Value;

	/// <summary>
	/// Lazy reads the manifest on first use only, and every later call shares that list.
	/// </summary>
	private static readonly Lazy<IReadOnlyList<BookArtwork>> Catalog = new(ReadCatalog);

	private static IReadOnlyList<BookArtwork> ReadCatalog()
	{
		try
		{
			var root = AppContext.BaseDirectory;
			var catalog = BookArtworkCatalog.Parse(File.ReadAllText(Path.Combine(
				root, "assets", "centre-folds", "jalledex", "artwork-manifest.json")));
			if (catalog.Count > 0)
			{
				return catalog;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
		// A missing or unreadable file, or a manifest with no usable entry, falls back to the
		// single built-in artwork.
		return [BookArtwork.Grunwald];
	}

	public void Dispose() => Image.Dispose();
}
