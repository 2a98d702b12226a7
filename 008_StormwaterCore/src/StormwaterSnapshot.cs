namespace Stormwater.Core;

/// <summary>The solver's state at one moment — depth and speed in every terrain cell (zero depth
/// where dry).</summary>
public sealed class StormwaterSnapshot
{
    public StormwaterSnapshot(double timeSeconds, float[] depthM, float[] speedMs)
    {
        TimeSeconds = timeSeconds;
        DepthM = depthM;
        SpeedMs = speedMs;
    }

    public double TimeSeconds { get; }
    public float[] DepthM { get; }
    public float[] SpeedMs { get; }
}

/// <summary>Where the storm's water went. <see cref="ResidualM3"/> should sit within
/// floating-point noise of zero — it summarises the numbers, never adjusts them.</summary>
public sealed class MassBalance
{
    public MassBalance(double rainVolumeM3, double lossVolumeM3, double outflowVolumeM3,
        double storedVolumeM3, double initialVolumeM3 = 0)
    {
        RainVolumeM3 = rainVolumeM3;
        LossVolumeM3 = lossVolumeM3;
        OutflowVolumeM3 = outflowVolumeM3;
        StoredVolumeM3 = storedVolumeM3;
        InitialVolumeM3 = initialVolumeM3;
    }

    public double RainVolumeM3 { get; }

    /// <summary>Water already on the ground when the run started — seeded, not rained — so its own
    /// share balances against the outputs too.</summary>
    public double InitialVolumeM3 { get; }

    /// <summary>Rain held back by the runoff calculation that never reached the solver's
    /// depths.</summary>
    public double LossVolumeM3 { get; }

    public double OutflowVolumeM3 { get; }
    public double StoredVolumeM3 { get; }
    /// <summary>
    /// Rain plus seeded water must equal loss, outflow and what is still stored; anything left over
    /// is numerical error or depth lost to clamping.
    /// </summary>
    public double ResidualM3 => RainVolumeM3 + InitialVolumeM3 - LossVolumeM3 - OutflowVolumeM3 - StoredVolumeM3;

    /// <summary>The residual as a fraction of supplied water (rain plus the seeded depths).</summary>
    public double RelativeError
        => RainVolumeM3 + InitialVolumeM3 > 0 ? Math.Abs(ResidualM3) / (RainVolumeM3 + InitialVolumeM3) : 0;

    public override string ToString()
        => $"rain {RainVolumeM3:0.###} m³ + initial {InitialVolumeM3:0.###} = loss {LossVolumeM3:0.###} " +
           $"+ outflow {OutflowVolumeM3:0.###} + stored {StoredVolumeM3:0.###} " +
           $"(residual {ResidualM3:0.###e+00} m³, {RelativeError:0.##e+00} relative)";
}

/// <summary>A finished storm: the flood's envelope (the deepest, fastest, and most hazardous each
/// cell ever saw), its final state, and timestamped snapshots along the way.</summary>
public sealed class StormwaterResult
{
    TerrainAnalysis? _terrain;

    public StormwaterResult(Dem dem, Hyetograph storm, SolverSettings settings,
        float[] maxDepthM, float[] maxSpeedMs, float[] maxHazard,
        float[] finalDepthM, float[] finalSpeedMs,
        IReadOnlyList<StormwaterSnapshot> snapshots, MassBalance massBalance,
        int steps, double simulatedSeconds)
    {
        Dem = dem;
        Storm = storm;
        Settings = settings;
        MaxDepthM = maxDepthM;
        MaxSpeedMs = maxSpeedMs;
        MaxHazard = maxHazard;
        FinalDepthM = finalDepthM;
        FinalSpeedMs = finalSpeedMs;
        Snapshots = snapshots;
        MassBalance = massBalance;
        Steps = steps;
        SimulatedSeconds = simulatedSeconds;
    }

    public Dem Dem { get; }
    public Hyetograph Storm { get; }
    public SolverSettings Settings { get; }
    public float[] MaxDepthM { get; }
    public float[] MaxSpeedMs { get; }
    public float[] MaxHazard { get; }
    public float[] FinalDepthM { get; }
    public float[] FinalSpeedMs { get; }
    public IReadOnlyList<StormwaterSnapshot> Snapshots { get; }
    public MassBalance MassBalance { get; }
    public int Steps { get; }
    public double SimulatedSeconds { get; }

    /// <summary>Terrain analysis for the same grid — derived on first use, so runs that never
    /// need it don't pay for it.</summary>
    public TerrainAnalysis Terrain => _terrain ??= TerrainAnalysis.Run(Dem, true);

    /// <summary>The snapshot nearest to a simulated time.</summary>
    public StormwaterSnapshot SnapshotAt(double seconds)
    {
        StormwaterSnapshot? best = null;
        double bestGap = double.PositiveInfinity;
        foreach (var snapshot in Snapshots)
        {
            double gap = Math.Abs(snapshot.TimeSeconds - seconds);
            // The negated >= test also replaces the current best when the gap is NaN. With no
            // snapshots the method returns null despite its non-null return type.
            if (!(gap >= bestGap)) { bestGap = gap; best = snapshot; }
        }
        return best!;
    }

    public double PeakDepthM => Max(MaxDepthM);
    public double PeakSpeedMs => Max(MaxSpeedMs);

    /// <summary>Fraction of the terrain grid's active cells that ever saw above a depth threshold.</summary>
    public double FractionDeeperThan(double depthM)
    {
        int wet = 0, active = 0;
        for (int k = 0; k < MaxDepthM.Length; k++)
        {
            if (!Dem.IsActive(k)) continue;
            active++;
            if (MaxDepthM[k] > depthM) wet++;
        }
        return active == 0 ? 0 : (double)wet / active;
    }

    static double Max(float[] values)
    {
        // Starts at 0, so an all-negative or empty array reports 0.
        double m = 0;
        foreach (float v in values) if (v > m) m = v;
        return m;
    }
}
