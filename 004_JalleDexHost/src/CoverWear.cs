using System.Drawing;

namespace JalleDex.Host;

/// How a cover's lettering weathers: where the ink is lost, how rough its
/// edges are, how mottled and grainy it lies, the tarnish it takes on and
/// how far it fades.
internal readonly record struct CoverWear(int Seed,
                                          float Loss,
                                          float Rough,
                                          float Mottle,
                                          float Grain,
                                          Color Tarnish,
                                          float TarnishAmount,
                                          float Fade)
{
    /// The same wear scaled by k; grain and tarnish stop at full strength,
    /// the fade at 0.6.
    internal CoverWear Times(float k)
        => this with
        {
            Loss = Loss * k,
            Rough = Rough * k,
            Mottle = Mottle * k,
            Grain = Math.Min(1f, Grain * k),
            TarnishAmount = Math.Min(1f, TarnishAmount * k),
            Fade = Math.Min(0.6f, Fade * k),
        };

    /// <summary>
    /// Both presets lose no ink in streaks (Loss 0), and Times keeps that at zero for any k. They
    /// share roughness and mottle, and differ only in seed, grain, tarnish colour and strength, and
    /// fade.
    /// </summary>
    internal static readonly CoverWear
        Gilt = new CoverWear(Seed: 705, Loss: 0, Rough: 0.12f, Mottle: 0.10f,
                             Grain: 0.14f, Tarnish: Color.FromArgb(177, 139, 77),
                             TarnishAmount: 0.3f, Fade: 0.11f),

        Lacquer = new CoverWear(Seed: 713, Loss: 0, Rough: 0.12f, Mottle: 0.10f,
                                Grain: 0.10f, Tarnish: Color.FromArgb(155, 67, 52),
                                TarnishAmount: 0.28f, Fade: 0.14f);
}
