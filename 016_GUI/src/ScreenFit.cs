using System;
using Eto.Drawing;
using Eto.Forms;

namespace GUI
{
    // Usable client area of the screen a window will spawn on. A fixed window extent
    // can be taller than a given monitor's work area (a small laptop panel), so caps
    // are display-relative rather than compile-time numbers.
    public static class ScreenFit
    {
        /// <summary>
        /// Returned whenever no screen is found, the work area is implausibly small, or any screen
        /// query throws.
        /// </summary>
        public static readonly Size Fallback = new Size(1280, 720);

        // Window chrome (borders + title bar) deducted from the work area. Generous
        // rather than exact, since chrome varies by platform.
        public const int ChromeWidth = 24;
        public const int ChromeHeight = 68;

        public static Size AvailableClientArea(Window owner)
        {
            try
            {
                Screen screen = owner?.Screen;
                if (screen == null)
                {
                    // For a window with no screen yet, the screen under the mouse stands in for
                    // where it will appear. A failure here falls through to the primary screen.
                    try { screen = Screen.FromPoint(Mouse.Position); }
                    catch { screen = null; }
                }
                screen ??= Screen.PrimaryScreen;
                if (screen == null) return Fallback;

                RectangleF work = screen.WorkingArea;
                int width = (int)Math.Floor(work.Width) - ChromeWidth;
                int height = (int)Math.Floor(work.Height) - ChromeHeight;
                // Below 200 in either axis the area is treated as unusable. For example, a
                // 1366×768 work area yields 1342×700.
                return width < 200 || height < 200 ? Fallback : new Size(width, height);
            }
            catch (Exception)
            {
                return Fallback;
            }
        }
    }
}
