using System.Buffers.Binary;
using System.Diagnostics;
using JalleDex.Ck3.Agent;

namespace JalleDex.Ck3;

/// <summary>
/// One look at CK3's screens through the agent's trace sites. Pending while the look window is
/// still open: then only a panel seen drawing is known, and every other keeps its last state.
/// </summary>
public sealed record PanelReading(
    bool Pending,
    PanelState State,
    PanelState SiegeState,
    IReadOnlyDictionary<Ck3Screen, PanelState> Screens,
    IReadOnlyDictionary<Ck3Screen, IReadOnlyList<long>> ScreenFired,
    IReadOnlyList<long> SiegeFired,
    string Problem,
    bool BattleDrew = false,
    bool SiegeDrew = false)
{
    /// <summary>A screen's state; Unknown for a screen that is not watched.</summary>
    public PanelState Screen(Ck3Screen screen) => Screens.TryGetValue(screen, out var state) ? state : PanelState.Unknown;

    /// <summary>While pending: a panel seen drawing is open, any other keeps the state it had.</summary>
    public (PanelState Battle, PanelState Siege) WhileWaiting(PanelState battle, PanelState siege) =>
        (BattleDrew ? PanelState.Open : battle, SiegeDrew ? PanelState.Open : siege);

    public PanelState WhileWaiting(Ck3Screen screen, PanelState current) =>
        ScreenFired.TryGetValue(screen, out var fired) && fired.Count > 0 ? PanelState.Open : current;
}

/// <summary>
/// Watches CK3's battle panel and siege window by the agent's trace sites in their drawing code:
/// a panel whose sites ran since the last settled look is open, one whose sites did not is shut.
/// </summary>
public sealed class Ck3PanelDetector
{
    /// <summary>How long a look gathers hits before it settles: long enough for an open panel to be drawn.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMilliseconds(250);

    private readonly Ck3WriteAuthority _authority;
    private readonly IReadOnlyList<Ck3CodeSite> _battleSites, _siegeSites;
    private readonly Dictionary<long, ulong> _hitsAtLook = new();
    private readonly Stopwatch _sinceLook = new();

    public Ck3PanelDetector(Ck3WriteAuthority authority)
    {
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _battleSites = Ck3PanelSites.For(authority.Layout.Build, out var problem);
        // The siege window is watched where its sites are known; the battle panel is needed.
        _siegeSites = _battleSites.Count > 0 ? Ck3PanelSites.SiegeFor(authority.Layout.Build, out _) : Array.Empty<Ck3CodeSite>();
        Unavailable = problem;
    }

    public bool Available => _battleSites.Count > 0;

    /// <summary>Why the panel cannot be watched; empty when it can.</summary>
    public string Unavailable { get; }

    /// <summary>Whether a screen has sites of its own; no build has any charted yet.</summary>
    public bool Watches(Ck3Screen screen) => false;

    /// <summary>A screen site's name for the log.</summary>
    public string ScreenSiteName(long address) => $"0x{address:X8}";

    /// <summary>Has the agent plant the panels' trace sites; false with the reason when it will not.</summary>
    public bool Start(out string problem)
    {
        if (!Available) { problem = Unavailable; return false; }
        if (!_authority.MayModify(out problem)) return false;
        if (Ck3Agent.Read(_authority.Pid, out problem) is not { } block) return false;
        if (AgentBlockLayout.ArmRefusal(block.Phase) is { Length: > 0 } refusal) { problem = refusal; return false; }
        var sites = _battleSites.Concat(_siegeSites).Take(AgentTrace.MaxSites).ToList();
        var table = new byte[sites.Count * AgentTrace.SiteSize];
        for (int i = 0; i < sites.Count; i++)
        {
            int at = i * AgentTrace.SiteSize;
            var expect = sites[i].Bytes;
            int length = Math.Min(expect.Length, AgentTrace.SiteSize - AgentTrace.SiteExpect);
            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(at + AgentTrace.SiteRva), (uint)sites[i].Rva);
            table[at + AgentTrace.SiteExpectLength] = (byte)length;
            expect.AsSpan(0, length).CopyTo(table.AsSpan(at + AgentTrace.SiteExpect));
        }
        var count = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(count, (uint)sites.Count);
        if (!Ck3Agent.WriteSection(_authority.Pid, AgentTrace.Offset + AgentTrace.Sites, table, out problem)
            || !Ck3Agent.WriteSection(_authority.Pid, AgentTrace.Offset + AgentTrace.SiteCount, count, out problem)) return false;
        if (Ck3Agent.Section(_authority.Pid, out problem) is not { } section || section.Length < AgentTrace.TotalSize)
        {
            problem = problem.Length > 0 ? problem : "the agent in CK3 keeps no trace area";
            return false;
        }
        uint sequence = BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(AgentTrace.Offset + AgentTrace.Sequence)) + 1;
        var head = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(head, (uint)TraceCommand.Arm);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), sequence);
        if (!Ck3Agent.WriteSection(_authority.Pid, AgentTrace.Offset + AgentTrace.Command, head, out problem)) return false;
        // The agent acknowledges by copying the sequence; it is given a second.
        for (int wait = 0; wait < 20; wait++)
        {
            if (Ck3Agent.Section(_authority.Pid, out problem) is { } now && AgentTrace.Acknowledged(now))
            {
                if (!AgentTrace.ReadSites(now).Any(site => site.Armed && !site.Failed && !site.Mismatch && _battleSites.Any(b => b.Rva == site.Rva)))
                {
                    problem = "the agent planted none of the battle panel's sites";
                    return false;
                }
                Settle(now, out _, out _);
                problem = string.Empty;
                return true;
            }
            Thread.Sleep(50);
        }
        problem = "the agent did not acknowledge the panel sites";
        return false;
    }

    /// <summary>One look at the panels.</summary>
    public PanelReading Poll()
    {
        var none = new Dictionary<Ck3Screen, IReadOnlyList<long>>();
        var screens = new Dictionary<Ck3Screen, PanelState>();
        if (Ck3Agent.Read(_authority.Pid, out var why) is not { } block || Ck3Agent.Section(_authority.Pid, out why) is not { } section)
            return new PanelReading(false, PanelState.Unknown, PanelState.Unknown, screens, none, Array.Empty<long>(), why);
        var step = block.Health == AgentHealth.Stalled ? PanelStep.Stalled
            : _sinceLook.IsRunning && _sinceLook.Elapsed < Window ? PanelStep.Wait : PanelStep.Read;
        if (step == PanelStep.Stalled)
            return new PanelReading(false, PanelState.Unknown, PanelState.Unknown, screens, none, Array.Empty<long>(),
                $"the agent in CK3 has not beaten for {block.SinceLastBeat.TotalSeconds:F0} s");
        if (!AgentTrace.Acknowledged(section))
            return new PanelReading(true, PanelState.Unknown, PanelState.Unknown, screens, none, Array.Empty<long>(),
                "the agent has not taken the panel sites yet");
        var fired = Fired(section);
        bool battleDrew = fired.Any(rva => _battleSites.Any(s => s.Rva == rva));
        var siegeFired = fired.Where(rva => _siegeSites.Any(s => s.Rva == rva)).ToList();
        if (step == PanelStep.Wait)
            return new PanelReading(true, PanelState.Unknown, PanelState.Unknown, screens, none, siegeFired, string.Empty,
                battleDrew, siegeFired.Count > 0);
        if (!Settle(section, out var armed, out var problem) || !armed)
            return new PanelReading(false, PanelState.Unknown, PanelState.Unknown, screens, none, Array.Empty<long>(),
                problem.Length > 0 ? problem : "none of the battle panel's sites is planted");
        return new PanelReading(false, battleDrew ? PanelState.Open : PanelState.Closed,
            _siegeSites.Count == 0 ? PanelState.Unknown : siegeFired.Count > 0 ? PanelState.Open : PanelState.Closed,
            screens, none, siegeFired, string.Empty, battleDrew, siegeFired.Count > 0);
    }

    /// <summary>The sites whose hits grew since the last settled look.</summary>
    private List<long> Fired(byte[] section) =>
        Hits(section).Where(site => !_hitsAtLook.TryGetValue(site.Rva, out var before) || site.Hits > before)
            .Select(site => site.Rva).ToList();

    /// <summary>Takes the hits now as the start of the next look; false when the trace area does not read.</summary>
    private bool Settle(byte[] section, out bool armed, out string problem)
    {
        var sites = AgentTrace.ReadSites(section);
        armed = sites.Any(site => site.Armed && !site.Failed && !site.Mismatch && _battleSites.Any(b => b.Rva == site.Rva));
        if (sites.Length == 0) { problem = "the agent's trace area holds no sites"; return false; }
        _hitsAtLook.Clear();
        foreach (var (rva, hits) in Hits(section)) _hitsAtLook[rva] = hits;
        _sinceLook.Restart();
        problem = string.Empty;
        return true;
    }

    private static IEnumerable<(long Rva, ulong Hits)> Hits(byte[] section)
    {
        if (section.Length < AgentTrace.TotalSize) yield break;
        int area = AgentTrace.Offset;
        int count = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(area + AgentTrace.SiteCount)), AgentTrace.MaxSites);
        for (int i = 0; i < count; i++)
        {
            int at = area + AgentTrace.Sites + i * AgentTrace.SiteSize;
            yield return (BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(at + AgentTrace.SiteRva)),
                BinaryPrimitives.ReadUInt64LittleEndian(section.AsSpan(at + AgentTrace.SiteHits)));
        }
    }
}
