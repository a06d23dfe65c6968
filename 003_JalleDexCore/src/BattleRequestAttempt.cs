using System;
using System.Globalization;
using JalleDex.Core.Ck3;

namespace JalleDex.Core
{
    /// <summary>
    /// The filename contract shared by the Host request writer and polling CK3
    /// scripts. The mod intentionally does not build these names; it copies the
    /// trigger's exact filename into the request's correlation fields.
    /// </summary>
    public static class BattleRequestAttempt
    {
        /// <summary>
        /// Builds the single cross-language identity for a live request. An
        /// independent lease id keeps two requests naming one reused source
        /// handle recoverable without a timestamp-shaped collision repair.
        /// </summary>
        public static string CreateBattleId(int combatId, DateTimeOffset createdUtc, string hostLeaseId = null)
        {
            if (!PackedHandle.IsPresent(combatId))
            {
                throw new ArgumentOutOfRangeException(nameof(combatId), combatId,
                    "a staged battle must name a CK3 combat; -1 is the absence sentinel");
            }

            // A blank lease gets a fresh 32-digit id, so two requests for one combat within the
            // same second still differ.
            var lease = string.IsNullOrWhiteSpace(hostLeaseId)
                ? Guid.NewGuid().ToString("N") : hostLeaseId;
            // Produces "live-42-<yyyyMMdd>T<HHmmss>Z-<32 hex digits>" for combat 42. The lease is
            // the last field, so TryCombatId only needs the first separator.
            return string.Format(CultureInfo.InvariantCulture,
                "live-{0}-{1:yyyyMMdd'T'HHmmss}Z-{2}", combatId, createdUtc, lease);
        }

        /// <summary>
        /// Recovers the source's compact combat handle from a Host-owned name.
        /// This is deliberately a v1 live-request compatibility reader: v2
        /// request envelopes and interactive operations carry a typed source.
        /// </summary>
        public static bool TryCombatId(string battleId, out int combatId)
        {
            // -1 is the absence value and is returned with false.
            combatId = -1;
            const string Prefix = "live-";
            if (string.IsNullOrWhiteSpace(battleId) ||
                !battleId.StartsWith(Prefix, StringComparison.Ordinal) ||
                battleId.Length == Prefix.Length)
            {
                return false;
            }

            var cursor = Prefix.Length;
            // A '-' right after the prefix is the sign of a negative handle, so the separator
            // search starts past it; "live--7-..." yields -7.
            var integerStart = cursor + (battleId[cursor] == '-' ? 1 : 0);
            var separator = battleId.IndexOf('-', integerStart);
            // A separator at or before the cursor means there is no number. The handle test here
            // is the same one CreateBattleId applies when building an id.
            if (separator <= cursor ||
                !int.TryParse(battleId.Substring(cursor, separator - cursor),
                    NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var parsed) ||
                !PackedHandle.IsPresent(parsed))
            {
                return false;
            }
            combatId = parsed;
            return true;
        }
    }
}
