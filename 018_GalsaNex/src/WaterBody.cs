using System.Globalization;
using System.Runtime.CompilerServices;

namespace GalsaNex
{
    /// <summary>
    /// The moisture flavor of the terrain: the water material in the region's
    /// transportProperties, the topoSetDict actions that carve its zone, and
    /// the initial value of the pc field.
    /// </summary>
    public static class WaterBody
    {
        /// <summary>The water zone.</summary>
        public const string ZoneName = "terrain_water";

        /// <summary>The soil zone the water zone is carved out of.</summary>
        public const string SurfaceZoneName = "terrain_layer1";

        /// <summary>The soil cellSet.</summary>
        public const string SoilCellSetName = "addedCells_layer2";

        /// <summary>wcap — maximum moisture content of the van Genuchten material.</summary>
        public const double SaturationMoisture = 1000.0;

        /// <summary>Van Genuchten exponent n.</summary>
        public const double RetentionExponentN = 2.0;

        /// <summary>Van Genuchten alpha.</summary>
        public const double RetentionAlpha = 1.0e-7;

        /// <summary>Saturated hydraulic conductivity Ks.</summary>
        public const double SaturatedPermeability = 0.01;

        /// <summary>Initial capillary pressure written to pc's internal field.</summary>
        public const double FreeWaterPc = -10.0;

        /// <summary>Default thermal conductivity (lambda1) of the material.</summary>
        public const double MolecularConductivity = 0.6;

        private const double MatrixDensity = 1.0;       // rho
        private const double MatrixHeatCapacity = 1.0;  // cap

        /// <summary>
        /// Invariant culture keeps "." as the decimal separator whatever the machine locale.
        /// </summary>
        private static string Num(double v) =>
            v.ToString("G", CultureInfo.InvariantCulture);

        /// <summary>
        /// The water material entry in the region's transportProperties
        /// buildingMaterials.
        /// </summary>
        public static void AddMaterial(Setting setting, string region = "terrain", double conductivity = MolecularConductivity, string zoneName = ZoneName)
        {
            var p = new Foamonary();
            p.AddValue("name", zoneName);
            p.AddValue("buildingMaterialModel", "VanGenuchten");
            p.AddValue("wcap", Num(SaturationMoisture));
            p.AddValue("n", Num(RetentionExponentN));
            p.AddValue("alpha", Num(RetentionAlpha));
            p.AddValue("Ks", Num(SaturatedPermeability));
            p.AddValue("rho", Num(MatrixDensity));
            p.AddValue("cap", Num(MatrixHeatCapacity));
            p.AddValue("lambda1", Num(conductivity));
            p.AddValue("lambda2", "0");

            // The last argument differs from the pc entry, which passes false.
            setting.AddEntry(new Entry(
                new Address(TopFolder.constant, region, "transportProperties"),
                new EntryKey("buildingMaterials"),
                p, true));
        }

        /// <summary>
        /// box → water cellSet → take it out of the soil zone → water cellZone,
        /// then the initial pc value.
        /// </summary>
        public static void AddTopoSetActions(Setting setting, Aabb footprint,
            string region = "terrain", string zoneName = ZoneName)
        {
            Foamonary Step(string name, string type, string action,
                           string source, string infoKey, string infoValue)
            {
                var f = new Foamonary();
                f.AddValue("name", name);
                f.AddValue("type", type);
                f.AddValue("action", action);
                f.AddValue("source", source);
                var info = new Foamonary();
                info.AddValue(infoKey, infoValue);
                f.AddFoamanary("sourceInfo", info);
                return f;
            }

            var topo = new Address(TopFolder.system, region, "topoSetDict");
            void Action(Foamonary a)
                => setting.AddEntry(new Entry(topo, new EntryKey("actions"), a, true));

            Vec3 lo = footprint.Min, hi = footprint.Max;
            // The box corners are formatted invariantly so the decimal point is
            // locale-independent.
            string box = FoamFormat.Inv(
                $"({lo.X} {lo.Y} {lo.Z}) ({hi.X} {hi.Y} {hi.Z})");

            // Order matters: the set is built from the box, soil-set cells are removed from it,
            // its cells are then removed from the surface zone, and only then is the water zone
            // made from the set.
            Action(Step(zoneName, "cellSet", "new", "boxToCell", "box", box));
            Action(Step(zoneName, "cellSet", "delete", "cellToCell", "set", SoilCellSetName));
            Action(Step(SurfaceZoneName, "cellZoneSet", "delete", "setToCellZone", "set", zoneName));
            Action(Step(zoneName, "cellZoneSet", "new", "setToCellZone", "set", zoneName));

            // Written as "uniform -10" to the region's 0/pc internal field.
            setting.AddEntry(new Entry(
                new Address(TopFolder.Zero, region, "pc"),
                new EntryKey("internalField"),
                FoamFormat.Inv($"uniform {FreeWaterPc}"),
                false));
        }
    }
}
