using System.Security.Cryptography;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Archives.Tar;

namespace JalleDex.Orchestration.Installs;

/// <summary>
/// Reads the archive a mod was downloaded as: hashes the whole file, and extracts the entries an
/// install chooses into a target folder. SharpCompress opens ZIP, RAR, 7z and TAR archives.
/// </summary>
public static class DownloadedArchive
{
	/// <summary>The file dialog filter offered when choosing a downloaded archive.</summary>
	public const string PickerFilter = "Downloaded archives (*.zip;*.rar;*.7z)|*.zip;*.rar;*.7z";

	/// <summary>
	/// SHA-256 of a whole file, as lower-case hex, copied through the hash in one pass and
	/// reporting the fraction read.
	/// </summary>
	public static string Sha256(string path, IProgress<double>? progress = null,
		CancellationToken cancellation = default)
	{
		using var file = File.OpenRead(path);
		using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
		var buffer = new byte[1024 * 1024];
		int read;
		while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
		{
			// Cancellation is checked once per 1 MiB chunk, so a cancelled hash stops within one
			// buffer of reading.
			cancellation.ThrowIfCancellationRequested();
			hash.AppendData(buffer, 0, read);
			progress?.Report((double) file.Position / Math.Max(1L, file.Length));
		}
		return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
	}

	/// <summary>
	/// Unpacks the entries the selector keeps into the target folder and returns the relative path
	/// of every file it wrote. The selector gets each entry's path joined with '/' and returns the
	/// relative path to write it to, or null to skip it; skipped entries are never written.
	/// </summary>
	public static IReadOnlyList<string> Extract(string archive, string target,
		Func<string, string?> select, IProgress<double>? progress = null,
		CancellationToken cancellation = default)
	{
		var root = Path.GetFullPath(target);
		Directory.CreateDirectory(root);

		using var stream = File.OpenRead(archive);
		IArchive opened;
		try
		{
			opened = ArchiveFactory.OpenArchive(stream);
		}
		catch (Exception exception) when (exception is InvalidOperationException
			or ArgumentException or NotSupportedException or SharpCompress.Common.SharpCompressException)
		{
			// Only the open failures listed become a data error; any other exception passes
			// through unchanged.
			throw new InvalidDataException(Path.GetFileName(archive) +
				" is not a ZIP, RAR or 7z download.", exception);
		}

		using (opened)
		{
			var written = new List<string>();
			var places = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			void Take(string key, Action<Stream> copy)
			{
				cancellation.ThrowIfCancellationRequested();
				// A null key is passed as an empty path, and backslashes become '/' so the
				// selector sees one separator.
				var place = select((key ?? string.Empty).Replace('\\', '/'));
				if (place is null)
				{
					return;
				}

				// The path is checked before it is recorded, so an unsafe path is refused even
				// when it repeats.
				var output = Inside(root, place);
				// Places that differ only by case count as the same file. CreateNew below also
				// refuses any file already in the target, so nothing is overwritten.
				if (!places.Add(place))
				{
					throw new InvalidDataException("The download holds one file twice: " + place);
				}
				Directory.CreateDirectory(Path.GetDirectoryName(output)!);
				using (var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write,
					FileShare.None))
				{
					copy(target);
				}
				written.Add(place);
			}

			// Opening the entries of a solid archive one by one would decompress each block again
			// from its start.
			if (opened.IsSolid || opened.Type == SharpCompress.Common.ArchiveType.SevenZip)
			{
				// Solid archives and 7z files are read in one sequential pass over their entries,
				// progress following the position in the download.
				using var reader = opened.ExtractAllEntries();
				while (reader.MoveToNextEntry())
				{
					if (!reader.Entry.IsDirectory)
					{
						Take(reader.Entry.Key!, reader.WriteEntryTo);
					}
					progress?.Report((double) stream.Position / Math.Max(1L, stream.Length));
				}
			}
			else
			{
				// Other archives are read an entry at a time, progress following the compressed sizes.
				var verifyZip = opened.Type == SharpCompress.Common.ArchiveType.Zip;
				var files = opened.Entries.Where(entry => !entry.IsDirectory).ToList();
				// Each file weighs at least one byte, so empty files still move progress, and the
				// total is at least one. Example: sizes 0 and 500 give a total of 501, reporting
				// 1/501 and then 1.
				var total = Math.Max(1L, files.Sum(entry => Math.Max(1L, entry.CompressedSize)));
				var copied = 0L;
				foreach (var entry in files)
				{
					Take(entry.Key!, output =>
					{
						using var source = entry.OpenEntryStream();
						// A ZIP entry is checked against the size and CRC-32 its archive records.
						if (verifyZip)
						{
							using var checked_ = new SharpCompress.Crypto.Crc32Stream(output);
							source.CopyTo(checked_);
							// The output began empty, so its length is exactly the bytes this
							// entry wrote.
							if (checked_.Crc != entry.Crc || output.Length != entry.Size)
							{
								throw new InvalidDataException(Path.GetFileName(archive) +
									" holds a damaged file: " + entry.Key + ".");
							}
							return;
						}
						source.CopyTo(output);
					});
					copied += Math.Max(1L, entry.CompressedSize);
					progress?.Report((double) copied / total);
				}
			}
			progress?.Report(1d);
			return written;
		}
	}

	private static string Inside(string root, string place)
	{
		// Only plain relative paths are accepted: a rooted path, an empty part, a colon or a step
		// back up is refused outright.
		if (string.IsNullOrWhiteSpace(place) || Path.IsPathRooted(place) ||
			place.Split('/', '\\').Any(part => part is "" or "." or ".." || part.Contains(':')))
		{
			throw new InvalidDataException("A path in the download is not a plain relative path: " + place);
		}

		var output = Path.GetFullPath(Path.Combine(root, place.Replace('/', Path.DirectorySeparatorChar)));
		// The separator added after the root keeps a sibling folder out. With root C:\Mods\A,
		// C:\Mods\AB\x fails the test.
		if (!output.StartsWith(root.TrimEnd('/', '\\') + Path.DirectorySeparatorChar,
			StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException("A path in the download leaves its folder: " + place);
		}
		return output;
	}
}
