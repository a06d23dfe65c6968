namespace JalleDex.Ck3;

/// <summary>Activity-view route.</summary>
public sealed record Ck3ActivityViewRoute(int GfxHandler, long HandlerVtable,
    int ActivityWindow, long ActivityWindowVtable, int LocaleWindow, long LocaleWindowVtable,
    int WindowRoot, int WindowActivity, int WindowEvents, int WindowEventsCapacity,
    int WindowEventsCount, Ck3DisplayedActivityEventRoute DisplayedEvent);
