using JalleDex.Orchestration;

namespace JalleDex.Host;

/// <summary>Gathering the logs for a report: JalleDex's, CK3's and Bannerlord's, masked and zipped onto the desktop.</summary>
internal sealed partial class MainWindow
{
    private void GatherLogs()
    {
        if (_gatheringLogs || _preview) return;
        _gatheringLogs = true;
        ShowGatherLogs();
        var zip = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SupportLogs.FileName(DateTime.Now));
        Task.Run(() => SupportLogs.SaveZip(
                SupportLogs.Wanted(HostLog.FriendlyLog, HostLog.DebugLog,
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)),
                zip, PersonalInfoMask.ForThisMachine()))
            .ContinueWith(saved =>
            {
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    if (saved.Exception is { } failed) ReportGatherLogsFailed(failed.GetBaseException().Message);
                    else ReportGatheredLogs(saved.Result, zip);
                    _gatheringLogs = false;
                    ShowGatherLogs();
                    RevealGatherLogsLine();
                }));
            });
    }

    /// <summary>A pixel's four channels, alpha first, for comparing pixels channel by channel.</summary>
    private static float[] Channels(Color pixel) => [pixel.A, pixel.R, pixel.G, pixel.B];
}
