using System.Collections.Generic;

namespace JalleDex.Ck3;

/// <summary>Public route selectors of the most recently displayed event.</summary>
public sealed record Ck3DisplayedActivityEventRoute(int ActiveInsert, int CurrentInstance,
    int InsertInstance, int InsertOpen);

/// <summary>The decoded state of the most recently displayed event.</summary>
public sealed record Ck3DisplayedActivityEventReading(long Insert, int? Instance, bool? Open, string Why);

/// <summary>Decoded top-level activity-window contents.</summary>
public sealed record Ck3ActivityWindowReading(string Name, long Address, long Root, bool? Hidden,
    int Activity, IReadOnlyList<int> Events)
{
    /// <summary>
    /// Declared outside the positional parameters, so it stays null unless set with an object
    /// initializer or a with-expression, and it is left out of deconstruction.
    /// </summary>
    public Ck3DisplayedActivityEventReading DisplayedEvent { get; init; }
}

public sealed record Ck3ActivityViewReading(string Why, Ck3ActivityWindowReading ActivityWindow,
    Ck3ActivityWindowReading LocaleWindow);
