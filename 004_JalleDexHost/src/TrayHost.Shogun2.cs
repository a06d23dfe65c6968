using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using JalleDex.Core;
using JalleDex.Orchestration.Installs;
using JalleDex.Orchestration.Shogun2Speeches;

namespace JalleDex.Host;

internal sealed partial class TrayHost
{
    // ---- Shogun 2's advisors and battle music --------------------------------

    /// <summary>Shogun 2's voices and battle music, being imported.</summary>
    internal Shogun2ImportState Shogun2Import => _shogun2Import;

    /// <summary>
    /// True while an import of Shogun 2's voices has to wait: another import, the medieval
    /// speeches' import, a battle, Bannerlord starting, realm banners being made or equipment
    /// being prepared.
    /// </summary>
    internal bool Shogun2ImportBlocked =>
        _shogun2Import.Active || _importingMedievalSpeeches
        || _working || _startingBannerlord || _generatingRealmBanners || EquipmentPreparationActive;

    /// <summary>
    /// Selects the Shogun 2 advisor lines at the volume set in the options, in the background.
    /// </summary>
    internal void QueueShogun2AdvisorVolume()
    {
        // The selection is made off the screen thread; PrepareShogun2AdvisorVolume serializes
        // overlapping requests.
        Task.Run(PrepareShogun2AdvisorVolume);
    }

    private void PrepareShogun2AdvisorVolume()
    {
        // A queued selection and the one after a speech import never run at once. The volume is
        // read inside the lock, so the last to run uses the current setting.
        lock (_shogun2AdvisorVolumeGate)
        {
            try
            {
                Shogun2SpeechImport.SelectAdvisorVolume(
                    JalleDexPaths.DataRoot,
                    _settings.Shogun2AdvisorVolumePercent);
            }
            catch (Exception e)
            {
                HostLog.Debug("Preparing Shogun 2 advisor volume: " + e.Message);
            }
        }
    }

    /// <summary>Shogun 2 found at the directory set on the Options tab, or on its disc, rechecked at most every ten seconds.</summary>
    internal JalleDex.Orchestration.Shogun2Speeches.Shogun2Install? Shogun2Now()
    {
        string? shogun2 = _settings.Shogun2Source;
        DateTime now = DateTime.UtcNow;
        // A change of the source setting, null included, skips the ten-second wait.
        if (_shogun2CheckedSource == shogun2 && now - _shogun2InstallChecked < TimeSpan.FromSeconds(10))
            return _shogun2Install;

        try { _shogun2Install = Shogun2Installs.Find(shogun2); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Nothing detectable this time; the card keeps asking.
            HostLog.Debug("Looking for Shogun 2: " + e.Message);
            // A failed search is held as null and time-stamped like a found one, so the next
            // search comes ten seconds later.
            _shogun2Install = null;
        }

        _shogun2CheckedSource = shogun2;
        _shogun2InstallChecked = now;
        return _shogun2Install;
    }

    /// <summary>What Shogun 2 brought over for a pack, read again at most every half a minute.</summary>
    internal Shogun2ImportedPack Shogun2SpeechPackNow(Shogun2PackKind kind)
    {
        var now = DateTime.UtcNow;
        // Held per pack kind; an import removes its kind so the next read is fresh.
        if (_shogun2Packs.TryGetValue(kind, out var cached)
            && now - cached.Item1 < TimeSpan.FromSeconds(30))
            return cached.Item2;
        var read = Shogun2SpeechImport.Read(JalleDexPaths.DataRoot, kind);
        _shogun2Packs[kind] = (now, read);
        return read;
    }

    /// <summary>
    /// Imports a pack of lines from Shogun 2 in the background. A directory picked on the disc
    /// is remembered. Only one import runs at a time; another is declined until this one is
    /// done. What was imported is reported in the log.
    /// </summary>
    internal void ImportShogun2SpeechesFromWindow(Shogun2PackKind kind, string? chosenFolder)
    {
        string? refusal = null;
        string? refusalDetail = null;
        Shogun2Install? install = null;
        // The blocking test and the marking of the import as active share one lock, so a second
        // click is refused.
        lock (_realmBannerOperationGate)
        {
            if (Shogun2ImportBlocked)
            {
                refusal = ScreenText.L(
                    "Finish the current operation before importing Shogun 2 voices.", out refusalDetail);
            }
            else
            {
                // A folder picked in the dialog is checked on its own; otherwise the known or
                // detected install is used.
                install = chosenFolder is null
                    ? Shogun2Now()
                    : Shogun2Installs.At(chosenFolder);
                if (install is null)
                {
                    refusal = ScreenText.L(
                        "Shogun 2 was not found. Choose its installation folder.", out refusalDetail);
                }
                else if (install.Missing(kind) is { } missing)
                {
                    refusal = ScreenText.F($"Shogun 2 cannot be read ({missing}).", out refusalDetail);
                }
                else
                {
                    // A picked folder is saved only once it is found to hold the pack's files.
                    if (chosenFolder is not null)
                    {
                        _settings.Shogun2Source = install.Root;
                        _settings.Save();
                    }
                    // Marked active inside the lock, so Shogun2ImportBlocked refuses any import
                    // that follows.
                    _shogun2Import = new(kind, true, 0, null);
                }
            }
        }

        if (refusal is not null)
        {
            Report(refusal, refusalDetail ?? refusal);
            return;
        }

        string root = JalleDexPaths.DataRoot;
        OnUi(Tick);
        Task.Run(() =>
        {
            try
            {
                // The worker only raises the fraction; Tick reads it at its own pace, so a
                // WinForms control is never touched from here.
                var import = new Shogun2Progress(fraction => _shogun2Import = new(
                    kind, true, Math.Clamp(fraction, 0, 1), null));
                // A null install always sets a refusal and returns above, so it is set here.
                var imported = Shogun2SpeechImport.Import(install!, root, kind, import);
                // New speech-set lines need the advisor volume selected again.
                if (kind == Shogun2PackKind.SpeechSet)
                    PrepareShogun2AdvisorVolume();
                HostLog.Debug($"Shogun 2 {kind} import: {imported.Count} line(s) from {imported.Language}.");
                // On success the state is cleared; a failure keeps the kind and the message for
                // the card.
                _shogun2Import = new(null, false, 0, null);
            }
            catch (Exception e)
            {
                _shogun2Import = new(kind, false, 0, e.Message);
                HostLog.Debug($"Importing Shogun 2 {kind}: {e}");
            }
            finally
            {
                OnUi(() =>
                {
                    // The cached pack is dropped on the screen thread, so the next read reflects
                    // the import instead of waiting out the thirty seconds.
                    _shogun2Packs.Remove(kind);
                    Tick();
                });
            }
        });
    }
}
