/*
 * Saves a distribution as an SVG and a PNG at paths ChartExport derives from the folder, the name,
 * a "weibull" tag and the distribution's filter. The SVG comes from WindSpeedSvg at 980×620, while
 * the PNG is painted by the same WindSpeedPainter used on screen, at 1600×1000 with the light
 * palette.
 */
using Eto.Drawing;

namespace GUI.Library;

/// <summary>Writes the chart's drawing and the distribution it was built from.</summary>
public static class WindSpeedExport
{
    private const int ExportWidth = 1600;
    private const int ExportHeight = 1000;

    public static ChartExport.Target Save(WindSpeedDistribution distribution, string folder, string name)
    {
        // Without a distribution nothing is written and the caller gets null.
        if (distribution is null)
            return null;
        var target = ChartExport.For(folder, name, "weibull", distribution.Filter);
        ChartExport.WriteSvg(target.SvgPath, WindSpeedSvg.Write(distribution, 980, 620));
        WritePng(distribution, target.PngPath, ExportWidth, ExportHeight);
        return target;
    }

    public static void WritePng(WindSpeedDistribution distribution, string path, int width, int height)
    {
        using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb))
        {
            using (var g = new Graphics(bitmap))
            {
                g.AntiAlias = true;
                var palette = PsychrometricPalette.Light;
                g.FillRectangle(WindSpeedPainter.Rgb(palette.Ground), new RectangleF(0, 0, width, height));
                // The chart is inset 32 px on every side; passing a palette makes the painter use
                // its colours rather than the system ones.
                WindSpeedPainter.Paint(g, new RectangleF(32, 32, width - 64, height - 64), distribution, palette);
            }
            bitmap.Save(path, ImageFormat.Png);
        }
    }
}
