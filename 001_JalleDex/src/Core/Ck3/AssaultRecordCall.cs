using System;

namespace JalleDex.Core.Ck3;

/// <summary>
/// What one battle record call needs: the game's four functions (allocation,
/// the record's constructor, the push into the war's vector and the relation
/// lookup between two sides), the war and the two sides with the offsets used
/// to check them, the record's size and outcome, the slots the call writes to,
/// and where it returns to. A side is a <see cref="DatabaseHold"/>, not a bare
/// address: it is checked against its database's table before anything is
/// allocated.
///
/// Emitted with <see cref="Ck3AssaultRecordStub"/>.
/// </summary>
public sealed record AssaultRecordCall(
    ulong OperatorNew,
    ulong Constructor,
    ulong Push,
    ulong RelationBetween,
    DatabaseHold War,
    int WarInactiveOffset,
    int WarVectorOffset,
    DatabaseHold Besieger,
    DatabaseHold Defender,
    int RelationWarOffset,
    int RecordSize,
    ulong StandIn,
    bool AttackerWon,
    bool AttackerInitiated,
    ulong RecordSlot,
    ulong ResultSlot,
    ulong DoneSlot,
    ulong ReturnTo);

/// <summary>
/// Emits the code for <see cref="AssaultRecordCall"/>s.
/// </summary>
public static class Ck3AssaultRecordStub
{
    /// <summary>
    /// What <c>ResultSlot</c> holds when the record was constructed and pushed
    /// into the war's vector.
    /// </summary>
    public const ulong Added = 1;

    /// <summary>
    /// What <c>ResultSlot</c> holds when the war, a side or the relation between
    /// the sides did not check out. Refused before <c>operator_new</c>: nothing
    /// is allocated, and nothing lands.
    /// </summary>
    public const ulong Refused = 2;

    /// <summary>The length of the stub.</summary>
    public const int Size = 0x21F;

    /// <summary>
    /// Emits the code.
    /// </summary>
    public static byte[] Emit(AssaultRecordCall call)
    {
        if (call is null) throw new ArgumentNullException(nameof(call));

        Refuse(call.OperatorNew, nameof(call.OperatorNew));
        Refuse(call.Constructor, nameof(call.Constructor));
        Refuse(call.Push, nameof(call.Push));
        Refuse(call.RelationBetween, nameof(call.RelationBetween));
        Refuse(call.StandIn, nameof(call.StandIn));
        Refuse(call.RecordSlot, nameof(call.RecordSlot));
        Refuse(call.ResultSlot, nameof(call.ResultSlot));
        Refuse(call.DoneSlot, nameof(call.DoneSlot));
        Refuse(call.ReturnTo, nameof(call.ReturnTo));
        foreach (var (hold, name) in new[] {
            (call.War, nameof(call.War)),
            (call.Besieger, nameof(call.Besieger)),
            (call.Defender, nameof(call.Defender)),
        })
        {
            if (hold is null) throw new ArgumentException(name + " has no hold", nameof(call));
            Refuse(hold.DatabaseSlot, name + ".DatabaseSlot");
            Refuse(hold.Object, name + ".Object");
            // A handle of -1 stands for nobody and is refused here rather than looked up.
            if (hold.Handle == -1)
                throw new ArgumentException(name + "'s handle is -1, nobody", nameof(call));
        }
        if (call.RecordSize <= 0)
            throw new ArgumentException($"a battle result of {call.RecordSize} bytes is not one", nameof(call));

        var c = new System.Collections.Generic.List<byte>(Size);
        var toRefused = new System.Collections.Generic.List<int>();

        void Jump(byte condition)
        {
            c.Add(0x0F);
            c.Add(condition);
            // Records where the rel32 starts. Once Refused's position is known it is patched
            // relative to the end of the instruction, at + 4.
            toRefused.Add(c.Count);
            c.AddRange(new byte[4]);
        }

        // Checks that the hold's database slot is set, that its index is within
        // bounds, that the table holds the hold's object there and that the
        // object carries the hold's handle; otherwise a Jump to Refused. The
        // object is left in r10.
        void Hold(DatabaseHold hold)
        {
            var i = (uint)(hold.Handle & 0x00FFFFFF);
            // The index is the handle's low 24 bits. With FirstSlot 0x10, SlotStride 0x18 and
            // index 5, s is 0x10 + 5 * 0x18 = 0x88, emitted below as a 32-bit displacement.
            long s = hold.FirstSlot + (long)i * hold.SlotStride;
            if (s > int.MaxValue)
                throw new ArgumentException($"slot {i} is past any displacement", nameof(call));
            c.AddRange(MovAbs(0xB8, hold.DatabaseSlot));
            c.AddRange(new byte[] { 0x48, 0x8B, 0x00 });   // mov rax, [rax]
            c.AddRange(new byte[] { 0x48, 0x85, 0xC0 });   // test
            Jump(0x84);                                    // je Refused
            // This compares the dword at Bound with the index, and jbe refuses unless that count
            // is above the index, compared unsigned.
            c.AddRange(new byte[] { 0x81, 0xB8 });
            c.AddRange(BitConverter.GetBytes(hold.Bound));
            c.AddRange(BitConverter.GetBytes(i));
            Jump(0x86);                                    // jbe Refused
            c.AddRange(new byte[] { 0x48, 0x8B, 0x80 });
            c.AddRange(BitConverter.GetBytes(hold.SlotArray));
            c.AddRange(new byte[] { 0x48, 0x8B, 0x80 });
            c.AddRange(BitConverter.GetBytes((int)s));
            c.AddRange(MovAbsR10(hold.Object));
            c.AddRange(new byte[] { 0x4C, 0x39, 0xD0 });   // cmp rax, r10
            Jump(0x85);                                    // jne Refused
            c.AddRange(new byte[] { 0x41, 0x81, 0xBA });
            c.AddRange(BitConverter.GetBytes(hold.HandleOffset));
            c.AddRange(BitConverter.GetBytes(hold.Handle));
            Jump(0x85);
        }

        // The 0x48 bytes hold 0x20 of shadow space for the callees, the fifth constructor argument
        // at +0x20, and xmm1, rcx and rdx at +0x28, +0x30 and +0x38. Only these three are
        // restored; rax and r8 to r11 come back changed.
        c.AddRange(new byte[] { 0x48, 0x83, 0xEC, 0x48 });
        c.AddRange(new byte[] { 0x48, 0x89, 0x4C, 0x24, 0x30 });
        c.AddRange(new byte[] { 0x48, 0x89, 0x54, 0x24, 0x38 });
        c.AddRange(new byte[] { 0xF2, 0x0F, 0x11, 0x4C, 0x24, 0x28 });

        Hold(call.War);

        // Relies on r10 still holding the war object left by Hold, so this must stay between
        // Hold(War) and Hold(Besieger). A nonzero inactive byte refuses.
        c.AddRange(new byte[] { 0x41, 0x80, 0xBA });
        c.AddRange(BitConverter.GetBytes(call.WarInactiveOffset));
        c.Add(0x00);
        Jump(0x85);

        Hold(call.Besieger);
        Hold(call.Defender);

        c.AddRange(MovAbs(0xB9, call.Besieger.Object));
        c.AddRange(MovAbs(0xBA, call.Defender.Object));
        c.AddRange(MovAbs(0xB8, call.RelationBetween));
        c.AddRange(new byte[] { 0xFF, 0xD0 });

        // The relation returned in rax must carry this war's handle at RelationWarOffset, or the
        // two sides are refused as not related through this war.
        c.AddRange(new byte[] { 0x81, 0xB8 });
        c.AddRange(BitConverter.GetBytes(call.RelationWarOffset));
        c.AddRange(BitConverter.GetBytes(call.War.Handle));
        Jump(0x85);

        c.Add(0xB9);
        c.AddRange(BitConverter.GetBytes(call.RecordSize));
        c.AddRange(MovAbs(0xB8, call.OperatorNew));
        c.AddRange(new byte[] { 0xFF, 0xD0 });

        c.AddRange(MovAbs(0xB9, call.RecordSlot));
        c.AddRange(new byte[] { 0x48, 0x89, 0x01 });

        c.AddRange(new byte[] { 0x48, 0x89, 0xC1 });
        c.AddRange(new byte[] { 0x31, 0xD2 });
        c.AddRange(MovAbsR8(call.StandIn));
        c.AddRange(new byte[] { 0x41, 0xB9 });
        c.AddRange(BitConverter.GetBytes(call.AttackerWon ? 1 : 0));
        // The fifth argument goes on the stack just past the 0x20 bytes of shadow space.
        c.AddRange(new byte[] { 0xC7, 0x44, 0x24, 0x20 });
        c.AddRange(BitConverter.GetBytes(call.AttackerInitiated ? 1 : 0));
        c.AddRange(MovAbs(0xB8, call.Constructor));
        c.AddRange(new byte[] { 0xFF, 0xD0 });

        // The vector's address is fixed at emit time from the war object that Hold checks against
        // the table.
        c.AddRange(MovAbs(0xB9, call.War.Object + (ulong)call.WarVectorOffset));
        // Push is given the address of RecordSlot, which holds the new record's pointer, not the
        // pointer itself.
        c.AddRange(MovAbs(0xBA, call.RecordSlot));
        c.AddRange(MovAbs(0xB8, call.Push));
        c.AddRange(new byte[] { 0xFF, 0xD0 });

        c.AddRange(MovAbs(0xB9, call.ResultSlot));
        c.AddRange(new byte[] { 0x48, 0xC7, 0x01 });
        c.AddRange(BitConverter.GetBytes(1));

        // Skips the Refused block so both paths meet at done.
        c.Add(0xE9);
        int doneJump = c.Count;
        c.AddRange(new byte[4]);

        int target = c.Count;
        c.AddRange(MovAbs(0xB9, call.ResultSlot));
        c.AddRange(new byte[] { 0x48, 0xC7, 0x01 });
        c.AddRange(BitConverter.GetBytes(2));

        int done = c.Count;
        // On both paths this is written after ResultSlot, so once the marker is in DoneSlot the
        // result is already there.
        c.AddRange(MovAbs(0xB9, call.DoneSlot));
        c.AddRange(MovAbs(0xB8, 0xCB0D0E0FCB0D0E0FUL));
        c.AddRange(new byte[] { 0x48, 0x89, 0x01 });
        c.AddRange(new byte[] { 0xF2, 0x0F, 0x10, 0x4C, 0x24, 0x28 });
        c.AddRange(new byte[] { 0x48, 0x8B, 0x54, 0x24, 0x38 });
        c.AddRange(new byte[] { 0x48, 0x8B, 0x4C, 0x24, 0x30 });
        c.AddRange(new byte[] { 0x48, 0x83, 0xC4, 0x48 });
        c.AddRange(MovAbs(0xB8, call.ReturnTo));
        // Leaves by jmp, not ret, with rsp back where it was on entry.
        c.AddRange(new byte[] { 0xFF, 0xE0 });

        var code = c.ToArray();

        foreach (int at in toRefused)
            BitConverter.GetBytes(target - (at + 4)).CopyTo(code, at);
        BitConverter.GetBytes(done - (doneJump + 4)).CopyTo(code, doneJump);

        // Any change to the emitted bytes has to change Size with it.
        if (code.Length != Size)
            throw new InvalidOperationException(
                $"the stub is {code.Length} bytes and {nameof(Size)} says {Size}; " +
                $"the Host reserves its region from that, so these cannot disagree");
        return code;
    }

    private static void Refuse(ulong value, string name)
    {
        // Zero means unresolved, and the stub would otherwise call or write through address 0.
        if (value == 0)
            throw new ArgumentException(
                $"{name} is zero — the Host did not resolve it. Resolve it or do not dispatch.",
                "call");
    }

    /// <summary>
    /// Emits REX.W with B8+r, a mov of a 64-bit immediate: 0xB8 targets rax, 0xB9 rcx, 0xBA rdx.
    /// </summary>
    private static byte[] MovAbs(byte opcode, ulong value)
    {
        var b = new byte[10];
        b[0] = 0x48;
        b[1] = opcode;
        BitConverter.GetBytes(value).CopyTo(b, 2);
        return b;
    }

    private static byte[] MovAbsR8(ulong value)
    {
        var b = new byte[10];
        b[0] = 0x49;
        b[1] = 0xB8;
        BitConverter.GetBytes(value).CopyTo(b, 2);
        return b;
    }

    private static byte[] MovAbsR10(ulong value)
    {
        var b = new byte[10];
        b[0] = 0x49;
        b[1] = 0xBA;
        BitConverter.GetBytes(value).CopyTo(b, 2);
        return b;
    }
}
