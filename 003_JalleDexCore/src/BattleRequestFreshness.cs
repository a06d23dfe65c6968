/*
 * Decides whether a consumed battle request may still be acted on, and returns a verdict that
 * carries a refusal text when it fails. Check runs fixed gates in order and the first failing gate
 * decides. The gates are age against a maximum and a future tolerance, then consistency of the
 * recorded CK3 and Host identity fields, then live process lookups through CheckProcess, and last
 * a lease callback for Host-owned requests. A request with no process provenance at all is
 * accepted unless its dump schema marks it as live.
 */
using System;
using JalleDex.Core.Contract;

namespace JalleDex.Core
{
    /// <summary>
    /// Problem is null on acceptance and holds the human-readable refusal text otherwise.
    /// </summary>
    public sealed record BattleRequestFreshnessVerdict(bool Fresh, string Problem)
    {
        public static BattleRequestFreshnessVerdict Accept() => new(true, null);
        public static BattleRequestFreshnessVerdict Reject(string problem) => new(false, problem);
    }

    /// <summary>
    /// Verifies a consumed request's lifetime contract against the current
    /// machine. CK3's executable age is only an identifying snapshot and is not
    /// a safe expiry clock on the heavily sampled AWS/Proton host.
    /// </summary>
    public static class BattleRequestFreshness
    {
        public static readonly TimeSpan DefaultMaximumAge = TimeSpan.FromHours(4);
        public static readonly TimeSpan DefaultFutureTolerance = TimeSpan.FromMinutes(5);

        /// <summary>
        /// A missing processIdentity falls back to ProcessInstanceIdentity.Of. A missing
        /// hostLeaseIsActive makes every Host-owned request fail the final gate.
        /// </summary>
        public static BattleRequestFreshnessVerdict Check(
            BattleRequest request,
            DateTimeOffset now,
            Func<int, ProcessInstanceIdentity> processIdentity = null,
            Func<string, bool> hostLeaseIsActive = null,
            TimeSpan? maximumAge = null,
            TimeSpan? futureTolerance = null)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var limit = maximumAge ?? DefaultMaximumAge;
            var tolerance = futureTolerance ?? DefaultFutureTolerance;

            // Both bounds leave their edge accepted: with the defaults a request exactly 4h old
            // passes, one 4h10m old is refused as "4.2h old", and one dated 3 minutes ahead of now
            // is accepted as clock skew.
            var age = now - request.CreatedUtc;
            if (age > limit)
            {
                return BattleRequestFreshnessVerdict.Reject(
                    "request " + request.BattleId + " is " + Describe(age) + " old; the limit is " + Describe(limit));
            }
            if (age < -tolerance)
            {
                return BattleRequestFreshnessVerdict.Reject(
                    "request " + request.BattleId + " is dated " + Describe(-age) + " in the future");
            }

            var source = request.Source;
            // The pid and start ticks must come as a pair, because a pid alone cannot tell the
            // original process from a later one that reused the number.
            if ((source?.Ck3Pid.HasValue == true) != (source?.Ck3StartedUtcTicks.HasValue == true))
            {
                return BattleRequestFreshnessVerdict.Reject(
                    "request " + request.BattleId + " identifies only part of its CK3 process instance");
            }
            var hostContractStarted =
                source?.HostPid.HasValue == true ||
                source?.HostStartedUtcTicks.HasValue == true ||
                !string.IsNullOrWhiteSpace(source?.HostLeaseId);
            var hostComplete =
                source?.HostPid.HasValue == true &&
                source.HostStartedUtcTicks.HasValue &&
                !string.IsNullOrWhiteSpace(source.HostLeaseId);
            if (hostContractStarted != hostComplete)
            {
                return BattleRequestFreshnessVerdict.Reject(
                    "request " + request.BattleId + " identifies only part of its Host operation");
            }
            // A Host operation is checked against the CK3 instance it served, so Host fields
            // without CK3 fields are refused rather than partly verified.
            if (hostComplete && source.Ck3Pid == null)
            {
                return BattleRequestFreshnessVerdict.Reject(
                    "request " + request.BattleId + " identifies a Host operation without its exact CK3 process instance");
            }
            // With neither identity there is nothing to look up, so only the live schema marker
            // can still refuse the request here.
            if (source?.Ck3Pid == null && !hostComplete)
            {
                if (string.Equals(source?.DumpSchema, "battle-dump/live", StringComparison.Ordinal))
                {
                    return BattleRequestFreshnessVerdict.Reject(
                        "request " + request.BattleId + " has live CK3 provenance but no exact CK3 process instance");
                }
                return BattleRequestFreshnessVerdict.Accept();
            }

            var find = processIdentity ?? (pid => ProcessInstanceIdentity.Of(pid));
            // Past the earlier gates, source is non-null and Ck3Pid has a value, since
            // hostComplete implies it. The pairing check also makes Ck3StartedUtcTicks.Value safe
            // to read.
            if (source.Ck3Pid is var ck3Pid && ck3Pid.HasValue)
            {
                var ck3 = CheckProcess(request.BattleId, "CK3", ck3Pid.Value, source.Ck3StartedUtcTicks.Value, find);
                if (!ck3.Fresh) return ck3;
            }
            if (hostComplete)
            {
                var hostProcess = CheckProcess(
                    request.BattleId, "Host", source.HostPid.Value, source.HostStartedUtcTicks.Value, find);
                if (!hostProcess.Fresh) return hostProcess;
                // The lease gate runs after the process checks, so a dead or restarted Host is
                // reported as such before lease ownership is consulted.
                if (hostLeaseIsActive == null || !hostLeaseIsActive(source.HostLeaseId))
                {
                    return BattleRequestFreshnessVerdict.Reject(
                        "request " + request.BattleId + " is no longer owned by an active Host fight operation");
                }
            }
            return BattleRequestFreshnessVerdict.Accept();
        }

        private static BattleRequestFreshnessVerdict CheckProcess(
            string battleId,
            string name,
            int pid,
            long startedUtcTicks,
            Func<int, ProcessInstanceIdentity> find)
        {
            // A null identity, or one reporting another pid, means the process is gone. A matching
            // pid with different start ticks means the pid now belongs to a later process.
            var identity = find(pid);
            if (identity == null || identity.Pid != pid)
            {
                return BattleRequestFreshnessVerdict.Reject(
                    $"request {battleId} came from {name} process {pid}, which is no longer running");
            }
            if (identity.StartedUtcTicks != startedUtcTicks)
            {
                return BattleRequestFreshnessVerdict.Reject(
                    $"request {battleId} came from an earlier {name} process instance with pid {pid}");
            }
            return BattleRequestFreshnessVerdict.Accept();
        }

        /// <summary>
        /// Picks the largest unit that reaches 1 and prints at most one decimal: 90 minutes gives
        /// "1.5h", 30 minutes gives "30m" and 45 seconds gives "45s".
        /// </summary>
        private static string Describe(TimeSpan value)
        {
            if (value.TotalHours >= 1) return $"{value.TotalHours:0.#}h";
            if (value.TotalMinutes >= 1) return $"{value.TotalMinutes:0.#}m";
            return $"{value.TotalSeconds:0.#}s";
        }
    }
}
