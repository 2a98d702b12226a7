/*
 * Holds the display text for a set of stormwater components: one shared category and subcategory,
 * then a nested static class per component, each carrying the same three constants, Name, NickName
 * and Description. Every member is a compile-time const, so nothing here needs construction or
 * runs in any order, and the values can appear wherever C# requires a constant expression, such as
 * attribute arguments or switch labels.
 */
using GUI;

namespace Stormwater
{
    public static class GH_Strings
    {
        /// <summary>
        /// Because these are const, the compiler copies each literal into every assembly that
        /// references it; after changing a value, rebuild those assemblies too or they keep the old
        /// text.
        /// </summary>
        public const string Category = "GalreDor";
        /// <summary>
        /// The number, spaces and vertical bar are part of the literal, so whatever reads this
        /// string gets them verbatim.
        /// </summary>
        public const string SubCategory = "09 | Stormwater";

        public static class DeconstructStormwater
        {
            public const string Name = "Deconstruct Stormwater";
            public const string NickName = "DeSW";

            /// <summary>
            /// This is one literal with no line breaks, so it reads as a single paragraph; its em
            /// dash is a non-ASCII character that the source file's encoding must keep intact.
            /// </summary>
            public const string Description =
                "Turns a stormwater result into meshes and numbers. This is the ONLY component that materialises the field — a run holds millions of values and emitting them all as a tree would freeze the canvas, so ask here for the field and the time you want.";
        }

        public static class DesignStorm
        {
            public const string Name = "Design Storm";
            public const string NickName = "Storm";

            /// <summary>
            /// Joining constant strings with + is folded by the compiler into one literal, which is
            /// why a multi-part description still qualifies as const. Only the "\n\n" sequences
            /// start paragraphs: the first piece ends with one, while the second ends in a plain
            /// space and runs straight into the third, so these three pieces make two paragraphs.
            /// </summary>
            public const string Description =
                "Builds a design-storm hyetograph from an IDF (Intensity-Duration-Frequency) curve, with an optional climate allowance. Feed it to Stormwater Run.\n\n" +
                "Give it EITHER the three coefficients of an i = a/(t+b)^c fit, OR a published depth-duration table (the form NOAA Atlas 14, KOSTRA and FEH actually distribute). " +
                "The alternating-block and Chicago patterns reproduce the IDF depth at every sub-duration, which is what makes the result a design event rather than a shape.";
        }

        public static class LandCoverRunoff
        {
            public const string Name = "Land Cover Runoff";
            public const string NickName = "OSMRunoff";

            /// <summary>
            /// Same layout: a break after the first piece and a trailing space after the second,
            /// giving two paragraphs from three pieces.
            /// </summary>
            public const string Description =
                "Fetches land-cover polygons around a lat/lon from OpenStreetMap (open data, no key) and classifies each into a Curve Number and an overland Manning's n.\n\n" +
                "This is the same Overpass query the Land Cover Roughness component makes, read for runoff instead of for wind — so wiring both on one site costs one fetch, not two. " +
                "Unmapped tags are skipped rather than guessed at.";
        }

        public static class PondingReport
        {
            public const string Name = "Ponding Report";
            public const string NickName = "Ponds";

            public const string Description =
                "One row per puddle: where it is, how much water, how deep, when it peaked and how long it took to drain — against the capacity of the hollow it sits in, so an overflowing depression is visible as such.";
        }

        public static class RunoffZones
        {
            public const string Name = "Runoff Zones";
            public const string NickName = "Zones";

            /// <summary>
            /// The first two pieces each end in "\n\n", giving three paragraphs; the range in the
            /// last piece uses an en dash rather than a hyphen.
            /// </summary>
            public const string Description =
                "Tags an area of the site with how rough it is and how much rain it sheds.\n\n" +
                "Manning's n here is the OVERLAND FLOW value, several times the channel value for the same material — at the millimetre depths of sheet flow the surface texture is the whole channel, and using a channel roughness makes runoff arrive far too fast.\n\n" +
                "A Curve Number (1–100) models losses that grow through a storm as the ground wets up; leave it at 0 to use the flat runoff coefficient instead.";
        }

        public static class StormwaterFlowlines
        {
            public const string Name = "Stormwater Flowlines";
            public const string NickName = "Flowlines";

            public const string Description =
                "Traces where the runoff goes, as curves over the graded surface. From a full run these are the solved velocity paths; from a fast run they are steepest-descent paths down the depression-filled terrain.";
        }

        public static class StormwaterGrid
        {
            public const string Name = "Stormwater Grid";
            public const string NickName = "Grid";

            /// <summary>
            /// Four pieces, with breaks only after the first two; the third ends in a space, so the
            /// fourth continues the same paragraph, yielding three paragraphs.
            /// </summary>
            public const string Description =
                "Rasterises the graded terrain into the DEM the solver runs on.\n\n" +
                "Buildings become no-flow WALLS rather than raised ground: raising them fabricates a ridge at the footprint edge that sheds water in whatever direction the rasterised edge happens to face, and lets water pond on roofs.\n\n" +
                "Breaklines are how a 1 m grid stays usable. A kerb, a swale invert or a threshold is sub-cell at 1 m and every one of them controls where the water goes — sampling the terrain at cell centres averages them away. " +
                "Burning them along the cell path keeps the control without paying for a fine raster over the whole site.";
        }

        public static class StormwaterLegend
        {
            public const string Name = "Stormwater Legend";
            public const string NickName = "SWLegend";

            public const string Description = "A legend for a stormwater mesh: swatches, labels and a title, placed on a plane.";
        }

        public static class StormwaterRun
        {
            public const string Name = "Stormwater Run";
            public const string NickName = "SWRun";

            /// <summary>
            /// The first two pieces end with "\n\n" and the third has none, so the text is three
            /// paragraphs with no trailing break.
            /// </summary>
            public const string Description =
                "Routes a design storm over the graded terrain and reports ponding depth, flow velocity and flood hazard.\n\n" +
                "Two modes. FAST is terrain analytics only — slope, flow direction, contributing area and the capacity of every depression — which recomputes between grading edits and answers most of a grading review. FULL adds a shallow-water solve for the depths and velocities a design storm actually produces.\n\n" +
                "SURFACE ROUTING ONLY: no pipe network, no soakaways, no evapotranspiration. Use it for design-storm and cloudburst checks, not for hydraulic sizing.";
        }

        public static class StormwaterSettings
        {
            public const string Name = "Stormwater Settings";
            public const string NickName = "SWSettings";

            /// <summary>
            /// A single literal without line breaks; its en dash also depends on an encoding that
            /// keeps non-ASCII text.
            /// </summary>
            public const string Description =
                "Solver controls for Stormwater Run. The defaults suit a 1–5 m urban raster; leave this unconnected unless a run misbehaves.";
        }
    }
}
