using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using JalleDex.Core;

namespace JalleDex.Host;

// The chronicler's side of BattleSnip: while a battle is fought, each card the mod asks for is taken from
// Bannerlord's window and left where the mod looks for it.
internal sealed class BattlePicture : IDisposable
{
    readonly string _exchange;
    readonly string _battleId;
    readonly Func<nint> _window;
    readonly System.Threading.Timer _timer;
    int _busy;

    BattlePicture(string exchange, string battleId, Func<nint> window)
    {
        _exchange = exchange;
        _battleId = battleId;
        _window = window;
        _timer = new System.Threading.Timer(_ => Look(), null, 0, 100);
    }

    internal static IDisposable Watch(string exchangeDirectory, string battleId, Func<nint> bannerlordWindow) =>
        new BattlePicture(exchangeDirectory, battleId, bannerlordWindow);

    void Look()
    {
        if (Interlocked.Exchange(ref _busy, 1) != 0) return;
        try
        {
            string folder = Path.Combine(_exchange, BattleSnip.Folder);
            if (!Directory.Exists(folder)) return;
            foreach (string ask in Directory.GetFiles(folder, BattleSnip.AskPattern(_battleId)))
            {
                if (!BattleSnip.IsAsk(Path.GetFileName(ask), _battleId, out string? card)) continue;
                nint window = _window();
                if (window == IntPtr.Zero) return;
                string taken = card is null ? BattleSnip.Taken(_exchange, _battleId) : BattleSnip.Taken(_exchange, _battleId, card);
                using (var picture = Take(window))
                {
                    if (picture is null) return;
                    picture.Save(taken, ImageFormat.Jpeg);
                }
                File.Delete(ask);
                HostLog.Debug($"BATTLE PICTURE ({_battleId}): {card ?? "card"} taken.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException or ArgumentException)
        {
            HostLog.Debug($"BATTLE PICTURE ({_battleId}): {ex.Message}");
        }
        finally
        {
            Volatile.Write(ref _busy, 0);
        }
    }

    // What the window shows on screen now; null where the window has no place (or there is no user32).
    static Bitmap? Take(nint window)
    {
        Rect rect;
        try { if (!GetWindowRect(window, out rect)) return null; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
        var bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        if (bounds.Width <= 0 || bounds.Height <= 0) return null;
        var picture = new Bitmap(bounds.Width, bounds.Height);
        using var g = Graphics.FromImage(picture);
        g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        return picture;
    }

    public void Dispose() => _timer.Dispose();

    [StructLayout(LayoutKind.Sequential)]
    struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
}
