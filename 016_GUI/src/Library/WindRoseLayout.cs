using System;
using System.Collections.Generic;
using System.Globalization;

namespace GUI.Library
{
    /// <summary>
    /// The wind rose's polar geometry in plain view units.
    /// </summary>
    /// <remarks>
    /// Kept free of Eto so the SVG twin shares it verbatim and the two cannot drift apart.
    /// </remarks>
    public sealed class WindRoseLayout
    {
        /// <summary>Bearing, in degrees clockwise from North, of the two ring labels.</summary>
        public const double RingLabelBearing = 11.25;

        private readonly double _cx;
        private readonly double _cy;
        private readonly double _radius;

        public double CentreX => _cx;
        public double CentreY => _cy;
        public double Radius => _radius;

        /// <summary>The frequency the outer ring stands for, rounded up to a nice figure.</summary>
        public double RingMax { get; }

        /// <summary>The two gridline frequencies, at half and full radius.</summary>
        public IReadOnlyList<double> Rings { get; }

        public WindRoseLayout(double x, double y, double width, double height, double maxFrequency,
            double labelInset = 18)
        {
            _cx = x + width / 2;
            _cy = y + height / 2;
            // The radius is half the shorter side minus the label inset, and never less than 4.
            _radius = Math.Max(4, Math.Min(width, height) / 2 - labelInset);
            // All radial scaling goes through RingMax, so a rose whose busiest sector is 13.2 %
            // gets an outer ring of 15 %.
            RingMax = NiceRing(maxFrequency);
            var rings = new List<double>();
            for (int ring = 1; ring <= 2; ring++)
            {
                rings.Add(RingMax * ring / 2);
            }
            Rings = rings;
        }

        /// <summary>Point on screen at a compass bearing and radial frequency.</summary>
        public (double X, double Y) At(double bearing, double frequency)
        {
            // Frequencies are clamped to 0..RingMax, so nothing is drawn past the outer ring. A
            // RingMax of zero or less puts every point at the centre.
            double r = RingMax <= 0 ? 0 : _radius * Math.Min(1, Math.Max(0, frequency / RingMax));
            // This turns a compass bearing (0 = North, clockwise) into a math angle; the y term is
            // subtracted because screen y points down.
            double radians = (90 - bearing) * Math.PI / 180;
            return (_cx + r * Math.Cos(radians), _cy - r * Math.Sin(radians));
        }

        /// <summary>The wedge outline for one sector between two frequencies.</summary>
        public IReadOnlyList<(double X, double Y)> Segment(double bearing, double sectorWidth, double from, double to,
            int steps = 4)
        {
            // Each wedge spans 90 % of its sector, leaving 10 % gaps between neighbours. With 16
            // sectors, a 22.5° sector draws 20.25° wide, centred on its bearing.
            double half = sectorWidth * 0.45;
            var points = new List<(double, double)>((steps + 1) * 2);
            for (int i = 0; i <= steps; i++)
            {
                // The outline runs along the outer arc one way and back along the inner arc the
                // other way, which makes a closed band with no self-crossing.
                points.Add(At(bearing - half + sectorWidth * 0.9 * i / steps, to));
            }
            for (int i = steps; i >= 0; i--)
            {
                points.Add(At(bearing - half + sectorWidth * 0.9 * i / steps, from));
            }
            return points;
        }

        /// <summary>Where a compass label sits, just past the outer ring.</summary>
        public (double X, double Y) CompassAt(double bearing, double offset)
        {
            double radians = (90 - bearing) * Math.PI / 180;
            // This is not clamped like At, so the label sits a fixed offset past the ring whatever
            // the scale.
            double r = _radius + offset;
            return (_cx + r * Math.Cos(radians), _cy - r * Math.Sin(radians));
        }

        /// <summary>
        /// Where a ring's percentage label sits, on an off-spoke bearing so it clears the North line.
        /// </summary>
        public (double X, double Y) RingLabelAt(double ring)
        {
            return At(RingLabelBearing, ring);
        }

        public static string RingLabel(double percent)
        {
            // Values below 1 always show one decimal (0.5 gives "0.5 %"); larger values drop a
            // zero decimal (2 gives "2 %").
            return percent.ToString(percent < 1 ? "0.0" : "0.#", CultureInfo.InvariantCulture) + " %";
        }

        /// <summary>
        /// The smallest round frequency that clears <paramref name="maxFrequency"/>, so the outer
        /// ring is a number a reader recognises (2, 2.5, 3, 5, 8...) rather than an arbitrary
        /// figure off the busiest sector.
        /// </summary>
        public static double NiceRing(double maxFrequency)
        {
            // NaN and anything up to 2 give a floor of 2 %, so a calm rose still has a readable
            // scale.
            if (double.IsNaN(maxFrequency) || maxFrequency <= 2)
            {
                return 2;
            }
            // The magnitude is the power of ten at or below the value: 13.2 gives 10, and 0 < v <
            // 10 gives 1.
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(maxFrequency)));
            double[] steps = { 1, 1.2, 1.5, 1.75, 2, 2.5, 3, 3.5, 4, 5, 6, 7, 8, 10 };
            foreach (double step in steps)
            {
                double candidate = step * magnitude;
                // The 1e-9 slack keeps an exact step such as 2.5 from being bumped up to the next
                // step by rounding error.
                if (candidate >= maxFrequency - 1e-9)
                {
                    return candidate;
                }
            }
            // This is reached only in theory, since the last step (10 × magnitude) always clears
            // the value.
            return 10 * magnitude;
        }
    }
}
