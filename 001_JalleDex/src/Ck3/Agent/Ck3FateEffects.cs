using System.Collections.Generic;
using JalleDex.Core.Ck3;

namespace JalleDex.Ck3.Agent
{
    /// <summary>
    /// The resolved effect ids together with the values read from the game that a kill
    /// or wound needs: the manager, the kill-data vtable, the campaign time value, the
    /// null character and artifact, the tracked characters' addresses and the addresses.
    /// </summary>
    public sealed record Ck3FateEffects(
        ulong DeathReason,
        ulong KnightWounded,
        ulong KnightMaimed,
        ulong Manager,
        ulong KillDataVtable,
        ulong CampaignTimeValue,
        ulong NullCharacter,
        ulong NullArtifact,
        IReadOnlyDictionary<int, long> Characters,
        Ck3FateAddresses Fate,
        ulong FightDeathReason = 0,
        ulong HeadRippedOffReason = 0)
    {
        /// <summary>The address of the character with this handle, or null if it is unknown.</summary>
        public long? AddressOf(int? handle)
        {
            // A null handle, or one that is not tracked, gives null rather than throwing.
            if (handle is int h && Characters.TryGetValue(h, out var address))
                return address;
            return null;
        }

        /// <summary>
        /// True only when the death reason was resolved.
        /// </summary>
        public bool CanKill => DeathReason != 0;

        /// <summary>
        /// The death reason for a fourth wound: <c>death_fight</c> when it was resolved,
        /// otherwise <c>death_battle</c>.
        /// </summary>
        public ulong FourthWoundReason(out string note)
        {
            // An id of 0 means unresolved. The fallback is DeathReason itself, so this returns 0
            // whenever CanKill is false.
            if (FightDeathReason != 0)
            {
                note = "death_fight, as CK3's own increase_wounds_effect";
                return FightDeathReason;
            }
            note = "death_battle - CK3's death_fight did not resolve, so the sheet will say battle";
            return DeathReason;
        }

        /// <summary>
        /// The death reason for a battle death: <c>death_head_ripped_off</c> when the head came
        /// off and it was resolved, otherwise <c>death_battle</c>.
        /// </summary>
        public ulong BattleDeathReason(bool decapitated, out string note)
        {
            // A death without decapitation is always death_battle, even when the head id was
            // resolved.
            if (!decapitated)
            {
                note = "death_battle";
                return DeathReason;
            }
            if (HeadRippedOffReason != 0)
            {
                note = "death_head_ripped_off - the head came off on the field";
                return HeadRippedOffReason;
            }
            note = "death_battle - the head came off, but CK3's death_head_ripped_off did not resolve, " +
                   "so the sheet will say battle";
            return DeathReason;
        }

        /// <summary>
        /// The wound id for <c>wounded</c>/<c>maimed</c>, and 0 for anything else - which
        /// callers must then refuse to write.
        /// </summary>
        public ulong TypeFor(string woundKind) => woundKind switch
        {
            "wounded" => KnightWounded,
            "maimed" => KnightMaimed,
            _ => 0,
        };
    }

    /// <summary>
    /// The ids the resolver returns.
    /// </summary>
    public sealed record Ck3EffectKeys(
        ulong DeathReason,
        ulong KnightWounded,
        ulong KnightMaimed,
        ulong FightDeathReason = 0,
        ulong HeadRippedOffReason = 0);
}
