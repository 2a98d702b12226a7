using static GalsaNex.FoamFormat;
namespace GalsaNex;

/// <summary>
/// A neutral atmospheric-boundary-layer wind at an inflow boundary: the
/// reference properties written to 0/ABLConditions, and fixed-value inlet
/// conditions on U, k and epsilon.
/// </summary>
public static class WindInflow {
    /// <summary>
    /// Everything to write when the whole inlet holds one inflow vector.
    ///
    /// Numbers go through Inv so they are written culture-invariant.
    /// </summary>
    public static Setting UniformSetting(double flowX, double flowY, double flowZ,
                                         double speed, double roughnessLength) {
        var setting = new Setting();
        var ablConditions = new Address(TopFolder.Zero, "ABLConditions");

        // Reference properties: flow direction and reference speed.
        setting.AddEntry(new Entry(ablConditions, new EntryKey("flowDir"),
            Inv($"({flowX:F6} {flowY:F6} {flowZ:F6})"), false));
        setting.AddEntry(new Entry(ablConditions, new EntryKey("Uref"), speed, false));

        // Zref is the height the speed is measured at, not the boundary height.
        // 10 m is the standard meteorological reference.
        setting.AddEntry(new Entry(ablConditions, new EntryKey("Zref"), 10.0, false));

        // The roughness uses default formatting, which keeps full precision. flowDir uses F6, so
        // 0.70710678 is written as 0.707107.
        setting.AddEntry(new Entry(ablConditions, new EntryKey("z0"),
            Inv($"uniform {roughnessLength}"), false));
        // The ground level is fixed at z = 0, so geometry heights are measured from there.
        setting.AddEntry(new Entry(ablConditions, new EntryKey("zGround"), "uniform 0", false));

        // The inlet conditions — U is the inlet field, k and epsilon its
        // turbulence companions.
        var u = new Address(TopFolder.Zero, "U");
        setting.AddEntry(new Entry(u, new EntryKey("boundaryField", "inlet", "type"), "fixedValue", false));
        // The value is the OpenFOAM macro $flowVelocity, so a flowVelocity entry must be reachable
        // from the U file. This method writes none.
        setting.AddEntry(new Entry(u, new EntryKey("boundaryField", "inlet", "value"), "$flowVelocity", false));

        // k and epsilon get the same pair of inlet entries.
        foreach (var field in new[] { "k", "epsilon" }) {
            var turbulence = new Address(TopFolder.Zero, field);
            setting.AddEntry(new Entry(turbulence, new EntryKey("boundaryField", "inlet", "type"), "fixedValue", false));
            // Each inlet takes its own field's internalField value rather than a profile.
            setting.AddEntry(new Entry(turbulence, new EntryKey("boundaryField", "inlet", "value"), "$internalField", false));
        }

        return setting;
    }
}
