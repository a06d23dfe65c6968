/*
 * Holds the main window's nested enums and a struct whose fields follow the order of the Win32 MSG
 * record.
 */
namespace JalleDex.Host;

internal sealed partial class MainWindow : Form, IMessageFilter
{
    private enum EraPack
    {
        LateCultures,
        Flavour,
        Rbm,
        ShogunsBlade,
        SengokuPacks,
        DreamsOfLegends,
        Shokuho,
        ShogunsBladeMaps,
        KingsPacks,
    }

    private enum Glyph
    {
        Minimise,
        Maximise,
        Close,
        Sound,
        Muted,
        /// <summary>
        /// Mute has the same value as Muted, so a switch can use only one of the two names.
        /// </summary>
        Mute = Muted,
    }

    private enum Motion
    {
        None,
        /// <summary>
        /// Still and Idle are aliases of None, so default(Motion) equals all three.
        /// </summary>
        Still = None,
        Idle = None,
        Closed,
        Shelving,
        Opening,
        Closing,
        Turning,
        ToChapters,
        ToRules,
    }

    private struct QueuedMessage
    {
        public nint Window;
        public int Message;
        public nint WParam;
        public nint LParam;
        public int Time;
        public int X;
        public int Y;
        public int Private;
    }
}
