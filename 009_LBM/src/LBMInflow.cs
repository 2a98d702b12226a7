namespace LBM;

/// <summary>
/// Inflow/freestream profiles for the LBM solver. Pure once fitted — no subprocess, no input file —
/// so it is exhaustively unit-testable.
/// </summary>
public sealed class LBMInflow
{
    public LBMInflowKind Kind { get; private set; }
    public double ReferenceSpeed { get; private set; }
    public double ReferenceHeight { get; private set; }
    public double RoughnessLength { get; private set; }
    public IReadOnlyList<double> TableHeights { get; private set; } = Array.Empty<double>();
    public IReadOnlyList<double> TableSpeeds { get; private set; } = Array.Empty<double>();

    private LBMInflow()
    {
    }

    /// <summary>Logarithmic wind profile u(z) = U_ref * ln((z+z0)/z0) / ln((z_ref+z0)/z0).</summary>
    public static LBMInflow LogLaw(double referenceSpeed, double referenceHeight, double roughnessLength) =>
        new()
        {
            Kind = LBMInflowKind.LogLaw,
            ReferenceSpeed = referenceSpeed,
            ReferenceHeight = referenceHeight,
            RoughnessLength = roughnessLength,
        };

    /// <summary>Constant freestream.</summary>
    public static LBMInflow Uniform(double speed) =>
        new() { Kind = LBMInflowKind.Uniform, ReferenceSpeed = speed };

    /// <summary>Piecewise-linear table: rows sorted by height, clamped at both ends, the highest row is
    /// the reference.</summary>
    public static LBMInflow Table(IReadOnlyList<double> heights, IReadOnlyList<double> speeds)
    {
        if (heights is null || speeds is null || heights.Count != speeds.Count || heights.Count < 2)
        {
            throw new ArgumentException("Inflow table needs matching height/speed lists with at least two rows.");
        }

        // Rows are sorted by height so that SpeedAt's interpolation can assume heights ascend;
        // equal heights keep their input order.
        var rows = heights.Zip(speeds).OrderBy(p => p.First).ToArray();
        return new LBMInflow
        {
            Kind = LBMInflowKind.Table,
            TableHeights = rows.Select(p => p.First).ToArray(),
            TableSpeeds = rows.Select(p => p.Second).ToArray(),
            ReferenceSpeed = rows[^1].Second,
            ReferenceHeight = rows[^1].First,
        };
    }

    /// <summary>Speed at height z (m); z &lt;= 0 clamps to the surface.</summary>
    public double SpeedAt(double z)
    {
        // At or below ground a sheared profile has no speed; only the uniform profile keeps its value.
        if (z <= 0d)
        {
            // Sheared profiles return 0 at or below ground, which also keeps the log-law away from
            // ln of values at or below 1.
            return Kind == LBMInflowKind.Uniform ? ReferenceSpeed : 0d;
        }

        switch (Kind)
        {
            case LBMInflowKind.Uniform:
                return ReferenceSpeed;
            case LBMInflowKind.LogLaw:
            {
                double z0 = RoughnessLength;
                // With U_ref = 10, z_ref = 10, z0 = 0.1, u(10) = 10 and u(1) ≈ 10 * ln(11) /
                // ln(101) ≈ 5.2.
                return ReferenceSpeed * Math.Log((z + z0) / z0) / Math.Log((ReferenceHeight + z0) / z0);
            }
            case LBMInflowKind.Table:
            {
                var heights = TableHeights;
                var speeds = TableSpeeds;
                // Below the lowest row the speed is held at the first row's value, not
                // extrapolated toward zero.
                if (z <= heights[0])
                {
                    return speeds[0];
                }

                if (z >= heights[^1])
                {
                    return speeds[^1];
                }

                for (int i = 1; i < heights.Count; i++)
                {
                    if (z <= heights[i])
                    {
                        // Linear interpolation between rows i-1 and i: with heights 10 and 20,
                        // speeds 4 and 8, z = 15 gives 6.
                        double frac = (z - heights[i - 1]) / (heights[i] - heights[i - 1]);
                        return speeds[i - 1] + (frac * (speeds[i] - speeds[i - 1]));
                    }
                }

                // This is reached only if z is NaN, since the clamps above cover every ordered
                // value.
                return speeds[^1];
            }
            default:
                throw new InvalidOperationException($"Unknown inflow kind {Kind}.");
        }
    }

    /// <summary>Rejects non-physical fits (zero/negative speed).</summary>
    public void Validate()
    {
        // Validate is not run by the factories, so callers must call it themselves before a
        // log-law or uniform profile is used.
        if (ReferenceSpeed <= 0)
        {
            throw new ArgumentException("Inflow reference speed must be positive.");
        }

        if (Kind == LBMInflowKind.LogLaw && (ReferenceHeight <= 0 || RoughnessLength <= 0))
        {
            throw new ArgumentException("Log-law inflow needs positive reference height and roughness length.");
        }

        if (Kind == LBMInflowKind.Table && TableHeights.Count < 2)
        {
            throw new ArgumentException("Inflow table needs at least two rows.");
        }
    }
}
