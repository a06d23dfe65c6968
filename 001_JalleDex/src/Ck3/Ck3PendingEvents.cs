using System;
using System.Collections.Generic;

namespace JalleDex.Ck3;

// One pending event. It holds its key, type and recipient, the window it surfaces in, whether that window
// is on top, and the scopes it carries. An event whose scopes could not be followed keeps a Problem.
public sealed record Ck3PendingEvent(long Record,
    string Key, int Type, int Recipient, int Instance, string WindowName,
    bool ForYou, int? RootType, long? RootData, long Window,
    bool? OnTop, IReadOnlyList<Ck3EventScope> Scopes, string Problem, Ck3EventCharacter Root = null)
{
    /// <summary>
    /// Events built without setting this fall back to the Build120 ids, so scope kinds are matched
    /// against those numbers unless the reader supplies its own.
    /// </summary>
    public Ck3ScopeTypes ScopeTypes { get; init; } = Ck3ScopeTypes.Build120;
}

// The type id of each scope kind: character, province and activity.
public sealed record Ck3ScopeTypes(int Character, int Province, int Activity)
{
    /// <summary>
    /// A null route throws rather than silently yielding the default ids.
    /// </summary>
    public static Ck3ScopeTypes Of(Ck3DuelRoute route) => route is null
        ? throw new ArgumentNullException(nameof(route))
        : new(route.TypeCharacter, route.TypeProvince, route.TypeActivity);
    /// <summary>
    /// Positional order is Character 4, Province 8, Activity 6.
    /// </summary>
    public static readonly Ck3ScopeTypes Build120 = new(4, 8, 6);
}

public sealed record Ck3EventCharacter(int Handle, string Name, bool? Readable, IReadOnlyList<Ck3EventVariable> Variables);

public sealed record Ck3EventScope(string Name, int Type, long Data, string Flag, Ck3EventCharacter Character);

// The result of one reading: its status, why it has that status, the local player it was read for,
// and the pending events found.
public sealed record Ck3PendingEventsReading(Ck3PendingEventsStatus Status, string Why, int? LocalPlayer, IReadOnlyList<Ck3PendingEvent> Events);
