/*
 * Save asks ChartExport.For for file paths, writes WindRoseSvg's text as the SVG and renders a
 * 1600 × 1100 PNG next to it. The paths come from the folder, the name, "wind-rose" and the rose's
 * filter. WritePng fills the bitmap with the light palette's ground colour and lets
 * WindRosePainter draw the chart.
 */
using Eto.Drawing;

namespace GUI.Library
{
    /// <summary>
    /// Saves a wind rose as SVG and PNG under the names <see cref="ChartExport.For"/> picks.
    /// </summary>
    public static class WindRoseExport
    {
        public static ChartExport.Target Save(WindRose rose, string folder, string name)
        {
            if (rose == null)
            {
                // A null rose writes nothing and yields null.
                return null;
            }
            ChartExport.Target target = ChartExport.For(folder, name, "wind-rose", rose.Filter);
            ChartExport.WriteSvg(target.SvgPath, WindRoseSvg.Write(rose));
            WritePng(rose, target.PngPath, 1600, 1100);
            return target;
        }

        public static void WritePng(WindRose rose, string path, int width, int height)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb))
            {
                using (var graphics = new Graphics(bitmap))
                {
                    graphics.AntiAlias = true;
                    PsychrometricPalette palette = PsychrometricPalette.Light;
                    graphics.FillRectangle(WindRosePainter.Rgb(palette.Ground), new RectangleF(0, 0, width, height));
                    // A 32-pixel margin on each side gives a 1536 × 1036 area at the default size.
                    // The palette replaces desktop system colours, and no cursor is passed, so no
                    // readout appears.
                    WindRosePainter.Paint(graphics, new RectangleF(32, 32, width - 64, height - 64), rose, palette);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}
