using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3.Agent
{
    /// <summary>
    /// Asks the game's own database for the ids of the death and wound effects, by calling
    /// its key resolver in the running process through a stub on the paused game thread.
    /// The resolver's address is checked against its prologue before it is called.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class Ck3EffectResolver
    {
        /// <summary>The string the resolver reads (scratch + 0).</summary>
        private const int KeyAt = 0x000;

        /// <summary>The 16-byte value it writes the id to (scratch + 0x80).</summary>
        private const int ResultAt = 0x080;

        /// <summary>The flag that says it has finished (scratch + 0x88).</summary>
        private const int DoneAt = 0x088;

        /// <summary>
        /// The keys, resolved at run time against the game's own tables.
        /// </summary>
        /// <returns>Null and a reason if the death reason could not be resolved. The other
        /// keys come back as 0 when they do not resolve.</returns>
        public static Ck3EffectKeys ResolveKeys(
            Ck3WriteAuthority authority, ICk3Memory memory, Ck3FateAddresses fate,
            out string problem)
        {
            // A null authority is checked by MayRun inside every ByKey call.
            if (memory == null)
                throw new ArgumentNullException(nameof(memory));
            if (fate == null)
                throw new ArgumentNullException(nameof(fate));
            // Only death_battle is required. If it fails, nothing is returned and its reason is
            // passed on, because killing depends on it.
            if (!ByKey(authority, memory, fate,
                    fate.DeathReasonTypeDescriptorRva, "death_battle",
                    out var deathReason, out problem))
                return null;
            // These keys are optional. Their success and problem are discarded, and on any failure
            // the value stays 0, which Ck3FateEffects treats as unresolved. Each call repeats the
            // permission and prologue checks and reserves its own run.
            ByKey(authority, memory, fate, fate.CombatPhaseEventTypeDescriptorRva, "knight_wounded", out var knightWounded, out var _);
            ByKey(authority, memory, fate, fate.CombatPhaseEventTypeDescriptorRva, "knight_maimed", out var knightMaimed, out _);
            ByKey(authority, memory, fate, fate.DeathReasonTypeDescriptorRva, "death_fight", out var fight, out _);
            ByKey(authority, memory, fate, fate.DeathReasonTypeDescriptorRva, "death_head_ripped_off", out var head, out _);
            problem = string.Empty;
            return new Ck3EffectKeys(deathReason, knightWounded, knightMaimed, fight, head);
        }

        /// <summary>
        /// Whether the permission covers this process and allows it to be modified.
        /// </summary>
        public static bool MayRun(Ck3WriteAuthority authority, ICk3Memory memory, out string problem)
        {
            if (authority == null)
                throw new ArgumentNullException(nameof(authority));
            // The permission is refused when it was issued for a different process, compared by
            // pid and executable path.
            if (!authority.Covers(memory))
            {
                problem = $"REFUSING: the permission is for pid {authority.Pid} ({authority.ExePath}) and this is pid {memory.Pid} ({memory.ExePath}) - not the same game.";
                return false;
            }
            return authority.MayModify(out problem);
        }

        /// <summary>
        /// Merges the resolved ids with the death target read from the process.
        /// </summary>
        public static Ck3FateEffects Combine(Ck3EffectKeys keys, ICk3Memory memory, Ck3FateAddresses fate,
            IReadOnlyDictionary<int, long> characters,
            out string problem)
        {
            if (keys == null)
                throw new ArgumentNullException(nameof(keys));
            var target = Ck3DeathTarget.Resolve(memory, fate, out problem);
            if (target == null)
                return null;
            // A null character map becomes an empty one, so AddressOf never reads a null
            // dictionary.
            problem = string.Empty;
            return new Ck3FateEffects(
                keys.DeathReason,
                keys.KnightWounded,
                keys.KnightMaimed,
                target.Manager,
                target.KillDataVtable,
                target.CampaignTimeValue,
                target.NullCharacter,
                target.NullArtifact,
                characters ?? new Dictionary<int, long>(),
                fate,
                keys.FightDeathReason,
                keys.HeadRippedOffReason);
        }

        /// <summary>
        /// ONE KEY, resolved with CK3's own function and read back on this side.
        /// </summary>
        /// <returns>False with <paramref name="problem"/> saying why - including the value
        /// 0 coming back, which is CK3 having <b>no</b> such key.</returns>
        public static bool ByKey(
            Ck3WriteAuthority authority,
            ICk3Memory process,
            Ck3FateAddresses fate,
            long descriptorRva,
            string key,
            out ulong value,
            out string problem)
        {
            value = 0;
            if (!MayRun(authority, process, out problem))
                return false;
            var ckBase = (ulong)process.ModuleBase.ToInt64();
            if (!fate.DatabaseKeyResolver.Callable(process, out var resolver, out problem))
                return false;

            // The using declaration disposes the run on every return path below. DoneAt tells the
            // run where to poll for the finished flag.
            using var run = Ck3DispatchRun.Reserve(authority, 0x200, 0x100, DoneAt,
                14631366225390538255ul, out problem);
            if (run == null)
                return false;
            // The resolver reads a NUL-terminated ASCII string. Under Encoding.ASCII any non-ASCII
            // character becomes '?'. The key and its terminator must end before ResultAt, so a key
            // may have at most 127 characters (0x80 bytes minus one).
            var keyBytes = Encoding.ASCII.GetBytes(key + "\0");
            if (!run.WriteData(KeyAt, keyBytes, out problem))
                return false;
            // The result is zeroed before the call, so a result the resolver never writes reads
            // back as 0, which is the no-such-key answer.
            if (!run.WriteData(ResultAt, new byte[16], out problem))
                return false;

            var stub = Ck3ResolveStub.Emit(new ResolveCall(
                ckBase + (ulong)descriptorRva,
                run.DataAddress,
                resolver,
                run.DataAddress + ResultAt,
                run.DataAddress + DoneAt,
                ckBase + (ulong)fate.PausedGameThreadEntry.Rva));
            if (!run.Prepare(stub, out problem))
                return false;

            if (!run.Arm(fate.PausedGameThreadEntry, fate.CharacterTransactionRva, out problem))
                return false;
            // On a timeout the reason comes from the run itself, not from this method.
            if (!run.WaitForFinish(TimeSpan.FromSeconds(5)))
            {
                problem = run.Problem;
                return false;
            }

            // Only the first 8 of the 16 result bytes are taken as the id.
            var answer = run.ReadData(ResultAt, 8);
            if (answer == null)
            {
                problem = $"\"{key}\" was resolved but the result could not be read back";
                return false;
            }
            value = BitConverter.ToUInt64(answer, 0);
            // A 0 here means the game has no such key. It is an answer rather than a failed run,
            // but it is still reported as false.
            if (value == 0)
            {
                problem = $"CK3's resolver returned nothing for \"{key}\". That is an answer, not a failure to run.";
                return false;
            }
            problem = string.Empty;
            return true;
        }
    }
}
