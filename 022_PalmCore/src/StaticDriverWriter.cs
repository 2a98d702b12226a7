/*
 * Turns a finished static-driver model into one NetCDF-3 file. Dimensions are declared first, then
 * global attributes, then the coordinate and field variables, and the file is written only at the
 * end. Two groups are optional: the zlad dimension and lad field appear only when the model has
 * canopy, and the three building fields only when it has building cells. Every field is declared
 * over dimensions named earlier, so its data length must equal the product of those dimension
 * sizes.
 */
namespace Palm.Core;

/// <summary>Writes a finished <see cref="StaticDriverModel"/> to a PALM-4U static driver NetCDF.</summary>
public static class StaticDriverWriter
{
    /// <summary>
    /// Arrays are taken from the model as they are. Each 2D field is declared over ("y", "x"), so y
    /// must be the outer index of its data.
    /// </summary>
    public static void Write(StaticDriverModel model, string path)
    {
        var d = model.Domain;
        var w = new NetCdf3Writer();
        w.AddDimension("x", d.CellsX);
        w.AddDimension("y", d.CellsY);
        // The flag is read once so the zlad dimension, the zlad coordinate and the lad field are
        // either all written or all left out together.
        bool withLad = model.HasCanopy;
        if (withLad) w.AddDimension("zlad", model.ZladLevels.Length);
        // Each cell gets three surface-fraction layers, so that field holds 3 × CellsY × CellsX
        // values, for example 3 × 40 × 50 = 6000.
        w.AddDimension("nsurface_fraction", 3);

        w.AddGlobalAttribute("title", "GalreDor PALM-4U static driver");
        w.AddGlobalAttribute("institution", "GalreDor (https://docs.example)");
        w.AddGlobalAttribute("source", "GalreDor static driver writer");
        w.AddGlobalAttribute("Conventions", "CF-1.7");
        w.AddGlobalAttribute("version", 1);
        w.AddGlobalAttribute("origin_lat", d.OriginLatitude);
        w.AddGlobalAttribute("origin_lon", d.OriginLongitude);
        w.AddGlobalAttribute("origin_time", model.OriginTime);
        w.AddGlobalAttribute("origin_x", 0.0);
        w.AddGlobalAttribute("origin_y", 0.0);
        w.AddGlobalAttribute("origin_z", model.TerrainShift);   // ground-level shift
        w.AddGlobalAttribute("rotation_angle", 0.0);

        w.AddVariable("x", NcType.Float, "x").Attribute("long_name", "distance to origin in x-direction").Attribute("units", "m").Attribute("axis", "X").Data(d.XCoordinates());
        w.AddVariable("y", NcType.Float, "y").Attribute("long_name", "distance to origin in y-direction").Attribute("units", "m").Attribute("axis", "Y").Data(d.YCoordinates());
        if (withLad)
        {
            w.AddVariable("zlad", NcType.Float, "zlad").Attribute("long_name", "height above ground")
             .Attribute("units", "m").Attribute("axis", "Z").Attribute("positive", "up").Data(model.ZladLevels);
        }
        // This index coordinate labels the three fraction layers 0, 1 and 2.
        w.AddVariable("nsurface_fraction", NcType.Int, "nsurface_fraction").Data(new[] { 0, 1, 2 });

        w.AddVariable("zt", NcType.Float, "y", "x").Attribute("long_name", "terrain height").Attribute("units", "m")
         .FillValue(-9999f).Data(model.Zt);

        // With no building cells, all three building fields are left out of the file rather than
        // written full of fill values.
        if (model.BuildingCells > 0)
        {
            w.AddVariable("buildings_2d", NcType.Float, "y", "x").Attribute("long_name", "building height").Attribute("units", "m")
             .Attribute("lod", 1).FillValue(-9999f).Data(model.Buildings2D);
            w.AddVariable("building_id", NcType.Int, "y", "x").Attribute("long_name", "building id number").Attribute("units", "1")
             .FillValue(-9999).Data(model.BuildingId);
            // Type fields use NcType.Byte, which is signed, so -127 can mark unset cells and the
            // ids can be written as sbyte values.
            w.AddVariable("building_type", NcType.Byte, "y", "x").Attribute("long_name", "building type classification").Attribute("units", "1")
             .FillValue((sbyte)-127).Data(model.BuildingTypeField);
        }

        // Land-use surface types — per-cell classifications.
        w.AddVariable("vegetation_type", NcType.Byte, "y", "x").Attribute("long_name", "vegetation type classification").Attribute("units", "1")
         .FillValue((sbyte)-127).Data(model.VegetationTypeField);
        w.AddVariable("pavement_type", NcType.Byte, "y", "x").Attribute("long_name", "pavement type classification").Attribute("units", "1")
         .FillValue((sbyte)-127).Data(model.PavementTypeField);
        w.AddVariable("water_type", NcType.Byte, "y", "x").Attribute("long_name", "water type classification").Attribute("units", "1")
         .FillValue((sbyte)-127).Data(model.WaterTypeField);
        w.AddVariable("soil_type", NcType.Byte, "y", "x").Attribute("long_name", "soil type classification").Attribute("units", "1")
         .Attribute("lod", 1).FillValue((sbyte)-127).Data(model.SoilTypeField);

        w.AddVariable("surface_fraction", NcType.Float, "nsurface_fraction", "y", "x")
         .Attribute("long_name", "surface fraction").Attribute("units", "1")
         .FillValue(-9999f).Data(model.SurfaceFraction);

        if (withLad)
        {
            // The leaf area density field is 3D, so its length must be ZladLevels.Length × CellsY
            // × CellsX.
            w.AddVariable("lad", NcType.Float, "zlad", "y", "x").Attribute("long_name", "leaf area density").Attribute("units", "m2 m-3")
             .FillValue(-9999f).Data(model.Lad);
        }

        // Nothing is written to disk until this call.
        w.WriteToFile(path);
    }
}
