/*
 * Declares nested helper types for the tray host: immutable status and standing snapshots, a
 * disposable lock scope, progress reporters that call their delegate directly, and an exception
 * that carries a display message apart from its English message. The lock scope must be disposed
 * on the same thread that created it, because Monitor.Exit requires the owning thread.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using JalleDex.Core.Ck3;
using JalleDex.Orchestration.ShogunsBlade;
using JalleDex.Orchestration.Shogun2Speeches;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
    private sealed partial record WarToCount;

    internal sealed record HostStatus(
        string Ck3,
        bool Ck3Running,
        string Bannerlord,
        bool BannerlordRunning,
        string Reader,
        bool Reading,
        string Battle,
        string Heartbeat,
        double? ScanFraction,
        bool Ready);

    /// <summary>
    /// Intended for a using block: the constructor acquires the lock, and Dispose releases it.
    /// </summary>
    private readonly struct RealmBannerFilesTurn : IDisposable
    {
        private readonly object _gate;

        public RealmBannerFilesTurn(object gate)
        {
            // A default value of this struct has a null gate, so disposing it throws instead of
            // releasing anything.
            _gate = gate;
            Monitor.Enter(gate);
        }

        public void Dispose() => Monitor.Exit(_gate);
    }

    /// <summary>
    /// A progress reporter that runs where it is told to, immediately, rather than on whatever thread the reporting happens
    /// to be on.
    /// </summary>
    private sealed class StraightProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    internal sealed record ShogunsBladeStanding(
        bool BannerlordFound,
        ShogunsBladeBuilt Built,
        ShokuhoInstall? Shokuho,
        string MadeFrom,
        int BattleMaps,
        int Castles)
    {
        /// <summary>
        /// This is false whenever Shokuho is null, and otherwise it depends only on whether its
        /// Version equals MadeFrom.
        /// </summary>
        internal bool ShokuhoMatches => Shokuho is not null && Shokuho.Version == MadeFrom;
    }

    /// <summary>
    /// The base Exception message holds the English text, and Shown keeps the separate text meant
    /// for display.
    /// </summary>
    private sealed class CultureFlavourProblem(string shown, string english) : Exception(english)
    {
        public string Shown { get; } = shown;
    }

    /// <summary>
    /// With no arguments, this describes an idle import: no kind, zero fraction and no error.
    /// </summary>
    internal sealed record Shogun2ImportState(
        Shogun2PackKind? Kind = null,
        bool Active = false,
        double Fraction = 0,
        string? Error = null);

    private sealed class Shogun2Progress(Action<double> report) : IProgress<double>
    {
        private readonly Action<double> report = report;

        /// <summary>
        /// This reports synchronously on the calling thread, the same way StraightProgress does.
        /// </summary>
        public void Report(double value) => report(value);
    }

    internal sealed partial record ShogunateEditionStanding(
        bool BannerlordFound,
        ShogunateEditionBuilt Built,
        ShogunsBladeBuilt ShogunsBlade,
        ShokuhoInstall? Shokuho,
        string MadeFrom)
    {
        internal bool ShokuhoMatches => Shokuho is not null && Shokuho.Version == MadeFrom;

        /// <summary>
        /// This is true for every Built value except None.
        /// </summary>
        internal bool Installed => Built != ShogunateEditionBuilt.None;

        internal ShokuhoInstall? DreamsOfLegends { get; init; }

        internal string? DreamsOfLegendsChecked { get; init; }

        internal bool? BuiltWithDreamsOfLegends { get; init; }

        internal bool? BuiltFull { get; init; }
    }
}
