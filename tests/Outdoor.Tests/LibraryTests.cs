using GUI.Library;
using Outdoor.Library;
using Xunit;

namespace Outdoor.Tests;

/// <summary>The catalogues the dropdowns' library browser lists.</summary>
public class LibraryTests
{
    [Fact]
    public void CataloguesListTheirEntriesWithOneCellPerColumn()
    {
        var climate = ClimateCatalog.For(GalsaNex.ClimateIndexResource.Load(), 38.7, -9.1);
        foreach (var catalog in new ILibraryCatalog[] { WindComfortCatalog.Catalog, TurbulenceCatalog.Catalog, climate })
        {
            Assert.NotEmpty(catalog.Entries);
            Assert.All(catalog.Entries, e => Assert.Equal(catalog.Columns.Count, e.Cells.Count));
        }
        // The criterion a Wind Comfort Criteria preset names is the catalogue's entry of that key.
        var lddc = WindComfortCatalog.Catalog.Find("Lawson LDDC")!;
        Assert.Equal(6.0, lddc.Cells[0]);
        // The climate files are ranked by their distance from the site: Lisbon first.
        Assert.StartsWith("PRT_LB_Lisboa", climate.Entries.OrderBy(e => (double)e.Cells[^1]).First().Key);
    }
}
