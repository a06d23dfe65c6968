using System.Media;

namespace JalleDex.Host;

/// <summary>The music the book opens to, from assets/opening-music.wav beside the program; without the file it is silent.</summary>
internal sealed class OpeningMusic : IDisposable
{
    private SoundPlayer? _player;

    internal void Play()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "assets", "opening-music.wav");
        if (!File.Exists(file)) return;
        try
        {
            _player ??= new SoundPlayer(file);
            _player.Play();
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException) { }
    }

    internal void Stop() => _player?.Stop();

    public void Dispose()
    {
        _player?.Stop();
        _player?.Dispose();
        _player = null;
    }
}
