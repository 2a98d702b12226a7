namespace Wrf.Core;

/// <summary>The meteorological data a run is driven by: its window and the spacing of its files.</summary>
public sealed class MetDatasetSpec
{
    public MetDatasetSpec(DateTime start, DateTime end, int intervalSeconds)
    {
        Start = start;
        End = end;
        IntervalSeconds = intervalSeconds;
    }

    public DateTime Start { get; }
    public DateTime End { get; }
    public int IntervalSeconds { get; }
}

/// <summary>
/// A WRF project: the domain stack, the projection it is laid out in, where the static geography sits and
/// which meteorological data drive it. WPS and WRF namelists are both built from it.
/// </summary>
public sealed class WrfProject
{
    private readonly List<WrfDomain> _domains = new();

    public Ellipsoid Ellipsoid { get; set; } = Ellipsoid.WrfSphere;

    /// <summary>Innermost first: [0] is the domain the user set, the last is the outermost parent.</summary>
    public IReadOnlyList<WrfDomain> Domains => _domains;

    public int DomainCount => _domains.Count;

    /// <summary>The projection every domain is laid out in; set by <see cref="SetDomains"/>.</summary>
    public WrfProjection Projection { get; private set; } = null!;

    public string? GeogDataPath { get; set; }

    /// <summary>geog_data_res per domain, innermost first.</summary>
    public List<string> GeogDataResolutions { get; } = new();

    public MetDatasetSpec? MetDataset { get; set; }

    /// <summary>
    /// Lays out the innermost domain about <paramref name="center"/> and each of
    /// <paramref name="parentDomains"/> (innermost first, each carrying its ratio to the domain inside it
    /// and its padding) around the one before it. A nest must span a whole number of its parent's cells,
    /// so a domain is enlarged where it does not: the innermost grows its own size, a middle one its
    /// right and top padding, so the nest inside it keeps its place.
    /// </summary>
    public void SetDomains(MapProjectionType projection, double cellSizeX, double cellSizeY,
        int domainSizeX, int domainSizeY, LonLat center, double? trueLat1, double? trueLat2, double? standLon,
        IReadOnlyList<WrfDomain> parentDomains)
    {
        Projection = WrfProjection.Create(projection, trueLat1, trueLat2, standLon, center, Ellipsoid);
        var innermost = new WrfDomain
        {
            MapProjection = projection,
            CenterLonLat = center,
            CellSizeX = cellSizeX,
            CellSizeY = cellSizeY,
            DomainSizeX = domainSizeX,
            DomainSizeY = domainSizeY,
            TrueLat1 = trueLat1,
            TrueLat2 = trueLat2,
            StandLon = standLon,
        };
        var centre = Projection.ToXy(center);
        innermost.Bbox = new BoundingBox2D(
            centre.X - cellSizeX * domainSizeX / 2, centre.Y - cellSizeY * domainSizeY / 2,
            centre.X + cellSizeX * domainSizeX / 2, centre.Y + cellSizeY * domainSizeY / 2);

        var domains = new List<WrfDomain> { innermost };
        foreach (var given in parentDomains)
        {
            var ratio = given.ParentCellSizeRatio;
            var child = domains[^1];
            var extraX = (ratio - child.PaddedSizeX % ratio) % ratio;
            var extraY = (ratio - child.PaddedSizeY % ratio) % ratio;
            if (child == innermost)
            {
                child.DomainSizeX += extraX;
                child.DomainSizeY += extraY;
                var b = child.Bbox;
                child.Bbox = new BoundingBox2D(
                    b.MinX - extraX * child.CellSizeX / 2, b.MinY - extraY * child.CellSizeY / 2,
                    b.MaxX + extraX * child.CellSizeX / 2, b.MaxY + extraY * child.CellSizeY / 2);
            }
            else
            {
                child.PaddingRight += extraX;
                child.PaddingTop += extraY;
                var b = child.Bbox;
                child.Bbox = new BoundingBox2D(b.MinX, b.MinY, b.MaxX + extraX * child.CellSizeX, b.MaxY + extraY * child.CellSizeY);
                child.CenterLonLat = Projection.ToLonLat(child.Bbox.Center);
            }

            var parent = given.Clone();
            parent.MapProjection = projection;
            parent.TrueLat1 = trueLat1;
            parent.TrueLat2 = trueLat2;
            parent.StandLon = standLon;
            parent.CellSizeX = child.CellSizeX * ratio;
            parent.CellSizeY = child.CellSizeY * ratio;
            parent.DomainSizeX = child.PaddedSizeX / ratio;
            parent.DomainSizeY = child.PaddedSizeY / ratio;
            parent.ParentStartI = 1;
            parent.ParentStartJ = 1;
            var c = child.Bbox;
            parent.Bbox = new BoundingBox2D(
                c.MinX - parent.PaddingLeft * parent.CellSizeX, c.MinY - parent.PaddingBottom * parent.CellSizeY,
                c.MaxX + parent.PaddingRight * parent.CellSizeX, c.MaxY + parent.PaddingTop * parent.CellSizeY);
            parent.CenterLonLat = Projection.ToLonLat(parent.Bbox.Center);
            // The nest's lower-left cell sits just inside the parent's padding (1-based).
            child.ParentStartI = parent.PaddingLeft + 1;
            child.ParentStartJ = parent.PaddingBottom + 1;
            domains.Add(parent);
        }

        _domains.Clear();
        _domains.AddRange(domains);
    }
}
