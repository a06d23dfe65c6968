using System.Collections.Generic;
using System.Diagnostics;
using JalleDex.Core.Localization;

namespace JalleDex.Ck3;

/// <summary>
/// An attached, resolved CK3 — the whole read of a running game, bundled: the open
/// process, its layout, the object databases, and the reader over them. Per-frame
/// queries go through this.
/// </summary>
/// <remarks>
/// Opening one is the expensive part — the image read that resolves the databases and
/// the scans behind the reader — so it is built once, up front. What remains are cheap
/// probes and pointer chases.
///
/// One Ck3Session per CK3; reads are not safe to run concurrently on one process handle.
/// </remarks>
public sealed class Ck3Session : IDisposable
{
    readonly Ck3Process _process;
    readonly Ck3WriteAuthority _authority;

    Ck3Session(Ck3Process process, Ck3WriteAuthority authority, BattleReader reader, TimeSpan openedIn)
    {
        _process = process;
        _authority = authority;
        Layout = authority.Layout;
        Reader = reader;
        OpenedIn = openedIn;
    }

    /// <summary>The attached process id.</summary>
    public int Pid => _process.Pid;

    /// <summary>ck3.exe's path (for build identification).</summary>
    public string ExePath => _process.ExePath;

    /// <summary>The layout validated against this executable's build.</summary>
    public Ck3Layout Layout { get; }

    /// <summary>The battle/battalion query surface over the resolved databases.</summary>
    public BattleReader Reader { get; }

    /// <summary>How long the open took.</summary>
    public TimeSpan OpenedIn { get; }

    /// <summary>Whether the open came out of the on-disk cache rather than a live read.</summary>
    public bool UsedCache => Reader.UsedCache;

    /// <summary>The scan's own account of how it used the image.</summary>
    public string ScanNote => Reader.ScanNote;

    /// <summary>Whether the reader found stale database files (see BattleReader.StaleDatabasesPresent).</summary>
    public bool StaleDatabasesPresent => Reader.StaleDatabasesPresent;

    /// <summary>
    /// Whether the attached CK3 process is still running.
    /// </summary>
    public bool IsAlive
    {
        get
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id. The handle
                // is disposed either way.
                using var process = Process.GetProcessById(_process.Pid);
                return !process.HasExited;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
            {
                // A pid with no process, or a process that can no longer be queried, counts as not
                // alive rather than throwing.
                return false;
            }
        }
    }

    /// <summary>
    /// Find and attach to a running ck3.exe: resolve its layout, then open the object
    /// databases. Returns null with <paramref name="session"/> set on success; otherwise
    /// the problem that stopped it, with <paramref name="session"/> null. Disposing the
    /// session detaches.
    /// </summary>
    public static Ck3SessionProblem TryOpen(out Ck3Session? session, IProgress<Ck3ScanProgress>? progress = null, ICk3SingletonLocator? locator = null)
    {
        // Set first, so every early return leaves the out parameter null.
        session = null;
        var process = Ck3Process.Attach();
        if (process == null) return new Ck3SessionProblem(Ck3SessionFailure.NotRunning, HostWords.Part("ck3.exe is not running."));

        // Becomes true only once the session owns the process. Until then, the finally block
        // releases the process on every failure return and on any exception.
        bool opened = false;
        try
        {
            // One verdict for the whole read, and the layout every offset this returns is in comes from it.
            var authority = Ck3WriteAuthority.For(process, out var verdict);
            // The verdict's own sentence is used when it gives one. Otherwise a generic one is
            // reported, with the verdict's detail still attached.
            if (authority == null) return new Ck3SessionProblem(Ck3SessionFailure.UnknownBuild, verdict.Said ?? HostWords.Part("the build gate did not allow this CK3 to be read."), verdict.Detail);

            var layout = authority.Layout;
            // Timing starts after the build check, so OpenedIn covers only the cache, image and
            // database work.
            var stopwatch = Stopwatch.StartNew();
            var cache = new Ck3DatabaseCache();
            var image = new Ck3Image(process.ExePath);
            var tables = cache.LoadVtables(layout);
            // Cached per-class results for this layout are handed to the image before the reader
            // is built on it. Seeding after the reader exists would come too late for its scans.
            if (tables != null) image.Seed(tables);
            var reader = new BattleReader(process, image, layout, cache, progress, locator);
            // A full enumeration is the expensive thing; the per-class results are what is worth keeping.
            if (image.ReadTheFile) cache.SaveVtables(layout, image.Resolved);
            // This check comes after the save, so a full image read is kept even when the
            // databases are not found.
            if (!reader.DatabasesResolved) return new Ck3SessionProblem(Ck3SessionFailure.DatabasesNotFound, HostWords.Part("could not locate CK3's object databases."));

            // The session takes over the process here, and its Dispose releases it from then on.
            session = new Ck3Session(process, authority, reader, stopwatch.Elapsed);
            opened = true;
            return null;
        }
        finally
        {
            // On success the process must stay open, because the session still needs it.
            if (!opened) process.Dispose();
        }
    }

    /// <summary>Every running battle, with its commander + troop summary.</summary>
    public IReadOnlyList<LiveBattle> ReadBattles() => Reader.ReadBattles();

    /// <summary>
    /// The active battle pairing the player's side, plus every other ongoing battle. See
    /// BattleReader.ReadMyBattles for the pairing rule.
    /// </summary>
    public PlayerBattles ReadMyBattles(LivePlayer player) => Reader.ReadMyBattles(player);

    /// <summary>A raw read at an absolute address, bypassing the databases.</summary>
    /// <remarks>For reads the databases are blind to, such as globals.</remarks>
    public byte[]? ReadRaw(long address, int length) => _process.Read(address, length);

    /// <summary>
    /// The whole process behind the session, bypassing the databases.
    /// </summary>
    public ICk3Memory Memory => _process;

    /// <summary>Open the write channel for this session's authority.</summary>
    public Ck3Writer OpenWriter() => new(_authority, _process);

    /// <summary>The verdict that placed every offset this session reads.</summary>
    public Ck3WriteAuthority Authority => _authority;

    /// <summary>
    /// The write authority's read-only account for this session.
    /// </summary>
    public string ReadOnly => _authority.ReadOnly;

    /// <summary>Detach from the game process.</summary>
    public void Dispose() => _process.Dispose();
}
