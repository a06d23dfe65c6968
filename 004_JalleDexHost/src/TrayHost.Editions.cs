using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using JalleDex.Core;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

internal sealed partial class TrayHost
{
    // ---- ShōgunsBlade: Shogunate Edition ------------------------------------

    /// The Sengoku culture packs' name, in the screen's language.
    private static string SengokuPacksName => ScreenText.L("Sengoku culture packs");

    /// True while the Shogunate edition is being built.
    internal bool BuildingShogunateEdition => _buildingShogunateEdition;

    /// The state line for the Shogunate edition's build.
    internal string? ShogunateEditionBuildStatus => _shogunateEditionBuildStatus;

    /// True when the last Shogunate-edition build stopped with an error.
    internal bool ShogunateEditionBuildFailed => _shogunateEditionBuildFailed;

    /// How much of the Shogunate edition is built, 0 to 1, for the bar beside its button.
    internal double ShogunateEditionProgress => Volatile.Read(ref _shogunateEditionProgress);

    /// Where the ShōgunsBlade: Shogunate Edition stands.
    internal ShogunateEditionStanding ShogunateEditionNow()
        => ShogunateEditionNow(ShogunsBladeNow());

    /// <summary>
    /// Where the Shogunate edition stands, from the ShōgunsBlade standing already read from the
    /// disc.
    /// </summary>
    internal ShogunateEditionStanding ShogunateEditionNow(ShogunsBladeStanding shogunsBlade)
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord);
        // The shipped edition's stamp says what it was made from; without one, ShōgunsBlade's
        // own standing does.
        string madeFrom = ShippedEditionStamp(out _)?.MadeFrom ?? shogunsBlade.MadeFrom;
        var (dreamsOfLegends, builtWithDreams, builtFull) = DreamsOfLegendsShown();
        return new ShogunateEditionStanding(
            BannerlordFound: bannerlord is not null,
            Built: ShogunateEditionBuiltShown(),
            ShogunsBlade: shogunsBlade.Built,
            Shokuho: shogunsBlade.Shokuho,
            MadeFrom: madeFrom)
        {
            DreamsOfLegends = dreamsOfLegends,
            DreamsOfLegendsChecked = DreamsOfLegendsCheckedVersion(),
            BuiltWithDreamsOfLegends = builtWithDreams,
            BuiltFull = builtFull,
        };
    }

    /// <summary>
    /// Reads the version checked against Dreams of Legends from the shipped tree, once per session;
    /// the flag, not the value, marks the read, so a null result is held too.
    /// </summary>
    private string? DreamsOfLegendsCheckedVersion()
    {
        if (!_dreamsOfLegendsCheckedRead)
        {
            try
            {
                _dreamsOfLegendsChecked = ShogunateEditionDreamsOfLegends.LockedVersion(
                    ShogunateEditionInputs.Shipped(AppContext.BaseDirectory, string.Empty, string.Empty));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ShogunsBladeBuildException)
            {
                // The shipped tree could not be read, so no checked version is known.
                _dreamsOfLegendsChecked = null;
            }
            // Set after the try as well as after the catch, so a read that failed is not repeated
            // on every tick; it stays null until the host restarts.
            _dreamsOfLegendsCheckedRead = true;
        }
        return _dreamsOfLegendsChecked;
    }

    private ShokuhoInstall? FindDreamsOfLegends(string bannerlord)
    {
        // The libraries do not change in the middle of a session, and the Options tab checks
        // readiness several times a second: the folders are read once.
        _steamLibraries ??= SteamLibraries.Folders(GameLocations.SteamRoots());
        return ShogunsBladeInstall.FindDreamsOfLegends(
            ShogunsBladeInstall.DreamsOfLegendsPlaces(bannerlord, _steamLibraries));
    }

    /// <summary>
    /// What the Options tab shows of Dreams of Legends: where it is found, whether the edition
    /// was built with it, and whether it was built full. The answer is held for
    /// <see cref="EditionReadinessShownFor"/> while Bannerlord's folder stays the same.
    /// </summary>
    private (ShokuhoInstall?, bool?, bool?) DreamsOfLegendsShown()
    {
        // The Bannerlord folder keys the held answer, so choosing another folder forces a fresh
        // read before EditionReadinessShownFor runs out.
        string? bannerlord = _locations.Known(InstalledGame.Bannerlord)?.Root;
        string root = bannerlord ?? string.Empty;
        lock (_editionReadinessGate)
        {
            // Reused only for the same folder and while younger than EditionReadinessShownFor.
            if (_dreamsOfLegendsShown is { } shown && shown.Root == root
                && DateTime.UtcNow - shown.ReadAt < EditionReadinessShownFor)
                return (shown.Shokuho, shown.BuiltWithDreams, shown.BuiltFull);
        }
        // The disc is read outside the lock, so two callers may both read; the lock guards only
        // the held tuple, and the last one stored wins.
        var shokuho = bannerlord is null ? null : FindDreamsOfLegends(bannerlord);
        bool? builtWithDreams = bannerlord is null ? null : ShogunateEditionInstall.BuiltWithDreamsOfLegends(bannerlord);
        bool? builtFull = bannerlord is null ? null : ShogunateEditionInstall.BuiltFull(bannerlord);
        lock (_editionReadinessGate) _dreamsOfLegendsShown = (DateTime.UtcNow, root, shokuho, builtWithDreams, builtFull);
        return (shokuho, builtWithDreams, builtFull);
    }

    /// <summary>
    /// What the Shogunate edition takes on disc: the pack as things are now, and in full.
    /// It is worked out once per Bannerlord folder and Dreams of Legends, off the screen
    /// thread; until it is known, nothing is returned.
    /// </summary>
    internal (long Pack, long Full)? ShogunateEditionSpace(ShogunateEditionStanding edition)
    {
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        // No estimate while the edition is building, before ShōgunsBlade is built, or when Shokuho
        // does not match.
        if (root is null || !edition.ShokuhoMatches
            || edition.ShogunsBlade != ShogunsBladeBuilt.Built || _buildingShogunateEdition)
            return null;
        var dreams = edition.DreamsOfLegends;
        // Any change to the Bannerlord folder or to Dreams of Legends' folder or version makes a
        // new key and a new estimate, e.g. "C:\Bannerlord|D:\Dreams|" plus the version.
        string key = root + "|" + (dreams?.Folder ?? string.Empty) + "|" + (dreams?.Version ?? string.Empty);
        if (_shogunateEditionSpace is { } known && known.Setup == key)
            return (known.Pack, known.Full);
        // An estimate for this key is already running; starting a second would repeat the same
        // walk of the disc.
        if (_shogunateEditionSpaceSizing == key)
            return null;
        _shogunateEditionSpaceSizing = key;
        // Read here, before the task starts, so the worker uses the standing it was asked about.
        string dashboard = edition.Shokuho.Folder;
        Task.Run(() =>
        {
            try
            {
                string game = JalleDexModuleLocation.Folder(root);
                var inputs0 = ShogunateEditionInputs
                    .Shipped(AppContext.BaseDirectory, Path.Combine(game, "ModuleData"), AppVersion);
                var dreams0 = ShogunateEditionDreamsOfLegends.Use(dreams, inputs0);
                var started = Stopwatch.StartNew();
                var (pack, full) = ShogunateEditionBuilder.Space(
                    dashboard, root, inputs0 with { WithDreamsOfLegends = dreams0 is not null }, dreams0?.Folder);
                HostLog.Debug($"{ShogunateEditionName}: {pack:N0} bytes as now and {full:N0} full, "
                    + $"worked out in {started.Elapsed.TotalSeconds:F1} s.");
                // Stored on the screen thread, where ForgetShownEditionReadiness also clears it.
                OnUi(() =>
                {
                    _shogunateEditionSpace = (key, pack, full);
                    Tick();
                });
            }
            catch (Exception e)
            {
                // The estimate is the only reason for the work: the card simply says nothing.
                HostLog.Debug($"{ShogunsBladeName}: Shogunate Edition: the space the packs take could not be worked out: {e.Message}");
            }
        });
        // The first call for a key always returns null; a later tick picks up the stored figures.
        // If the estimate fails, the key stays marked, and no retry is made until
        // ForgetShownEditionReadiness clears it.
        return null;
    }

    /// <summary>
    /// Where the ShōgunsBlade: Shogunate Edition stands on disc, held for
    /// <see cref="EditionReadinessShownFor"/> while Bannerlord's folder stays the same.
    /// </summary>
    internal ShogunateEditionBuilt ShogunateEditionBuiltShown()
    {
        string root = _locations.Known(InstalledGame.Bannerlord)?.Root ?? string.Empty;
        lock (_editionReadinessGate)
        {
            if (_editionBuiltShown is { } shown && shown.Root == root
                && DateTime.UtcNow - shown.ReadAt < EditionReadinessShownFor)
                return shown.Built;
        }
        // Read outside the lock, as in DreamsOfLegendsShown; the lock covers only the held value.
        var built = ShogunateEditionBuiltNow();
        lock (_editionReadinessGate) _editionBuiltShown = (DateTime.UtcNow, root, built);
        return built;
    }

    /// <summary>
    /// Whether the Shogunate edition's shaders are prepared, read once in a while and held:
    /// the shader readiness check walks the disc, so it is not made every tick.
    /// </summary>
    internal bool ShogunateEditionShadersPreparedShown()
    {
        string root = _locations.Known(InstalledGame.Bannerlord)?.Root ?? string.Empty;
        lock (_editionReadinessGate)
        {
            if (_editionShadersShown is { } shown && shown.Root == root
                && DateTime.UtcNow - shown.ReadAt < EditionReadinessShownFor)
                return shown.Prepared;
        }
        bool prepared = ShogunateEditionShadersPreparedNow();
        lock (_editionReadinessGate) _editionShadersShown = (DateTime.UtcNow, root, prepared);
        return prepared;
    }

    /// <summary>
    /// Drops the readiness figures held for the Options tab and the edition's space estimate,
    /// so that the next reads are fresh.
    /// </summary>
    private void ForgetShownEditionReadiness()
    {
        lock (_editionReadinessGate)
        {
            _editionBuiltShown = null;
            _editionShadersShown = null;
            _dreamsOfLegendsShown = null;
        }
        // The space fields are cleared on the screen thread, where they are written, and not under
        // the gate.
        OnUi(() => { _shogunateEditionSpace = null; _shogunateEditionSpaceSizing = null; });
    }

    /// Whether the shipped Shogunate edition is built into Bannerlord as it is right now.
    internal ShogunateEditionBuilt ShogunateEditionBuiltNow()
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord);
        var stamp = ShippedEditionStamp(out _);
        // Without a known Bannerlord or a readable stamp, the edition counts as not built.
        if (bannerlord is not null && stamp is not null)
            return ShogunateEditionInstall.Check(bannerlord.Root, stamp);
        return ShogunateEditionBuilt.None;
    }

    /// <summary>
    /// The stamp of the Shogunate edition shipped beside JalleDex, read once and held; null,
    /// with the reason in <paramref name="problem"/>, when it cannot be read.
    /// </summary>
    private ShogunateEditionStamp? ShippedEditionStamp(out string problem)
    {
        problem = string.Empty;
        // Only a stamp that was read is held. A failed read is tried again on every call, so a
        // fixed install is seen without a restart.
        if (_shogunateEditionStamp is { } stamp)
            return stamp;
        try
        {
            _shogunateEditionStamp = ShogunateEditionInstall.Stamp(
                ShogunateEditionInputs.Shipped(AppContext.BaseDirectory, string.Empty, string.Empty));
            return _shogunateEditionStamp;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ShogunsBladeBuildException
            or JsonException or NotSupportedException or InvalidCastException or ArgumentException)
        {
            problem = e.Message;
            return null;
        }
    }
}
