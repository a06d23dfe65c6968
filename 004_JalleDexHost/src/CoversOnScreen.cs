namespace JalleDex.Host;

/// Every cover still laid on the screen, so that they can all be taken down
/// together. TakeDown takes every one down, unless something holds it.
internal static class CoversOnScreen
{
    private static readonly object Gate = new();
    private static readonly List<Shown> Up = [];
    private static readonly List<string> Holds = [];

    private sealed class Shown(IDisposable cover, string line)
    {
        internal IDisposable Cover { get; } = cover;

        internal string Line { get; } = line;

        /// What is carried out before the cover is disposed when it is taken
        /// down. One that throws is reported and carried past.
        internal List<Action> WhenTakenDown { get; } = [];
    }

    internal static void Add(IDisposable cover, string line)
    {
        // Adding the same cover twice records it twice; Gone removes both.
        lock (Gate) Up.Add(new(cover, line));
    }

    internal static void Gone(IDisposable cover)
    {
        // By the cover's own identity, not the line's text.
        lock (Gate) Up.RemoveAll(shown => ReferenceEquals(shown.Cover, cover));
    }

    /// Runs the action when the cover is taken down - at once when the cover
    /// is no longer laid.
    internal static void WhenTakenDown(IDisposable cover, Action action)
    {
        lock (Gate)
        {
            // Only the first record of the cover gets the action.
            Shown? shown = Up.FirstOrDefault(shown => ReferenceEquals(shown.Cover, cover));
            if (shown is not null) { shown.WhenTakenDown.Add(action); return; }
        }
        // Runs outside the lock, so a slow action never blocks other threads.
        action();
    }

    /// Whether there is something laid to take down and nothing holds it.
    internal static bool CanTakeDown
    {
        get { lock (Gate) return Up.Count > 0 && Holds.Count == 0; }
    }

    /// Holds the take-down until the returned token is disposed.
    internal static IDisposable Hold(string why)
    {
        // Holds are kept by reason string: two holds with the same reason each release one entry.
        lock (Gate) Holds.Add(why);
        return new Held(why);
    }

    private sealed class Held(string Why) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // A second Dispose does nothing, so one token never releases another hold with the
            // same reason.
            if (Interlocked.Exchange(ref _released, 1) != 0) return;
            lock (Gate) Holds.Remove(Why);
        }
    }

    /// Takes down whatever is laid, newest first, and empties the record so a
    /// repeat finds nothing more to do. Each cover's own actions run first,
    /// then the cover is disposed. When a hold is up nothing is taken and the
    /// first hold's reason comes back.
    internal static IReadOnlyList<string> TakeDown(out string? held)
    {
        Shown[] spent;
        lock (Gate)
        {
            held = Holds.Count > 0 ? Holds[0] : null;
            if (held is not null) return [];
            // Taken and cleared under the lock, but actions and disposal run outside it. A Gone or
            // Add they make can proceed, and Gone then finds nothing.
            spent = [.. Up];
            Up.Clear();
        }
        var out_ = new List<string>();
        foreach (Shown shown in spent.Reverse())
        {
            List<string> slipped = [];
            foreach (Action gave in shown.WhenTakenDown)
                try { gave(); }
                catch (Exception e) { slipped.Add(e.Message); }
            // The cover is disposed even when its actions threw.
            try { shown.Cover.Dispose(); }
            catch (Exception e) { slipped.Add(e.Message); }
            out_.Add(slipped.Count == 0 ? $"\"{shown.Line}\""
                : $"\"{shown.Line}\" (not cleanly: {string.Join("; ", slipped)})");
        }
        return out_;
    }
}
