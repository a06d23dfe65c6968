using System.Buffers.Binary;
using JalleDex.Ck3.Agent;

namespace JalleDex.Ck3;

/// <summary>
/// Finds singletons through the agent in CK3: it is handed the vtable RVAs of the classes wanted
/// and sweeps the game's heap for objects that carry one of them, through the hunt footer of its
/// shared section.
/// </summary>
public sealed class Ck3AgentLocator : ICk3SingletonLocator
{
    private readonly int _pid;
    private readonly List<(string ClassName, uint Rva)> _needles = new();
    private uint _sequence;

    public Ck3AgentLocator(int pid, Ck3Image image, IReadOnlyList<string> classNames)
    {
        if (image is null) throw new ArgumentNullException(nameof(image));
        _pid = pid;
        foreach (var className in classNames)
            foreach (var rva in image.VtableRvas(className))
                if (_needles.Count < AgentHunt.MaxNeedles && rva is > 0 and <= uint.MaxValue)
                    _needles.Add((className, (uint)rva));
    }

    /// <summary>Whether the build's RTTI names any of the classes, so there is something to hunt for.</summary>
    public bool Available => _needles.Count > 0;

    /// <summary>Hands the agent the needles and has it start sweeping; false with the reason when it cannot.</summary>
    public bool Start(out string problem)
    {
        if (!Available) { problem = "the build's RTTI names none of the classes wanted"; return false; }
        if (Ck3Agent.Read(_pid, out problem) is not { } block) return false;
        if (block.Phase < AgentHunt.PhaseHunt)
        {
            problem = $"the agent in CK3 is phase N{block.Phase}, older than the hunt (N{AgentHunt.PhaseHunt})";
            return false;
        }
        var footer = new byte[AgentHunt.Hits];
        BinaryPrimitives.WriteUInt32LittleEndian(footer.AsSpan(AgentHunt.NeedleCount), (uint)_needles.Count);
        for (int i = 0; i < _needles.Count; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(footer.AsSpan(AgentHunt.Needles + i * 4), _needles[i].Rva);
        // The needles go in first and the command last, so the agent never starts on half a list.
        var needles = footer.AsSpan(AgentHunt.NeedleCount, AgentHunt.HitCount - AgentHunt.NeedleCount).ToArray();
        if (!Ck3Agent.WriteSection(_pid, AgentHunt.Offset + AgentHunt.NeedleCount, needles, out problem)) return false;
        var head = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(head, (uint)HuntCommand.Start);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), ++_sequence);
        return Ck3Agent.WriteSection(_pid, AgentHunt.Offset + AgentHunt.Command, head, out problem);
    }

    /// <summary>The objects the agent has found so far for each class asked for.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<long>> Locate(IReadOnlyList<string> classNames, out string note)
    {
        var found = new Dictionary<string, IReadOnlyList<long>>(StringComparer.Ordinal);
        if (Ck3Agent.Section(_pid, out var why) is not { } section) { note = why; return found; }
        var hunt = AgentHunt.Read(section);
        foreach (var className in classNames)
        {
            var addresses = hunt.Hits
                .Where(hit => hit.Needle >= 0 && hit.Needle < _needles.Count && _needles[hit.Needle].ClassName == className)
                .Select(hit => hit.Address).Distinct().ToList();
            if (addresses.Count > 0) found[className] = addresses;
        }
        note = found.Count > 0
            ? $"found by the agent's hunt ({hunt.Sweeps} sweep(s), {hunt.SweptBytes:N0} bytes)"
            : hunt.Working ? "the agent is still hunting" : $"the agent's hunt found nothing ({hunt.State})";
        return found;
    }
}
