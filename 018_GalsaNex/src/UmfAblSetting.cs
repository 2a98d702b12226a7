using System.Globalization;

namespace GalsaNex;

/// <summary>
/// The atmospheric boundary layer inflow for the air region: a uniform initial velocity, and the
/// inlet's reference speed, reference height, flow direction, roughness length and ground height
/// on U, epsilon and k, plus the roughness length on nut's terrain patch.
/// </summary>
public static class UmfAblSetting
{
    /// <summary>
    /// Builds the inflow setting. The direction (x, y, z) is normalised; the speed is the reference
    /// speed at the reference height.
    /// </summary>
    public static Setting Build(double speed, double height, double x, double y, double z, double z0, double zGround = 0.0)
    {
        // z0 is a divisor inside the inlet profile's logarithm, so it must be positive.
        if (z0 <= 0)
            throw new ArgumentOutOfRangeException(nameof(z0), "Roughness length must be > 0 m.");
        var magnitude = Math.Sqrt(x * x + y * y + z * z);
        if (magnitude <= 1e-12)
            throw new ArgumentException("Wind direction must be non-zero.");
        // The direction is normalised before use. (3, 4, 0) becomes (0.6, 0.8, 0), and a speed of
        // 5 gives an internal U of (3 4 0).
        x /= magnitude;
        y /= magnitude;
        z /= magnitude; // unit flow direction
        var flow = new[] { x * speed, y * speed, z * speed };
        var settings = new List<Entry>
        {
            new Entry(new Address(TopFolder.Zero, "air", "U"), new EntryKey("internalField"),
                new Value("uniform", flow)),
            new Entry(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "Uref"), speed),
            new Entry(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "Zref"), height),
            new Entry(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "flowDir"),
                string.Format(CultureInfo.InvariantCulture, "({0} {1} {2})", x, y, z)),
            new Entry(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "z0"),
                new Value("uniform", z0)),
            new Entry(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "front", "zGround"),
                new Value("uniform", zGround)),
            new Entry(new Address(TopFolder.Zero, "air", "U"), new EntryKey("boundaryField", "back", "value"),
                new Value("uniform", flow)),
        };
        // The same inlet parameters on the epsilon and k fields.
        foreach (var field in new[] { "epsilon", "k" })
        {
            settings.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "Uref"), speed));
            settings.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "Zref"), height));
            settings.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "flowDir"),
                string.Format(CultureInfo.InvariantCulture, "({0} {1} {2})", x, y, z)));
            settings.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "z0"),
                new Value("uniform", z0)));
            settings.Add(new Entry(new Address(TopFolder.Zero, "air", field), new EntryKey("boundaryField", "front", "zGround"),
                new Value("uniform", zGround)));
        }
        // Only nut's terrain patch receives the roughness length. The inlet parameters are not
        // copied there.
        settings.Add(new Entry(new Address(TopFolder.Zero, "air", "nut"), new EntryKey("boundaryField", "terrain", "z0"),
            new Value("uniform", z0)));
        return new Setting(settings);
    }
}
