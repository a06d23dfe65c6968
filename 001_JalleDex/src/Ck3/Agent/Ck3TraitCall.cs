using JalleDex.Core.Ck3;

namespace JalleDex.Ck3.Agent;

/// <summary>One call a trait change wants made, and what CK3 should be told it is doing.</summary>
public sealed record Ck3TraitCall
{
    /// <summary>
    /// Posts and Queue default off, so a direct call needs only the first seven arguments.
    /// </summary>
    public Ck3TraitCall(ulong Character, Ck3Function Function, ulong Rdx, ulong R8,
        string What, bool AlsoWounds, byte[]? Payload = null, bool Posts = false, ulong Queue = 0)
    {
        this.Queue = Queue;
        this.Character = Character;
        this.Function = Function;
        this.Rdx = Rdx;
        this.R8 = R8;
        this.What = What;
        this.AlsoWounds = AlsoWounds;
        this.Payload = Payload;
        this.Posts = Posts;
    }

    /// <summary>The object the call is made on; for a trait, the character.</summary>
    public ulong Character { get; init; }
    public Ck3Function Function { get; init; }
    /// <summary>
    /// Rdx and R8 are raw argument values. Registers moves them along when a queue or payload takes
    /// a slot.
    /// </summary>
    public ulong Rdx { get; init; }
    public ulong R8 { get; init; }

    /// <summary>What this call does, in words, for the receipt and for `Apply`'s own message.</summary>
    public string What { get; init; }

    /// <summary>
    /// Carried into the receipt. Apply does not read it.
    /// </summary>
    public bool AlsoWounds { get; init; }
    /// <summary>True for the command CK3 wraps a trait change in rather than a call into the function that builds it.</summary>
    public bool Posts { get; init; }
    /// <summary>The posted queue, passed as the first argument; zero passes the command first instead.</summary>
    public ulong Queue { get; init; }
    /// <summary>
    /// Written at data +32 and passed by address, after a read-back check.
    /// </summary>
    public byte[]? Payload { get; init; }

    /// <summary>
    /// The order matches the constructor, with Queue last.
    /// </summary>
    public void Deconstruct(out ulong Character, out Ck3Function Function, out ulong Rdx, out ulong R8,
        out string What, out bool AlsoWounds, out byte[]? Payload, out bool Posts, out ulong Queue)
    {
        Character = this.Character;
        Function = this.Function;
        Rdx = this.Rdx;
        R8 = this.R8;
        What = this.What;
        AlsoWounds = this.AlsoWounds;
        Payload = this.Payload;
        Posts = this.Posts;
        Queue = this.Queue;
    }
}
