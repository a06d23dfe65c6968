/*
 * Prepares three kinds of game content for a Bannerlord install root and reports on it. Culture
 * flavour add-ons go through two phases, first preparing each installed pack and then building
 * shaders for each pack that is ready, with progress spread over one shared bar. Late culture
 * packs are built and then get their shaders, and tournament lances are installed from an archive.
 * Both async routines keep their status in message and failure fields, clear their busy flag under
 * `_realmBannerOperationGate`, and finish with a `Tick` on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalleDex.Core;
using JalleDex.Orchestration.CultureFlavour;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.LateCultures;

namespace JalleDex.Host;

internal sealed partial class TrayHost : ApplicationContext
{
  private enum RealmBannerPackLook
  {
    Ready = 0,
    NotPrepared = 1,
    OutOfDate = 2,
    SteamUpdating = 3,
  }

  /// <summary>
  /// Prepares every installed culture flavour add-on of <paramref name="root"/>, then the shaders of
  /// each one that is ready. Returns the sentence to show and the plain English for the log; throws
  /// naming what could not be prepared.
  /// </summary>
  private (string text, string english) PrepareCultureFlavours(string root, bool full)
  {
    // Counts packs whose preparation finished without throwing; it only picks the closing
    // sentence, since any failure throws first.
    var prepared = 0;
    // Each failure keeps a screen-language text and an English text; both are joined into the
    // thrown problem.
    var failures = new List<(string t, string english)>();
    var cultureFlavours = BannerlordModuleFolder.CultureFlavourAddOns.Where(id => FlavourPackInstall.Status(root, id, null).State != FlavourPackState.NotInstalled).ToList();
    // Two progress steps per pack, one for preparing and one for shaders: with 3 packs the
    // preparing steps are 0–2, the shader steps are 3–5, and the final call reports 6 of 6.
    var steps = cultureFlavours.Count * 2;
    for (var at = 0; at < cultureFlavours.Count; at++)
    {
      var id = cultureFlavours[at];
      var name = BannerlordModuleFolder.DisplayName(id);
      // A C# `for` variable is shared across iterations, so the progress lambda captures this copy
      // to keep reporting its own step.
      var index = at;
      CultureFlavourAt(index, steps, 0);
      try
      {
        var prep = new StraightProgress<double>(
          f => { CultureFlavourAt(index, steps, f); _cultureFlavourMessage = ScreenText.F($"{name} — preparing: {f:P0}…"); });
        // The last-but-one argument is true only while Bannerlord is not running.
        var done = FlavourPackInstall.Prepare(root, id, prep, default, () => !_watcher.State.BannerlordUp.Running, full);
        HostLog.Debug($"Culture Pack Flavour: {name} prepared ({done.State}).");
        // Only Burning Empires gets its maps prepared. An exception from `Maps` lands in the catch
        // below and counts the pack as failed.
        if (string.Equals(id, "JalleDexFlavourBurningEmpires", StringComparison.OrdinalIgnoreCase))
        {
          var (made, left) = FlavourPackInstall.Maps(root);
          HostLog.Debug($"Culture Pack Flavour: {made} of Burning Empires' maps prepared" +
            (left.Count == 0 ? "." : $"; left out: {string.Join("; ", left)}."));
        }
        prepared++;
      }
      catch (Exception e)
      {
        // Every exception, cancellation included, is caught here, so one failing pack does not
        // stop the others.
        HostLog.Debug($"Culture Pack Flavour: preparing {name}: {e}");
        failures.Add(($"{name}: {FlavourBuildException.Said(e, ScreenText.Language)}", $"{name}: {e.Message}"));
      }
    }

    // Then the shaders each of those packs needs, as a phase of its own.
    foreach (var (n, id) in cultureFlavours.Select((id, i) => (i, id)))
    {
      var name = BannerlordModuleFolder.DisplayName(id);
      CultureFlavourAt(cultureFlavours.Count + n, steps, 0);
      // Only where the pack is ready.
      if (!FlavourPackInstall.Status(root, id, null).Ready) continue;
      try
      {
        var step = new Action<JalleDex.Orchestration.ShogunsBlade.ShogunateEditionShaders.Progress>(
          p =>
          {
            CultureFlavourAt(cultureFlavours.Count + n, steps, p.Fraction);
            _cultureFlavourMessage = p.Step switch
            {
              JalleDex.Orchestration.ShogunsBlade.ShaderPreparationStep.Planning => ScreenText.F($"Shaders — sorting {p.Done:N0} of {p.Of:N0}…"),
              JalleDex.Orchestration.ShogunsBlade.ShaderPreparationStep.Compiling => ScreenText.F($"Shaders — building {p.Done:N0} of {p.Of:N0}…"),
              JalleDex.Orchestration.ShogunsBlade.ShaderPreparationStep.Writing => ScreenText.L("Shaders — keeping them…"),
              _ => ScreenText.L("Shaders — reading the packs' materials…"),
            };
          });
        // A null outcome means nothing needed building, which is logged as already prepared.
        if (JalleDex.Orchestration.CultureFlavour.FlavourShaders.Prepare(
              JalleDex.Core.JalleDexPaths.DataRoot, root, id, step, default, null) is { } outcome)
          HostLog.Debug($"SHADERS: {outcome.Shaders:N0} of {name}'s {outcome.Needed:N0} prepared " +
                            $"from {outcome.Compiles:N0} compiles in {outcome.Seconds:N0} s.");
        else
          HostLog.Debug($"SHADERS: {name}'s are prepared already.");
      }
      catch (Exception e) when (e is not OperationCanceledException)
      {
        HostLog.Debug($"SHADERS: preparing {name}'s: {e}");
        // For an AggregateException only the first inner message is kept, and the same text serves
        // both languages.
        var m = e is AggregateException a ? a.InnerExceptions[0].Message : e.Message;
        failures.Add(($"{name}: {m}", $"{name}: {m}"));
      }
    }

    CultureFlavourAt(steps, steps, 0);

    // Throws if any pack failed, even when others were prepared.
    if (failures.Count > 0)
      throw new CultureFlavourProblem(
        string.Join(" ", failures.Select(f => f.t)), string.Join(" ", failures.Select(f => f.english)));
    // Zero prepared without failures happens only when no add-on is installed.
    return prepared > 0
      ? (ScreenText.L("Culture Pack Flavour is prepared. Start Bannerlord through JalleDex to use it.", out var en), en)
      : (ScreenText.L("Install the mods you want first.", out var en0), en0);
  }

  /// <summary>
  /// Builds the late culture packs of <paramref name="root"/>, then prepares their shaders, and reports
  /// the outcome on the icon's message and in the log.
  /// </summary>
  private async Task BuildLateCulturesAsync(string root, bool full)
  {
    try
    {
      var progress = new StraightProgress<string>(m => _lateCulturesBuildMessage = m);
      await LateCulturesInstall.BuildAsync(root, progress, default, () => !_watcher.State.BannerlordUp.Running, ScreenText.Language, full);
      // Shaders are prepared only after the build completes. If they fail, the catch reports the
      // whole build as failed.
      PrepareLateCultureShaders(root);
      _lateCulturesBuildMessage = ScreenText.L("Late culture packs prepared. Restart Bannerlord to load them.", out var english);
      HostLog.Localized(_lateCulturesBuildMessage, english);
    }
    catch (Exception e)
    {
      var error = e is AggregateException a ? a.InnerExceptions[0] : e;
      _lateCulturesBuildFailed = true;
      // Only a LateCulturesBuildException has a localized message; any other error shows its raw
      // message.
      _lateCulturesBuildMessage = ScreenText.F($"Late culture packs could not be prepared: {(error is LateCulturesBuildException b ? b.LocalizedMessage(ScreenText.Language) : error.Message)}");
      HostLog.Debug($"Late culture packs: {e}");
      HostLog.Localized(_lateCulturesBuildMessage, $"Late culture packs could not be prepared: {error.Message}");
    }
    finally
    {
      // Runs on success and failure alike, resetting the check time to its earliest value.
      _lateCulturesChecked = DateTime.MinValue;
      // The busy flag is cleared under the same lock that guards `_preparingVlandianLances`.
      lock (_realmBannerOperationGate) _buildingLateCultures = false;
      // Both calls are queued to the UI thread rather than run on the awaiting thread.
      OnUi(() => { CulturePacksWorkedOn("the late culture packs were prepared"); Tick(); });
    }
  }

  /// <summary>
  /// Installs the tournament lances of <paramref name="root"/> from <paramref name="archivePath"/> and
  /// reports the outcome on the icon's message and in the log.
  /// </summary>
  private async Task PrepareVlandianLancesAsync(string root, string archivePath)
  {
    try
    {
      var progress = new StraightProgress<string>(m => _vlandianLancesMessage = m);
      await VlandianLancesInstall.InstallAsync(root, archivePath, progress, default, () => !_watcher.State.BannerlordUp.Running, ScreenText.Language);
      _vlandianLancesMessage = ScreenText.L("Tournament lances prepared. Restart Bannerlord through JalleDex to load them.", out var english);
      HostLog.Localized(_vlandianLancesMessage, english);
    }
    catch (Exception e)
    {
      // Unlike the late culture path, an AggregateException is not unwrapped here, so its outer
      // message is shown.
      _vlandianLancesFailed = true;
      _vlandianLancesMessage = ScreenText.F($"Tournament lances could not be prepared: {e.Message}");
      HostLog.Debug($"Tournament lances: {e}");
      HostLog.Localized(_vlandianLancesMessage, $"Tournament lances could not be prepared: {e.Message}");
    }
    finally
    {
      // As with the late culture packs, the check time is reset and the busy flag cleared under
      // the gate lock on every outcome.
      _vlandianLancesChecked = DateTime.MinValue;
      lock (_realmBannerOperationGate) _preparingVlandianLances = false;
      OnUi(() => Tick());
    }
  }
}
