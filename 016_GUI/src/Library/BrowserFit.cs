using System;

namespace GUI.Library;

/// Keeps the browser window and its image panes mutually consistent.
public static class BrowserFit
{
    /// The window asks for more than it will get.
    ///
    /// Length -> Window width before fitting (px)
    public const int PreferredWidth = 1320;

    /// The window asks for more than it will get.
    ///
    /// Length -> Window height before fitting (px)
    public const int PreferredHeight = 920;

    /// Below this the browser may forbid making the window bigger.
    ///
    /// Length -> Browser-enforced minimum width (px)
    public const int DesiredMinWidth = 1060;

    /// Below this the browser may forbid making the window bigger.
    ///
    /// Length -> Browser-enforced minimum height (px)
    public const int DesiredMinHeight = 780;

    /// Nothing should push the window below this.
    ///
    /// Length -> Absolute floor width (px)
    public const int FloorWidth = 640;

    /// Nothing should push the window below this.
    ///
    /// Length -> Absolute floor height (px)
    public const int FloorHeight = 420;

    /// The header (title, legend, analysis dock) is given everything above the image.
    ///
    /// Length -> Header height with analysis available (px)
    public const int PreferredHeaderHeight = 534;

    /// A plain pane has nothing to judge, so it keeps the compact header.
    ///
    /// Length -> Header height without analysis available (px)
    public const int PlainHeaderHeight = 230;

    /// The legend concedes height once header plus pane reach this.
    ///
    /// Length -> Smallest header height (px)
    public const int MinHeaderHeight = 160;

    /// Toolbar, captions, the scale and edge margins: everything that is not the header.
    ///
    /// Length -> Height held back for everything that is not the header (px)
    public const int BelowHeader = 250;

    /// The elevation toggles above the analysis pane.
    ///
    /// Length -> Height of the elevation-selector band above the analysis panel (px)
    public const int GlyphChrome = 34;

    /// Only reached when the header holds its largest height.
    ///
    /// Length -> Widest the analysis pane is asked to be (px)
    public const int PreferredGlyphWidth = 650;

    /// Only reached when the header holds its largest height.
    ///
    /// Length -> Tallest the analysis pane is asked to be (px)
    public const int PreferredGlyphHeight = 500;

    /// Still readable.
    ///
    /// Length -> Narrowest analysis pane that stays readable (px)
    public const int MinGlyphWidth = 280;

    /// Still readable.
    ///
    /// Length -> Shortest analysis pane that stays readable (px)
    public const int MinGlyphHeight = 160;

    /// Ratio -> Share of the window width given to the analysis pane
    private const double GlyphWidthShare = 0.5;

    /// The browser window as asked for, within what the screen allows.
    public static Frame ForScreen(int availableWidth, int availableHeight) =>
        new(
            Clamp(availableWidth, FloorWidth, PreferredWidth),
            Clamp(availableHeight, FloorHeight, PreferredHeight),
            Math.Min(DesiredMinWidth, Clamp(availableWidth, FloorWidth, PreferredWidth)),
            Math.Min(DesiredMinHeight, Clamp(availableHeight, FloorHeight, PreferredHeight)));

    /// Height goes to the header, then the pane, never both past their ceilings.
    ///
    /// Length -> Header height handed to the legend (px)
    /// Length -> Client width of the window (px)
    /// Length -> Client height of the window (px)
    /// True -> A climate image is present
    public static Panels Panes(int clientWidth, int clientHeight, bool hasGlyph)
    {
        // The ceiling depends on whether a climate image is shown: 534 px with one, 230 px
        // without.
        int ceiling = hasGlyph ? PreferredHeaderHeight : PlainHeaderHeight;
        // Header takes whatever the client height leaves after the 250 px reserved below it, kept
        // between the floor and the ceiling. Example: a 700 px client with an image gives 450,
        // inside 194..534.
        int header = Clamp(
            clientHeight - BelowHeader,
            MinHeaderFor(hasGlyph),
            ceiling);

        // Without an image the pane sizes are zero, so callers can tell there is nothing to lay
        // out.
        if (!hasGlyph) return new(header, 0, 0);

        // The pane sits inside the header under the 34 px toggle band, so it gets the header minus
        // that band, capped at 500. Because the header floor is 160 + 34, this never drops below
        // 160.
        int glyphHeight = Math.Min(
            header - GlyphChrome,
            PreferredGlyphHeight);

        // Half the client width, kept between 280 and 650. Example: a 1000 px client gives 500, a
        // 400 px client is raised to 280.
        int glyphWidth = Clamp(
            (int)Math.Round(clientWidth * GlyphWidthShare),
            MinGlyphWidth,
            PreferredGlyphWidth);

        return new(header, glyphWidth, glyphHeight);
    }

    /// Lower when there is no analysis pane to justify a tall header.
    ///
    /// Length -> Floor height for the header (px)
    /// True -> A climate image is present
    public static int MinHeaderFor(bool hasGlyph) =>
        hasGlyph
            ? MinGlyphHeight + GlyphChrome
            : Math.Min(MinHeaderHeight, PlainHeaderHeight);

    /// <summary>
    /// Assumes min is not above max; if it were, min would win for every value.
    /// </summary>
    private static int Clamp(int value, int min, int max) =>
        value < min ? min : value > max ? max : value;

    /// Where the window stands, and what it may not shrink below.
    ///
    /// Length -> Window client width as laid out (px)
    /// Length -> Window client height as laid out (px)
    /// Length -> Narrowest the browser window may be asked for (px)
    /// Length -> Shortest the browser window may be asked for (px)
    public readonly record struct Frame
    (
        int ClientWidth,
        int ClientHeight,
        int MinWidth,
        int MinHeight
    );

    /// The sizes that make up the header and the analysis pane.
    ///
    /// Length -> Height given to the header: title, legends, analysis dock (px)
    /// Length -> Width of the analysis pane beside the climate image (px)
    /// Length -> Height of the analysis pane beside the climate image (px)
    public readonly record struct Panels
    (
        int HeaderHeight,
        int GlyphWidth,
        int GlyphHeight
    );
}
