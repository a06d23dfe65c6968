/*
 * Makes a disable step hold: if disableAndVerify reports failure while the scope is still owned,
 * it calls stopOwnedSelf and throws if that returns with the scope still owned. It returns quietly
 * once disabling succeeds or ownership is gone.
 */
using System;

namespace JalleDex.Core.Battlefield {
    public static class BenchmarkSidecarDisablePolicy {
        public static void EnsureDisabled(Func<bool> disableAndVerify,
            Func<bool> stillOwnsDisposableScope, Action stopOwnedSelf) {
            if (disableAndVerify == null) throw new ArgumentNullException(nameof(disableAndVerify));
            if (stillOwnsDisposableScope == null) throw new ArgumentNullException(
                nameof(stillOwnsDisposableScope));
            if (stopOwnedSelf == null) throw new ArgumentNullException(nameof(stopOwnedSelf));
            if (disableAndVerify() || !stillOwnsDisposableScope()) return;
            stopOwnedSelf();
            if (!stillOwnsDisposableScope()) return;
            throw new InvalidOperationException(
                "Stopping an owned disposable benchmark unexpectedly returned.");
        }
    }
}
