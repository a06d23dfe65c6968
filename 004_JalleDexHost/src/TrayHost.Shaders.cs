/*
 * Lets the window open Bannerlord's own launcher and build the Shogunate edition's shaders in the
 * background. Both entry points turn the request down while another build, preparation, battle or
 * game start is under way. The shader builder checks this and raises its busy flag under
 * _realmBannerOperationGate, the same gate the Shogun 2 import uses, so two guarded operations
 * cannot start together. The background task writes progress and status into fields that Tick
 * reads on the screen thread. Whatever the outcome, it drops the held readiness figures and clears
 * the busy flag, so the Options tab reads the disc again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using JalleDex.Core;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.ShogunsBlade;

namespace JalleDex.Host;

internal sealed partial class TrayHost
{
    // ---- Bannerlord's launcher ----------------------------------------------

    /// <summary>
    /// Opens Bannerlord's own launcher, once no operation is running and the game is closed,
    /// with JalleDex's modules put back in line first.
    /// </summary>
    internal void OpenBannerlordLauncherFromWindow()
    {
        // Any build, preparation, Bannerlord start or battle, or a Bannerlord that is already
        // running, declines the request with a message and opens nothing.
        if (_generatingRealmBanners || _buildingShogunsBlade || _buildingShogunateEdition || _buildingKingsArms
            || PreparingCulturePacks || _preparingVlandianLances || _preparingRbmCulturePacks
            || _startingBannerlord || _working || _watcher.State.BannerlordUp.Running)
        {
            ReportText("Finish the current operation and close Bannerlord before opening its launcher.");
            return;
        }
        string? root = _locations.Known(InstalledGame.Bannerlord)?.Root;
        if (root is null)
        {
            ReportText("Choose Bannerlord's folder in the Prologue before opening its launcher.");
            return;
        }
        // The module copies are restored and then aligned before the launcher opens, so the
        // launcher lists JalleDex's modules as they should stand.
        PutBackModuleCopies(false);
        GameStarter.AlignOwnModules(root);
        // The launcher is expected at bin\Win64_Shipping_Client under Bannerlord's root; if it is
        // not there, Process.Start fails and the catch below reports it.
        string launcher = Path.Combine(root, "bin", "Win64_Shipping_Client", "TaleWorlds.MountAndBlade.Launcher.exe");
        try
        {
            // The using statement only releases this process handle; the launcher keeps running on
            // its own, started from its own folder.
            using var process = Process.Start(new ProcessStartInfo(launcher)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(launcher),
            });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            HostLog.Debug("opening Bannerlord's launcher: " + e.Message);
            ReportMessage($"Could not open Bannerlord's launcher: {e.Message}");
        }
    }

    // ---- Shaders ------------------------------------------------------------

    /// True while the shaders are being built, from first to last.
    internal bool PreparingShaders => _preparingShaders;

    /// The state line for the shaders, while they are prepared and after.
    internal string? ShaderPreparationStatus => _shaderPreparationStatus;

    /// True when the last preparation of the shaders stopped with an error.
    internal bool ShaderPreparationFailed => _shaderPreparationFailed;

    /// How much of the shaders is built, 0 to 1, for the bar beside their button.
    internal double ShaderPreparationProgress => Volatile.Read(ref _shaderPreparationProgress);

    /// Whether the Shogunate edition's shaders are whole for Bannerlord as it is right now.
    internal bool ShogunateEditionShadersPreparedNow()
    {
        var bannerlord = _locations.Known(InstalledGame.Bannerlord);
        // Without a known Bannerlord folder this reports false and never reads the disc.
        return bannerlord is not null
            && ShogunateEditionShaders.Prepared(JalleDexPaths.DataRoot, bannerlord.Root);
    }

    /// <summary>
    /// The record of the shaders last prepared, as it is on disc now.
    /// </summary>
    internal PreparedShaders? ShogunateEditionShadersRecord()
        => ShogunateEditionShaders.Read(JalleDexPaths.DataRoot);

    /// <summary>Builds the shaders of the Sengoku culture packs and ShōgunsBlade in the background.</summary>
    internal void PrepareShadersFromWindow()
    {
        string? refusal = null;
        string? refusalDetail = null;
        // The refusal is only chosen inside the lock; it is reported after the lock is left, so
        // Report never runs while the gate is held.
        lock (_realmBannerOperationGate)
        {
            // A second press while shaders are already being prepared is ignored without a
            // message.
            if (_preparingShaders) return;
            if (_buildingShogunsBlade || _buildingShogunateEdition || _buildingKingsArms
                || PreparingCulturePacks || _preparingVlandianLances || _preparingRbmCulturePacks)
                refusal = ScreenText.F($"Finish building the add-on before preparing shaders.", out refusalDetail);
            else if (_generatingRealmBanners)
                refusal = ScreenText.F($"Wait for the realm banners to be made before preparing shaders.", out refusalDetail);
            else if (_startingBannerlord)
                refusal = ScreenText.F($"Wait for Bannerlord to finish starting before preparing shaders.", out refusalDetail);
            else if (_working)
                refusal = ScreenText.F($"Finish the current JalleDex battle before preparing shaders.", out refusalDetail);
            else
            {
                // Flags, bar and status are reset inside the lock, before the task starts, so the
                // screen never shows the previous run's failure or its last fraction.
                _preparingShaders = true;
                _shaderPreparationFailed = false;
                Volatile.Write(ref _shaderPreparationProgress, 0);
                _shaderPreparationStatus = ScreenText.L("Shaders — reading the packs' materials…");
            }
        }

        if (refusal is not null)
        {
            Report(refusal, refusalDetail ?? refusal);
            return;
        }

        OnUi(() => Tick());
        Task.Run(() =>
        {
            try
            {
                // If the folder is not yet known, the task tries to locate Bannerlord before
                // giving up.
                var bannerlord = _locations.Known(InstalledGame.Bannerlord)
                    ?? _locations.Locate(InstalledGame.Bannerlord);
                if (bannerlord is null)
                {
                    SetShaderPreparationFailure(ScreenText.F($"JalleDex could not find Bannerlord. Set its folder on the Options tab, then try again.", out var missing), missing);
                    return;
                }
                // This reads the edition's standing from disc directly, not the figure held for
                // the Options tab, so a build that finished a moment ago counts.
                if (ShogunateEditionBuiltNow() != ShogunateEditionBuilt.Built)
                {
                    string need = ScreenText.F($"Prepare the Sengoku culture packs first: their shaders are what this prepares.", out var needDetail);
                    SetShaderPreparationFailure(need, needDetail);
                    return;
                }

                HostLog.Debug($"SHADERS: preparing the Sengoku culture packs' and {ShogunsBladeName}'s shaders from {bannerlord.Root}, with Bannerlord's own compiler.");
                // Starting at -1 means the first progress report always asks for a Tick, even at
                // 0%.
                int last = -1;
                var built = ShogunateEditionShaders.Prepare(
                    JalleDexPaths.DataRoot,
                    bannerlord.Root,
                    progress =>
                    {
                        Volatile.Write(ref _shaderPreparationProgress, Math.Clamp(progress.Fraction, 0, 1));
                        _shaderPreparationStatus = progress.Step switch
                        {
                            ShaderPreparationStep.Read => ScreenText.L("Shaders — reading the packs' materials…"),
                            ShaderPreparationStep.Sort => ScreenText.F($"Shaders — sorting {progress.Done:N0} of {progress.Of:N0}…"),
                            ShaderPreparationStep.Build => ScreenText.F($"Shaders — building {progress.Done:N0} of {progress.Of:N0}…"),
                            _ => ScreenText.L("Shaders — keeping them…"),
                        };
                        // The cast truncates, so the screen is asked to redraw only when the whole
                        // percent changes: 0.421 and 0.429 both give 42 and cause one Tick, and
                        // 0.430 gives 43 and causes the next.
                        int percent = (int)(progress.Fraction * 100);
                        if (percent != last)
                        {
                            last = percent;
                            OnUi(() => Tick());
                        }
                    });
                // When some shaders were lost, the line shows them as a share of those needed, for
                // example 9,812 of 10,000.
                _shaderPreparationStatus = built.Lost > 0
                    ? ScreenText.F($"Shaders — prepared: {built.Shaders:N0} of {built.Needed:N0} shaders, built in {built.Seconds:N0} s.")
                    : ScreenText.F($"Shaders — prepared: {built.Shaders:N0} shaders, built in {built.Seconds:N0} s.");
                HostLog.Debug($"SHADERS: prepared {built.Shaders:N0} of {built.Needed:N0} shaders in {built.Files:N0} files from {built.Compiles:N0} compiles, in {built.Seconds:N0} s"
                    + (built.Failed > 0 ? $"; {built.Failed:N0} compiles failed, {built.Lost:N0} shaders left to the game, the first: {built.FirstFailure}" : string.Empty)
                    + ".");
            }
            catch (Exception e)
            {
                HostLog.Debug($"preparing shaders: {e}");
                // For an AggregateException the first inner exception's message is shown. The
                // trailing period is trimmed because the format adds its own: "Disk full." becomes
                // "The shaders were not prepared: Disk full."
                string detail = (e is AggregateException aggregate ? aggregate.InnerExceptions[0] : e).Message.TrimEnd('.');
                SetShaderPreparationFailure(ScreenText.F($"The shaders were not prepared: {detail}.", out var failedDetail), failedDetail);
            }
            finally
            {
                // Held figures are dropped on success and on failure alike, so
                // ShogunateEditionShadersPreparedShown reads the disc again instead of keeping its
                // old answer.
                ForgetShownEditionReadiness();
                // The flag is cleared under the same gate that set it, so a new request sees
                // either this run still going or fully ended.
                lock (_realmBannerOperationGate) { _preparingShaders = false; }
                OnUi(() => Tick());
            }
        });
    }
}
