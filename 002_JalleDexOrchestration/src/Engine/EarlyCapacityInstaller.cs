/*
 * Installs an expanded capacity into a live native engine image before the renderer starts,
 * working in a fixed order. First it runs checks: the preflight, all-zero session game-type bytes
 * and a stock capacity image. Then it allocates one guard page, builds the renderer guard plan and
 * the animation sampling plan for that page, and computes the instruction edits. The caller's
 * relocation check runs next, and only after it do the guard program and parameter page get
 * written, read back, sealed and flushed. The edits are applied last through a transaction.
 * InstructionMemory turns the transaction's RVA-based calls into absolute addresses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDex.Core.Engine;

namespace JalleDex.Orchestration.Engine;

public static class EarlyCapacityInstaller
{
    /// <summary>
    /// Returns normally only when the transaction reports the edits applied; every failed check
    /// throws instead.
    /// </summary>
    public static void Apply(BannerlordEngine engine, IMemory memory, int capacity,
        Action<IReadOnlyList<BannerlordCapacityPlan.Edit>> validateRelocations)
    {
        if (engine == null)
            throw new ArgumentNullException(nameof(engine));
        // A capacity of 2040 is rejected even when the plan accepts it.
        if (!BannerlordCapacityPlan.IsValid(capacity) || capacity == 2040)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        var preflight = RendererCapacityPreflight.Inspect(engine, memory.ImageBase, memory.Read, beforeRendererStartup: true);
        if (!preflight.Allowed)
            throw new InvalidOperationException(preflight.Detail);
        // The four game-type bytes must all be zero, and a short read is rejected as well.
        var gameType = memory.Read(memory.ImageBase + (uint)engine.SessionGameTypeRva, 4);
        if (gameType.Length != 4 || gameType.Any(value => value != 0))
            throw new InvalidOperationException("Expanded capacity requires an uninitialized single-player engine.");
        if (!BannerlordCapacityImage.IsStock(engine, memory.ImageBase, memory.Read))
            throw new InvalidOperationException("The native capacity image has already changed.");
        // The same page address feeds both plans, so the guard program and the animation
        // parameters are laid out against one allocation.
        ulong animationPage = memory.AllocateGuardPage();
        var plan = RendererReservationGuardPlan.For(engine, memory.ImageBase, animationPage);
        var animationParameters = AnimationSamplingPlan.For(engine, memory.ImageBase, animationPage);
        var edits = BannerlordCapacityImage.Instructions(engine, capacity, plan);
        // Runs before any guard page write, so a rejection here leaves only the freshly allocated
        // page behind.
        validateRelocations(edits);
        memory.WriteGuardPage(animationPage, plan.Program);
        if (!memory.Read(animationPage, plan.Program.Length).SequenceEqual(plan.Program))
            throw new InvalidOperationException("The renderer guard program did not read back.");
        memory.WriteGuardPage(animationParameters.PageAddress, animationParameters.StockPage);
        if (!memory.Read(animationParameters.PageAddress, animationParameters.StockPage.Length)
            .SequenceEqual(animationParameters.StockPage))
            throw new InvalidOperationException("The animation parameter page did not read back.");
        // Sealing comes after both writes have been read back. The protection checks then expect
        // the program range to be read-only executable and the parameter range to be writable and
        // non-executable.
        memory.SealGuardPage(animationPage, plan.Program.Length);
        memory.Flush(animationPage, plan.Program.Length);
        if (!memory.IsReadOnlyExecutable(animationPage, plan.Program.Length))
            throw new InvalidOperationException("The renderer guard program is not read-only executable memory.");
        if (!memory.IsReadWriteNonExecutable(animationParameters.PageAddress, animationParameters.StockPage.Length))
            throw new InvalidOperationException("The animation parameter page is not writable non-executable memory.");
        // The verification callback counts as successful only if the 8 bytes at the render root
        // pointer are still all zero. An 8-byte read that contains any non-zero byte makes it
        // return false.
        var result = CapacityPatchTransaction.Apply(
            new InstructionMemory(engine, memory),
            edits,
            () =>
            {
                BannerlordCapacityImage.VerifyExpanded(engine, memory.ImageBase, capacity,
                    memory.Read, memory.IsReadOnlyExecutable, memory.IsReadWriteNonExecutable);
                var renderRoot = memory.Read(
                    memory.ImageBase + (uint)engine.RenderRootPointerRva, 8);
                return renderRoot.Length == 8 && renderRoot.All(value => value == 0);
            },
            () => { });
        if (!result.Applied)
            throw new InvalidOperationException("Early engine capacity setup failed; the new game must close. " + result.Detail);
    }

    /// <summary>
    /// Adds ImageBase to every RVA, so RVA 0x1000 on a base of 0x140000000 becomes address
    /// 0x140001000. Flush covers the engine's whole image size rather than only the edited ranges.
    /// </summary>
    private sealed class InstructionMemory : CapacityPatchTransaction.IMemory
    {
        private readonly BannerlordEngine _engine;
        private readonly IMemory _memory;

        public InstructionMemory(BannerlordEngine engine, IMemory memory)
        {
            _engine = engine;
            _memory = memory;
        }

        public byte[] Read(int rva, int length)
        {
            return _memory.Read(_memory.ImageBase + (uint)rva, length);
        }

        public void Write(int rva, byte[] bytes)
        {
            _memory.WriteInstruction(_memory.ImageBase + (uint)rva, bytes);
        }

        public void Flush()
        {
            _memory.Flush(_memory.ImageBase, _engine.ImageSize);
        }
    }

    /// <summary>
    /// The process-memory operations the installer needs, addressed absolutely.
    /// </summary>
    public interface IMemory
    {
        ulong ImageBase { get; }
        byte[] Read(ulong address, int length);
        void WriteInstruction(ulong address, byte[] bytes);
        ulong AllocateGuardPage();
        void WriteGuardPage(ulong address, byte[] bytes);
        void SealGuardPage(ulong address, int length);
        bool IsReadOnlyExecutable(ulong address, int length);
        bool IsReadWriteNonExecutable(ulong address, int length);
        void Flush(ulong address, int length);
    }
}
