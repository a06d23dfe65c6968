using System;

namespace JalleDex.Core
{
    /// <summary>
    /// Where an overlay button sits inside the panel it was cut from, worked out from what Bannerlord
    /// laid out rather than from the game's pixels.
    /// </summary>
    /// <remarks>
    /// The game's own panel held <c>AnchoredPosition = (95, 300)</c> of a 1920x1080 window, which off a
    /// 1680x1050 window lands a button halfway off the left of the screen and halfway into the panel below
    /// it; measured on a 1920x1080 capture it sits level with the siege button and abreast of it.
    /// Anchoring by laid-out size instead of by the number lands it there whatever the window, and the CK3
    /// guide offsets keep their meaning — they were always part of the gap between the game's button and
    /// ours.
    /// </remarks>
    public static class OverlayPlacement
    {
        /// <summary>
        /// The guide the CK3 offsets were taken from was drawn on a 1920x1080 GUI, and the window the game
        /// laid the siege screen out on that day is still the reference every panel keeps.
        /// </summary>
        public const int Ck3GuiReferenceHeight = 1080;

        /// <summary>
        /// What the siege screen and its button are laid out at today, measured in that window's units.
        /// </summary>
        public const int SiegeWindowGuiWidth = 625;
        public const int SiegeWindowGuiHeight = 610;
        public const int SiegeButtonGuiFromLeft = 297;
        public const int SiegeButtonGuiFromBottom = 385;

        /// <summary>
        /// A wire move's panel — what the menu drew — and its moves, from the laid-out screen.
        /// </summary>
        public const int DuelWindowGuiWidth = 1240;
        public const int DuelWindowGuiHeight = 650;
        public const int DuelMoveGuiHeight = 42;
        public const int DuelMovesGuiFromBottom = 25;

        /// <summary>
        /// How far below the middle each duel panel keeps its button, measured on the CK3 reference
        /// window.
        /// </summary>
        public const int DuelButtonGuiBelowMiddle = 108;
        public const int BoutButtonGuiBelowMiddle = 0;

        /// <summary>
        /// Where a wire move's top button rests above the panel's middle, for that many moves.
        /// </summary>
        public static int DuelMovesTopGuiBelowMiddle(int moves)
        {
            // Each move lifts the top by one move's height. Three moves give 300 - 126 = 174, and
            // from eight moves on the result is negative.
            return 300 - moves * DuelMoveGuiHeight;
        }

        /// <summary>
        /// The share of the reference window's height a window's height is of it.
        /// </summary>
        public static double Scale(int windowHeight, int referenceHeight)
        {
            // A reference of zero or less gives a scale of 1 rather than a division by zero.
            if (referenceHeight <= 0) return 1d;
            // A 1050 window over the 1080 reference gives about 0.972.
            return windowHeight / (double)referenceHeight;
        }

        /// <summary>
        /// What a distance measured on the reference window is on the window the game is on, rounded.
        /// </summary>
        public static int GuiUnitsAt(int units, int referenceHeight)
        {
            // The division is done in double so it is not cut short. 108 at 1050 gives 108 * 1050
            // / 1080 = 105.
            return (int)Math.Round(units * referenceHeight / (double)Ck3GuiReferenceHeight);
        }

        /// <summary>
        /// Where a button that stands abreast of the bar's middle sits: centred on the middle less the
        /// offset given, its bottom the distance given above the bar.
        /// </summary>
        public static (int Left, int Bottom) OnBattleBar(int left, int width, int bottom,
            int buttonWidth, int offsetFromCentre, int offsetFromBottom)
        {
            // The halves are integer halves. Left 0, width 625, button 40 and no offsets give 312
            // - 20 = 292.
            return (left + width / 2 - buttonWidth / 2 - offsetFromCentre, bottom - offsetFromBottom);
        }

        /// <summary>
        /// Where a button rests in a corner of a panel: its bottom the distance given above the panel's,
        /// and its side distance read from that side's own corner.
        /// </summary>
        /// <remarks>
        /// The siege screen is anchored on its right corner, so the distance between the two pools sits on
        /// its left side — off a panel it is the distance worked out from the middle, and a button laid out
        /// on that shows it whatever the window.
        /// </remarks>
        public static (int Left, int Bottom) OnSiegePanel(int left, int bottom, int buttonWidth,
            int offsetFromLeft, int offsetFromBottom)
        {
            // Subtracting from bottom moves the button up, so vertical units grow downward here.
            return (left + offsetFromLeft - buttonWidth / 2, bottom - offsetFromBottom);
        }

        /// <summary>
        /// Where an anchored button rests relative to a window: abreast of its middle, offset from the
        /// middle by its own width and a multiple of it — the vertical centre included.
        /// </summary>
        public static (int Left, int Bottom) OnDuelWindow(int left, int width, int top, int height,
            int buttonWidth, int offsetFromCentre, int offsetBelowMiddle)
        {
            // The vertical centring also halves buttonWidth, so the button is centred as if it
            // were as tall as it is wide.
            return (left + width / 2 - buttonWidth / 2 - offsetFromCentre,
                    top + height / 2 + offsetBelowMiddle - buttonWidth / 2);
        }

        /// <summary>
        /// Which way a pool is pulled off the corner an overlay is anchored on: the siege screen on its
        /// right one sits a button's width out towards its left edge, where Bannerlord lays its own pool
        /// out.
        /// </summary>
        public static int LeftNudge(OverlayAnchor anchor)
        {
            // Only the siege panel is pulled towards its left; every other anchor goes the other
            // way.
            return anchor == OverlayAnchor.SiegePanel ? -1 : 1;
        }

        /// <summary>
        /// Which way a pool is pulled off the corner an overlay is anchored on, vertically: the duel move
        /// and bout ones one way, every other anchor the other.
        /// </summary>
        public static int UpNudge(OverlayAnchor anchor)
        {
            // Both duel anchors go one way, and every other anchor, the siege panel included, goes
            // the other.
            return anchor == OverlayAnchor.DuelWindow || anchor == OverlayAnchor.BoutScreen ? -1 : 1;
        }
    }
}
