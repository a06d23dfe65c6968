using System.Buffers.Binary;

namespace JalleDex.Ck3.Agent;

/// <summary>
/// The classes whose objects the agent in CK3 is asked to catch as they are built, through the catch
/// block of its shared section: the classes wanted, arming their sites, and taking the objects caught.
/// One book per CK3 process.
/// </summary>
public sealed class Ck3CatchBook
{
    readonly Ck3WriteAuthority _authority;
    readonly Dictionary<string, Ck3ObjectSite> _wanted = new(StringComparer.Ordinal);
    readonly Dictionary<long, ulong> _taken = new();
    uint _sequence;

    public Ck3CatchBook(Ck3WriteAuthority authority) =>
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));

    /// <summary>The build whose catch sites the book plants.</summary>
    public string Build => _authority.Layout.Build;

    /// <summary>Ask for a class to be caught; false with the reason when this build has no site for it.</summary>
    public bool Want(string className, out string problem)
    {
        if (Ck3ObjectSites.For(Build, className, out problem) is not { } site) return false;
        _wanted[className] = site;
        return true;
    }

    public void Unwant(string className) => _wanted.Remove(className);

    /// <summary>Hand the agent every wanted site and have it plant them.</summary>
    public bool Arm(out string problem)
    {
        if (!_authority.MayModify(out problem)) return false;
        var sites = _wanted.Values.Take(AgentCatch.MaxSites).ToList();
        var block = new byte[AgentCatch.Size];
        BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(AgentCatch.Count), (uint)sites.Count);
        for (int i = 0; i < sites.Count; i++)
        {
            int at = AgentCatch.Sites + i * AgentCatch.SiteSize;
            var expect = sites[i].Code.Bytes;
            BinaryPrimitives.WriteUInt32LittleEndian(block.AsSpan(at + AgentCatch.SiteRva), (uint)sites[i].Rva);
            block[at + AgentCatch.SiteExpectLength] = (byte)Math.Min(expect.Length, AgentCatch.SiteSize - AgentCatch.SiteExpect);
            expect.AsSpan(0, block[at + AgentCatch.SiteExpectLength]).CopyTo(block.AsSpan(at + AgentCatch.SiteExpect));
        }
        return Command(block, CatchCommand.Arm, out problem);
    }

    /// <summary>Have the agent take every site back out.</summary>
    public bool Clear(out string problem) => Command(null, CatchCommand.Clear, out problem);

    public bool IsArmed(string className) => SiteOf(className) is { Armed: true, Failed: false };

    public bool InTable(string className) => SiteOf(className) is not null;

    public bool Failed(string className) => SiteOf(className) is { Failed: true } or { Mismatch: true };

    /// <summary>The object the class's site last caught, once per hit; null when nothing new fired.</summary>
    public CaughtObject? Take(string className)
    {
        if (!_wanted.TryGetValue(className, out var wanted) || SiteOf(className) is not { Fired: true } site) return null;
        if (_taken.TryGetValue(site.Rva, out var hits) && hits == site.Hits) return null;
        _taken[site.Rva] = site.Hits;
        return new CaughtObject(className, site.Of(wanted.Holds), DateTime.UtcNow);
    }

    CatchSite? SiteOf(string className)
    {
        if (!_wanted.TryGetValue(className, out var wanted) || Ck3Agent.Section(_authority.Pid, out _) is not { } section) return null;
        return AgentCatch.Read(section).FirstOrDefault(site => site.Rva == wanted.Rva);
    }

    bool Command(byte[]? block, CatchCommand command, out string problem)
    {
        if (block is not null && !Ck3Agent.WriteSection(_authority.Pid, AgentCatch.Offset, block, out problem)) return false;
        var head = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(head, (uint)command);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), ++_sequence);
        if (!Ck3Agent.WriteSection(_authority.Pid, AgentCatch.Offset + AgentCatch.Command, head, out problem)) return false;
        // The agent acknowledges by copying the sequence; it is given a second.
        for (int wait = 0; wait < 20; wait++)
        {
            if (Ck3Agent.Section(_authority.Pid, out problem) is { } section
                && BinaryPrimitives.ReadUInt32LittleEndian(section.AsSpan(AgentCatch.Offset + AgentCatch.Ack)) == _sequence)
                return true;
            Thread.Sleep(50);
        }
        problem = $"the agent did not acknowledge the {command} command";
        return false;
    }
}
