using JalleDex.Core;

namespace JalleDex.Ck3;

/// <summary>
/// The campaign's current in-game date, read out of the running game.
///
/// <para>The date sits at <c>[GameState + GameStateDate]</c>: a 32-bit count of hours, then a
/// cache the engine keeps beside it — a one-byte day, a one-byte month and a 16-bit year. The
/// cache must agree with the day the hours name, or the value is not the date; a cache whose
/// month or year is negative has not been filled in yet and confirms nothing.</para>
/// </summary>
public static class Ck3CurrentDate
{
	/// <summary>Eight bytes: a 32-bit count of hours, and the engine's own cache of day, month, year.</summary>
	public const int Size = 8;

	/// <summary>
	/// Offsets within the eight bytes: hours at 0–3, day at 4, month at 5, year at 6–7.
	/// </summary>
	public const int Hours = 0x00;
	public const int CachedDay = 0x04;
	public const int CachedMonth = 0x05;
	public const int CachedYear = 0x06;

	/// <summary>
	/// Tries before a date whose cache disagrees with its hours is reported as such.
	/// </summary>
	private const int Attempts = 3;

	/// <param name="gameStateRva">
	/// An RVA into the module image, not an address, and of no use without
	/// <paramref name="memory"/>.<see cref="ICk3Memory.ModuleBase"/>.
	/// </param>
	public static Ck3CurrentDateReading Read(ICk3Memory memory, Ck3Layout layout, long gameStateRva)
	{
		if (memory == null) throw new ArgumentNullException(nameof(memory));
		if (layout == null) throw new ArgumentNullException(nameof(layout));

		var point = memory.ReadInt64(memory.ModuleBase.ToInt64() + gameStateRva);
		// The pointer is checked before it is dereferenced. Without a loaded campaign, this
		// reports Unreadable instead of reading from a bad address.
		if (point is not { } gameState || !Ck3Duel.Plausible(gameState))
			return new Ck3CurrentDateReading(Ck3CurrentDateStatus.Unreadable,
				"the game state would not read (no campaign loaded?)")
				{ Build = layout.Build };

		var reading = new Ck3CurrentDateReading(Ck3CurrentDateStatus.Unreadable, "the date was not read");
		// Only SelfCheckFailed is retried. After three tries, the last such reading is returned. A
		// failed memory read returns at once without a retry.
		for (int attempt = 0; attempt < Attempts; attempt++)
		{
			var date = memory.Read(gameState + layout.GameStateDate, Size);
			if (date == null || date.Length != Size)
				return new Ck3CurrentDateReading(Ck3CurrentDateStatus.Unreadable,
					"the campaign's date would not read")
					{ Build = layout.Build };

			reading = From(date);
			if (reading.Status != Ck3CurrentDateStatus.SelfCheckFailed)
				return reading with { Build = layout.Build };

			// A cache that disagrees with the hours is read again.
		}

		return reading with { Build = layout.Build };
	}

	/// <summary>Decodes eight bytes at <see cref="Hours"/>.</summary>
	public static Ck3CurrentDateReading From(byte[] date)
	{
		if (date == null || date.Length != Size)
			return new Ck3CurrentDateReading(Ck3CurrentDateStatus.Unreadable,
				$"a date is {Size} bytes");

		int hours = BitConverter.ToInt32(date, Hours);
		// Hours are checked to be positive before the cast, so a negative count cannot wrap to a
		// large uint.
		if (hours <= 0 || Ck3CampaignDate.DayOf((uint)hours) is not { } engine)
			return new Ck3CurrentDateReading(Ck3CurrentDateStatus.SelfCheckFailed,
				$"the campaign's date reads {hours} hours, which is not a CK3 date");

		var day = date[CachedDay];
		// The month is read as signed so that an unfilled 0xFF shows as -1. The day stays
		// unsigned.
		var month = (sbyte)date[CachedMonth];
		var year = BitConverter.ToInt16(date, CachedYear);

		// A cache with a negative month or year has not been filled in: it confirms nothing
		// and contradicts nothing.
		if (month < 0 || year < 0)
			return new Ck3CurrentDateReading(Ck3CurrentDateStatus.Read, string.Empty, (uint)hours);

		// The cached day and month are compared as they stand against the engine's zero-based
		// values; Month and Day on the reading add one for display.
		if (day != engine.Day || month != engine.Month || year != engine.Year)
			return new Ck3CurrentDateReading(Ck3CurrentDateStatus.SelfCheckFailed,
				$"the campaign's date reads {hours} hours, which is day {engine.Day} of month " +
				$"{engine.Month} of {engine.Year}, and CK3's own cache beside it says day {day} of " +
				$"month {month} of {year}");

		return new Ck3CurrentDateReading(Ck3CurrentDateStatus.Read, string.Empty, (uint)hours);
	}
}

/// <summary>The outcome of a read of the current date — the number, a reason, or neither.</summary>
public sealed record Ck3CurrentDateReading(Ck3CurrentDateStatus Status, string Problem,
	uint? Hours = null)
{
	/// <summary>The build the date was read from.</summary>
	public string Build { get; init; }

	/// <summary>The date in words; <see langword="null"/> when there is none.</summary>
	public string InWords => Hours is { } hours ? Ck3CampaignDate.Long(hours) : null;

	public string InLanguage(string language) =>
		Hours is { } hours ? Ck3CampaignDate.Long(hours, language, Build) : null;

	/// <summary>The date as numbers, the month and day counted from one.</summary>
	public int? Year => Hours is { } hours && Ck3CampaignDate.DayOf(hours) is { } day ? day.Year : null;
	/// <summary>
	/// Engine months and days start at zero, so a month of 0 is the first month and is shown here
	/// as 1.
	/// </summary>
	public int? Month => Hours is { } hours && Ck3CampaignDate.DayOf(hours) is { } day ? day.Month + 1 : null;
	public int? Day => Hours is { } hours && Ck3CampaignDate.DayOf(hours) is { } day ? day.Day + 1 : null;
}
