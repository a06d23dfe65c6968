namespace JalleDex.Ck3.Agent;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

public sealed record CaughtObject(string ClassName, long Address, DateTime When);

/// <summary>
/// The player's own CJominiPlayer, caught at its construction.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class Ck3PlayerCatch
{
    private readonly Ck3CatchBook _book;
    private readonly string _className;
    private readonly Ck3ObjectSite? _site;

    /// <param name="book">the remote's list of what is caught so far.</param>
    public Ck3PlayerCatch(Ck3CatchBook book, string className = "CJominiPlayer")
    {
        _book = book;
        _className = className;
        // The site is looked up once, for the build the book reports now. A different build needs
        // a new instance.
        _site = Ck3ObjectSites.For(book.Build, className, out var problem);
        Unavailable = problem;
    }

    /// <summary>
    /// Is there a catch to make? False when this build's catalogue has no entry for the
    /// class, and the reason is in <see cref="Unavailable"/>.
    /// </summary>
    public bool Available => _site != null;

    public string Unavailable { get; }

    /// <summary>
    /// Is the breakpoint actually planted, as the remote reports it.
    /// </summary>
    public bool Armed => _site != null && _book.IsArmed(_className);

    /// <summary>The object, once the game has handed it over.</summary>
    public CaughtObject? Caught { get; private set; }

    /// <summary>
    /// The order matters: register the class, ask the remote to plant it, then check its report.
    /// The report is only meaningful after Arm has run.
    /// </summary>
    public bool Arm(out string? problem)
    {
        if (_site == null)
        {
            problem = Unavailable;
            return false;
        }

        _book.Want(_className, out _);
        if (!_book.Arm(out problem))
        {
            return false;
        }

        // A successful Arm call can still leave the class out of the agent's table, so this is
        // checked separately.
        if (!_book.InTable(_className))
        {
            problem = "the agent reported no site back";
            return false;
        }

        if (_book.Failed(_className))
        {
            problem =
                $"the agent refused +0x{_site.Rva:X} — out of range, unreadable, or "
                + "already carrying a breakpoint";
            return false;
        }

        problem = string.Empty;
        // The final answer comes from the remote's own state, not from the steps above having
        // passed.
        return Armed;
    }

    /// <summary>
    /// Forget the caught object, when the game's idea of the object may have changed.
    /// </summary>
    public void Forget() => Caught = null;

    /// <summary>
    /// Look for the hit the agent has been keeping since it was planted.
    /// Answers null when CK3 is frozen, without taking the hit.
    /// </summary>
    public CaughtObject? Poll(bool ck3IsFrozen, out string? problem)
    {
        problem = string.Empty;
        // While the game is frozen the hit is left in the book, so a later poll can still take it.
        if (_site == null || ck3IsFrozen)
        {
            return null;
        }

        var hit = _book.Take(_className);
        if (hit == null)
        {
            return null;
        }

        // A value that is not a pointer means the RVA is under an instruction that does not
        // hold one at breakpoint time.
        var address = hit.Address;
        // Bounds are exclusive: 0x10000 itself and 0x7FFFFFFFFFFF itself are both rejected.
        if (address is <= 0x10000 or >= 0x7FFFFFFFFFFF)
        {
            problem = $"+0x{_site.Rva:X} fired but {_site.Holds} held 0x{address:X}, which is "
                + "not an object. The site may not be right for this build.";
            // Stops asking for this class, so a site that looks wrong is not hit again on every
            // construction.
            _book.Unwant(_className);
            return null;
        }

        Caught = hit;
        // The result is ignored; a failed re-arm only means later constructions go uncaught.
        Arm(out _);        // re-armed for the next hit
        return hit;
    }

    /// <summary>
    /// Take the breakpoint back out.
    /// </summary>
    public bool Clear(out string? problem) => _book.Clear(out problem);

    /// <summary>
    /// Builds a fresh locator over the object caught at the time of the call. Forget does not
    /// affect a locator already handed out.
    /// </summary>
    public ICk3SingletonLocator? Locator =>
        Caught == null ? null : new Caught1(Caught);

    private sealed class Caught1 : ICk3SingletonLocator
    {
        private readonly CaughtObject _caught;

        public Caught1(CaughtObject caught)
        {
            _caught = caught;
        }

        public IReadOnlyDictionary<string, IReadOnlyList<long>> Locate(
            IReadOnlyList<string> classNames, out string? note)
        {
            var found = new Dictionary<string, IReadOnlyList<long>>(StringComparer.Ordinal);
            // A locator asked about other classes answers with nothing found and an empty note,
            // not an error.
            if (!classNames.Contains(_caught.ClassName))
            {
                note = string.Empty;
                return found;
            }

            found[_caught.ClassName] = new[] { _caught.Address };
            // For example, an object caught 90 seconds earlier reads "(90s ago)".
            note = $"CK3 handed us {_caught.ClassName} at its constructor "
                + $"({(DateTime.UtcNow - _caught.When).TotalSeconds:N0}s ago) — nothing scanned";
            return found;
        }
    }
}
