using System.Collections.Generic;
using System.Globalization;

namespace GalsaNex
{
    /// <summary>
    /// One land cover polygon, ready to draw on the map: its label (what it is, in plain language), its z0
    /// (how rough it is), the OpenStreetMap tag it came from, its outline in the local x/y frame (metres east/north of
    /// the scene's SOUTHWEST corner — the same frame the background image and the reference's Cartesian x/y use),
    /// and its land cover family.
    ///
    /// OsmId is the OpenStreetMap way id the polygon came from, carried so a click can show the underlying tags.
    /// Polygons without an OSM origin carry a negative synthetic id, and 0 means "unknown".
    ///
    /// Family is the land cover family (see <see cref="LandCoverFamily"/>), the coarse category the colours hang
    /// off; it is kept separate from <see cref="OsmTag"/> so the colours can group related tags without lying about
    /// what the map shows.
    /// </summary>
    public class LandCoverPatch
    {
        /// <param name="family">
        /// Defaults to the <paramref name="osmTag"/>'s mapping; pass it explicitly when the colours should not follow
        /// the tag.  Unmapped tags get <see cref="LandCoverFamily.Unmapped"/> rather than an invented colour.
        /// </param>
        public LandCoverPatch(string label, string osmTag, double z0, long osmId, IReadOnlyList<(double X, double Y)> ringXY,
                              LandCoverFamily family)
        {
            // The ring is stored as given, not copied or checked for closure; ToString counts
            // points as if the ring were closed.
            this.Label = label;
            this.OsmTag = osmTag;
            this.Z0 = z0;
            this.OsmId = osmId;
            this.RingXY = ringXY;
            this.Family = family;
        }

        /// <summary>
        /// Without an explicit family, the family comes from an exact lookup of the tag, so a tag
        /// spelled differently from the table lands in Unmapped.
        /// </summary>
        public LandCoverPatch(string label, string osmTag, double z0, long osmId, IReadOnlyList<(double X, double Y)> ringXY)
            : this(label, osmTag, z0, osmId, ringXY, LandCoverPalette.FamilyOf(osmTag)) { }

        /// <summary>The land cover family the colours hang off; mapped from the OSM tag by default.</summary>
        public LandCoverFamily Family { get; }

        /// <summary>What the land is, in plain language (e.g. "Grass / meadow").</summary>
        public string Label { get; }

        /// <summary>The OpenStreetMap tag the land came from, kept so the user can see how it was interpreted.</summary>
        public string OsmTag { get; }

        /// <summary>Aerodynamic roughness length, m.</summary>
        public double Z0 { get; }

        /// <summary>
        /// OpenStreetMap way id of the polygon, for a real OSM origin; negative for a synthetic id;
        /// 0 for unknown/absent.
        /// </summary>
        public long OsmId { get; }

        /// <summary>
        /// The polygon's outer ring, closed (first point = last), in metres east/north of the SOUTHWEST corner — i.e.
        /// positioned to sit on the background image and the terrain. The first and last entries are the same point.
        /// </summary>
        public IReadOnlyList<(double X, double Y)> RingXY { get; }

        /// <summary>
        /// Count - 1 removes the repeated closing point: a closed square holds 5 entries and
        /// reports 4 pts. z0 is formatted with InvariantCulture so the decimal point does not
        /// change with the user's locale.
        /// </summary>
        public override string ToString() => $"{this.OsmTag} -> {this.Label} (z0 = {this.Z0.ToString(CultureInfo.InvariantCulture)} m, {this.RingXY.Count - 1} pts)";
    }
}
