/*
 * Reads the state of CK3's tournament grounds out of the running game's memory and explains
 * whether a given activity event is the one on show. For picks a set of offsets from a table keyed
 * by the build string. Read follows pointers from the module base through the interface handler,
 * checking each object's vtable against a module-relative value, then reads the activity and
 * locale windows. WhyNotShowing turns the locale window's reading into a reason text. Past Read's
 * null-argument checks, every failure becomes a problem text rather than an exception.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace JalleDex.Ck3;

/// <summary>The tournament grounds CK3 shows on its own</summary>
public static class Ck3ActivityView
{
	/// <summary>The number of events a window may hold before the read is refused as not being one</summary>
	public const int MostEvents = 512;

	/// <summary>
	/// Keys are compared ordinally, so the table string must match exactly, case included. Entries
	/// with identical offsets still each need their own key, because lookup is exact.
	/// </summary>
	private static readonly Dictionary<string, Ck3ActivityViewRoute> Known
		= new( StringComparer.Ordinal )
		{
			["1.19.0.6"] = new( 0x88, 0x40AF630, 0x3C8, 0x4165580, 0x3E8, 0x4166EA0, 0x78, 0x108, 0x120, 0x128, 0x12C, new Ck3DisplayedActivityEventRoute( 0x1B8, 0x188, 0x0, 0x750 ) ),
			["1.20.1"] = new( 0x88, 0x44CAB38, 0x3C8, 0x45893A8, 0x3E8, 0x458AD00, 0x60, 0xD8, 0xF0, 0xF8, 0xFC, new Ck3DisplayedActivityEventRoute( 0x188, 0x158, 0x0, 0x7C8 ) ),
			["1.20.1.1"] = new( 0x88, 0x44CAB38, 0x3C8, 0x45893A8, 0x3E8, 0x458AD00, 0x60, 0xD8, 0xF0, 0xF8, 0xFC, new Ck3DisplayedActivityEventRoute( 0x188, 0x158, 0x0, 0x7C8 ) ),
			["1.20.1.2"] = new( 0x88, 0x44CAB38, 0x3C8, 0x4589368, 0x3E8, 0x458ACC0, 0x60, 0xD8, 0xF0, 0xF8, 0xFC, new Ck3DisplayedActivityEventRoute( 0x188, 0x158, 0x0, 0x7C8 ) ),
			["1.21.0"] = new( 0x88, 0x4B22578, 0x3C8, 0x4C23A98, 0x3E8, 0x4C25E50, 0x60, 0xD8, 0xF0, 0xF8, 0xFC, new Ck3DisplayedActivityEventRoute( 0x188, 0x158, 0x0, 0x7C8 ) ),
			["1.21.1.1"] = new( 0x88, 0x4B71D28, 0x3C8, 0x4C744F8, 0x3E8, 0x4C768D0, 0x60, 0xD8, 0xF0, 0xF8, 0xFC, new Ck3DisplayedActivityEventRoute( 0x188, 0x158, 0x0, 0x7C8 ) ),
		};

	/// <summary>The view routes for the installed CK3's values table, if this applet has surveyed it</summary>
	public static Ck3ActivityViewRoute For( string? tables, out string problem )
	{
		// A null, empty, whitespace or unlisted table string falls through to the failure path.
		if (!string.IsNullOrWhiteSpace( tables ) && Known.TryGetValue( tables, out var route ))
		{
			problem = string.Empty;
			return route;
		}
		problem = $"no tournament-view route is known for CK3 {tables ?? "(unknown build)"}";
		// On failure the result is null despite the non-nullable return type, so callers must test
		// that problem is empty before using the route.
		return null!;
	}

	/// <summary>Why the tournament grounds do not show the given event, or null when they do</summary>
	public static string? WhyNotShowing( Ck3ActivityViewReading? view, int activity, int instance )
	{
		var window = view?.LocaleWindow;
		// With no locale window, the reading's own joined problem text is passed on when it is
		// non-empty. Otherwise a generic message is returned, which also covers a null view.
		if (window == null) return view?.Why is { Length: > 0 } why ? why : $"the tournament grounds were not read";
		// Hidden is nullable, so both true and an unknown shown flag (null) count as not shown.
		if (window.Hidden != false) return $"the tournament grounds are not shown";
		if (window.Activity != activity) return $"the tournament grounds show another activity";
		var inserted = window.DisplayedEvent;
		if (inserted == null) return $"the event the tournament grounds show was not read";
		if (inserted.Why is { Length: > 0 } insertWhy) return insertWhy;
		// Only an open insert with the asked instance means shown, and null signals that. Example:
		// with Open true and Instance 7, asking for 7 gives null, while asking for 8 gives
		// "another event, instance 7".
		if (inserted.Open is true && inserted.Instance == instance) return null;
		if (inserted.Open is true) return $"the tournament grounds show another event, instance {inserted.Instance}";
		// Reached only when Open is false, meaning no insert or a closed one. Every reading with
		// Open null carries a Why text and has already returned above.
		return $"the tournament grounds have no event open";
	}

	/// <summary>Read the grounds, refusing unless every pointer along the way holds what the handler's does</summary>
	public static Ck3ActivityViewReading Read( ICk3Memory memory, Ck3DuelRoute duel, Ck3ActivityViewRoute view )
	{
		if (memory == null) throw new ArgumentNullException( nameof( memory ) );
		if (duel == null) throw new ArgumentNullException( nameof( duel ) );
		if (view == null) throw new ArgumentNullException( nameof( view ) );
		// Every vtable check compares against image plus a module-relative offset, so a module
		// loaded at a different base still matches.
		long image = memory.ModuleBase.ToInt64();
		// The chain runs from the module global to the interface handler to its gfx object, whose
		// vtable must be the in-game idler's. A different vtable is reported separately from a
		// failed read, as a sign that another interface is active.
		if (memory.ReadInt64( image + duel.Handler ) is not { } interfaceHandler || !Ck3Duel.Plausible( interfaceHandler ))
			return new( $"CK3's interface handler would not read", null, null );
		if (memory.ReadInt64( interfaceHandler + duel.HandlerGfx ) is not { } interfaceGfx || !Ck3Duel.Plausible( interfaceGfx ))
			return new( $"CK3's interface handler would not read", null, null );
		if (memory.ReadInt64( interfaceGfx ) is not { } interfaceGfxVtable)
			return new( $"CK3's interface handler would not read", null, null );
		if (interfaceGfxVtable != image + duel.IdlerGfxVtable)
			return new( $"the handler's interface is not the in-game one (at the menu?)", null, null );
		if (memory.ReadInt64( interfaceGfx + view.GfxHandler ) is not { } handler || !Ck3Duel.Plausible( handler ))
			return new( $"CK3's in-game interface handler would not read", null, null );
		if (memory.ReadInt64( handler ) is not { } vtable)
			return new( $"CK3's in-game interface handler would not read", null, null );
		if (vtable != image + view.HandlerVtable)
			return new( $"the in-game interface handler's vtable is 0x{vtable - image:X} from ck3.exe, not CIngameInterfaceHandler's", null, null );
		// The two windows are read independently, so one failing adds a problem without stopping
		// the other. The joined problems become the reading's Why, which is empty when both
		// succeed.
		var problems = new List<string>();
		var window = Window( memory, view, image, handler, view.ActivityWindow, view.ActivityWindowVtable, "activity", duel, problems );
		var locale = Window( memory, view, image, handler, view.LocaleWindow, view.LocaleWindowVtable, "locale", duel, problems );
		return new( string.Join( "; ", problems ), window, locale );
	}

	/// <summary>Read one window's vtable, shown flag, activity, and events from the live CIngameInterfaceHandler</summary>
	private static Ck3ActivityWindowReading? Window( ICk3Memory memory, Ck3ActivityViewRoute view,
		long image, long interfaceHandler, int at, long vtable, string name, Ck3DuelRoute duel, List<string> problems )
	{
		// These local helpers turn the nullable reads into try-style calls, so a run of reads can
		// chain in one condition and stop at the first failure.
		bool ReadInt32( long at, out int int32 )
		{
			int32 = 0;
			if (memory.ReadInt32( at ) is not { } result) return false;
			int32 = result;
			return true;
		}
		bool ReadInt64( long at, out long int64 )
		{
			int64 = 0;
			if (memory.ReadInt64( at ) is not { } result) return false;
			int64 = result;
			return true;
		}
		// The window pointer must be plausible, and its first eight bytes are taken as its vtable.
		if (!ReadInt64( interfaceHandler + at, out var window ) || !Ck3Duel.Plausible( window ) || !ReadInt64( window, out var v ))
		{ problems.Add( $"the {name} window would not read" ); return null; }
		if (v != image + vtable)
		{ problems.Add( $"the {name} window's vtable is 0x{v - image:X} from ck3.exe, not its class's" ); return null; }
		if (!ReadInt64( window + view.WindowRoot, out var root ) || !ReadInt32( window + view.WindowActivity, out var activity )
			|| !ReadInt64( window + view.WindowEvents, out var events ) || !ReadInt32( window + view.WindowEventsCapacity, out var capacity )
			|| !ReadInt32( window + view.WindowEventsCount, out var count ))
		{ problems.Add( $"the {name} window's fields would not read" ); return null; }
		// This checks the list header: count must lie within 0..capacity, and capacity must be at
		// most MostEvents. The events pointer is checked only when there are elements. Example:
		// count 3 with capacity 4 passes, count 5 with capacity 4 is refused, and capacity 600 is
		// refused.
		if (count < 0 || count > capacity || capacity > MostEvents || count > 0 && !Ck3Duel.Plausible( events ))
		{ problems.Add( $"the {name} window's events do not look like a list (count {count}, capacity {capacity})" ); return null; }
		var instances = new List<int>( count );
		if (count > 0)
		{
			// The events are read as one block of 4-byte little-endian ints. Because count is
			// capped at 512, the block is at most 2048 bytes.
			var bytes = memory.Read( events, count * 4 );
			if (bytes == null) { problems.Add( $"the {name} window's {count} events would not read" ); return null; }
			for (var i = 0; i < count; i++) instances.Add( BinaryPrimitives.ReadInt32LittleEndian( bytes.AsSpan( i * 4, 4 ) ) );
		}
		// An absent root, or one whose flags do not read, leaves the shown flag unknown
		bool? hidden = null;
		// The shown flag is a single byte masked with the duel route's hidden bit. A zero or
		// implausible root leaves hidden null.
		if (root != 0 && Ck3Duel.Plausible( root )
			&& memory.Read( root + duel.WidgetFlags, 1 ) is { Length: 1 } flags)
			hidden = ( flags[ 0 ] & duel.WidgetHidden ) != 0;
		// The displayed event is read whether or not the shown flag could be read.
		return new( name, window, root, hidden, activity, instances )
		{
			DisplayedEvent = DisplayedEvent( memory, window, view.DisplayedEvent )
		};
	}

	/// <summary>
	/// Reads the window's active insert pointer and current instance, then the insert's open byte
	/// and instance. Open is false when there is no insert or it is closed. Open is true, with an
	/// instance, only when both instances agree and a second read matches. Every other outcome
	/// gives Open null with a Why text.
	/// </summary>
	private static Ck3DisplayedActivityEventReading DisplayedEvent( ICk3Memory memory, long window, Ck3DisplayedActivityEventRoute route )
	{
		bool ReadInt32( long at, out int int32 )
		{
			int32 = 0;
			if (memory.ReadInt32( at ) is not { } result) return false;
			int32 = result;
			return true;
		}
		bool ReadInt64( long at, out long int64 )
		{
			int64 = 0;
			if (memory.ReadInt64( at ) is not { } result) return false;
			int64 = result;
			return true;
		}
		if (!ReadInt64( window + route.ActiveInsert, out var inserted ) || !ReadInt32( window + route.CurrentInstance, out var currentInstance ))
			return new( default, null, null, "the active activity-event insert would not read" );
		// A zero insert pointer means nothing is open, which is not an error.
		if (inserted == 0) return new( inserted, null, false, string.Empty );

		// The open byte must be 0 or 1; any other value is treated as unreadable, because the
		// pointer is then unlikely to be an insert.
		if (!Ck3Duel.Plausible( inserted ) || memory.Read( inserted + route.InsertOpen, 1 ) is not { Length: 1 } flag || flag[ 0 ] > 1
			|| !ReadInt32( inserted + route.InsertInstance, out var insertedInstance ))
			return new( inserted, null, null, "the active activity-event insert's fields would not read" );
		if (flag[ 0 ] == 0) return new( inserted, null, false, string.Empty );
		// The window's current instance and the insert's own instance must agree before the event
		// counts as displayed.
		if (currentInstance != insertedInstance)
			return new( inserted, null, null, "the activity window and its open insert identify different events" );

		// Read everything again to catch a change made while it was being read
		if (!ReadInt64( window + route.ActiveInsert, out var reloadedInserted )
			|| reloadedInserted != inserted
			|| !ReadInt32( window + route.CurrentInstance, out var reloadedCurrent )
			|| reloadedCurrent != currentInstance
			|| !ReadInt32( inserted + route.InsertInstance, out var reloadedInserted2 )
			|| reloadedInserted2 != insertedInstance
			|| memory.Read( inserted + route.InsertOpen, 1 ) is not { Length: 1 } reloadedFlag
			|| reloadedFlag[ 0 ] != 1 )
			return new( inserted, null, null, "the displayed activity event changed while it was being read" );

		// The instance is only reported once every value has matched on both reads.
		return new( inserted, insertedInstance, true, string.Empty );
	}
}
