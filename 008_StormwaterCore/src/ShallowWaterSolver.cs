namespace Stormwater.Core;

/// <summary>Progress of a running solve, reported through <see cref="ShallowWaterSolver.Run"/>.</summary>
public sealed record SolverProgress(
    double SimulatedSeconds, double TotalSeconds, int Steps, double MaxDepthM, double WetFraction);

/// <summary>A two-dimensional depth-averaged flow solve: connected pools of stormwater carried 
/// downhill over a real terrain, one explicit step at a time.</summary>
/// <remarks><para>
/// Each step is the same cycle: rainfall is added (less its losses), the discharge through every
/// cell face is updated from the water-surface gradient with semi-implicit Manning friction, each
/// cell's outgoing discharge is limited to the water it holds, and the depths change by the flux
/// imbalance.
/// </para></remarks>
public sealed class ShallowWaterSolver
{
    /// <summary>Standard gravity, m/s².</summary>
    const double G = 9.80665;

    readonly Dem _dem;
    readonly SurfaceGrid _surface;
    readonly Hyetograph _storm;
    readonly SolverSettings _settings;
    readonly double[] _rainMultiplier;
    /// <summary>Width and height of the terrain grid, in cells.</summary>
    readonly int _w, _h;
    readonly double _dx, _cellArea;
    /// <summary>Water depth in each terrain cell, m.</summary>
    readonly double[] _depth;
    /// <summary>Discharge per unit width through each face, m²/s: <c>_qx</c> over the (w + 1) × h
    /// vertical faces, <c>_qy</c> over the w × (h + 1) horizontal ones, both row by row.</summary>
    readonly double[] _qx, _qy;
    readonly double[] _cumulativeRain;
    /// <summary>What fraction of its full outflow request each cell's limiter actually granted
    /// in the current step — 1 when nothing tripped.</summary>
    readonly double[] _outScale;
    /// <summary><see cref="BoundaryMode.Open"/>'s interior boundary faces: those between an active
    /// cell and an invalid one. Found once here rather than re-scanned each step.</summary>
    readonly (bool IsHoriz, int Edge, int Sign)[] _leakFaces;
    double _rainVolume, _lossVolume, _outflowVolume, _initialVolume;

    /// <param name="roofRouting">Extra rain factors per cell: each listed cell receives its rain
    /// multiplied by one plus its factor.</param>
    public ShallowWaterSolver(Dem dem, SurfaceGrid surface, Hyetograph storm,
        SolverSettings? settings = null, RoofRouting? roofRouting = null)
    {
        _dem = dem ?? throw new ArgumentNullException(nameof(dem));
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _storm = storm ?? throw new ArgumentNullException(nameof(storm));
        _settings = settings ?? new SolverSettings();
        if (surface.CellCount != dem.CellCount)
            throw new ArgumentException(
                $"Surface grid and DEM must have the same cell count.", nameof(surface));

        _w = dem.Width;
        _h = dem.Height;
        _dx = dem.CellSize;
        _cellArea = dem.CellArea;
        _depth = new double[dem.CellCount];
        _qx = new double[(_w + 1) * _h];
        _qy = new double[_w * (_h + 1)];
        _cumulativeRain = new double[dem.CellCount];
        _outScale = new double[dem.CellCount];
        _leakFaces = FindLeakFaces(dem);

        _rainMultiplier = new double[dem.CellCount];
        Array.Fill(_rainMultiplier, 1.0);
        if (roofRouting != null)
            for (int k = 0; k < roofRouting.Cells.Length; k++)
                _rainMultiplier[roofRouting.Cells[k]] += roofRouting.Factors[k];
    }

    /// <summary>Sets an initial water depth — the afternoon before, the tail of an earlier storm —
    /// instead of starting every cell dry. The mass balance accounts for it exactly.</summary>
    public void SeedDepths(IReadOnlyList<double> depths)
    {
        if (depths is null) throw new ArgumentNullException(nameof(depths));
        if (depths.Count != _depth.Length)
            throw new ArgumentException("Seed depths must match the DEM's cell count.", nameof(depths));
        _initialVolume = 0;
        for (int k = 0; k < _depth.Length; k++)
        {
            // Inactive cells and non-positive seeds start dry, so the initial volume only counts
            // water the solver will carry.
            double d = _dem.IsActive(k) && depths[k] > 0 ? depths[k] : 0;
            _depth[k] = d;
            _initialVolume += d * _cellArea;
        }
    }

    /// <summary>Runs the whole storm.</summary>
    public StormwaterResult Run(
        IProgress<SolverProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var maxDepth = new float[_dem.CellCount];
        var maxSpeed = new float[_dem.CellCount];
        var maxHazard = new float[_dem.CellCount];
        var speedNow = new float[_dem.CellCount];
        var snapshots = new List<StormwaterSnapshot>();

        double total = _settings.SimulationSeconds;
        double time = 0;
        int steps = 0;
        double nextSnapshot = 0;
        double lastProgress = 0;

        while (time < total)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (steps >= _settings.MaxSteps)
                throw new InvalidOperationException(
                    $"Solver exceeded {_settings.MaxSteps} steps at t = {time:0.#} s of {total:0.#} s. " +
                    "The timestep has collapsed — usually a cell size far below the terrain's own " +
                    "detail, or a Manning's n near zero.");

            double dt = TimeStep();
            // Shortens the last step so the run lands exactly on SimulationSeconds and never
            // overshoots it.
            if (time + dt > total) dt = total - time;
            Step(time, dt);
            time += dt;
            steps++;

            TrackPeaks(maxDepth, maxSpeed, maxHazard, speedNow);
            // The time >= total test makes sure the final state is always captured as a snapshot.
            if (time >= nextSnapshot || time >= total)
            {
                // speedNow is reused each step, so the snapshot takes a clone of it.
                snapshots.Add(new StormwaterSnapshot(time, DepthSnapshot(), (float[])speedNow.Clone()));
                nextSnapshot += _settings.OutputIntervalSeconds;
            }

            if (progress is not null && time >= lastProgress)
            {
                progress.Report(new SolverProgress(
                    time, total, steps, Max(maxDepth), WetFraction()));
                // Reports at most about 200 times per run and never more often than once per
                // simulated second.
                lastProgress = time + Math.Max(1.0, total / 200.0);
            }
        }

        double stored = StoredVolume();
        var balance = new MassBalance(_rainVolume, _lossVolume, _outflowVolume, stored, _initialVolume);
        return new StormwaterResult(_dem, _storm, _settings, maxDepth, maxSpeed, maxHazard,
            DepthSnapshot(), speedNow, snapshots, balance, steps, time);
    }

    // ---- time stepping -----------------------------------------------------------------

    double TimeStep()
    {
        double maxDepth = 0;
        for (int k = 0; k < _depth.Length; k++)
            if (_depth[k] > maxDepth) maxDepth = _depth[k];
        // When every cell is at or below MinDepth there is no wave to resolve, so the largest
        // allowed step is taken.
        if (maxDepth <= _settings.MinDepth)
            return _settings.MaxTimeStep;
        // CFL limit on the gravity-wave speed sqrt(g·h): with Cfl 0.7, dx 2 m and a deepest cell
        // of 0.5 m, dt = 0.7 × 2 / sqrt(9.80665 × 0.5) ≈ 0.63 s.
        double dt = _settings.Cfl * _dx / Math.Sqrt(G * maxDepth);
        return Math.Clamp(dt, _settings.MinTimeStep, _settings.MaxTimeStep);
    }

    /// <summary>
    /// The order is required: fluxes are limited against depths that already hold this step's rain,
    /// and depths change only after every face has its final, limited flux.
    /// </summary>
    void Step(double time, double dt)
    {
        AddRainfall(time, dt);
        ComputeFluxes(dt);
        LimitOutflow(dt);
        UpdateDepths(dt);
    }

    /// <summary>Adds the hyetograph to every active cell's depth. Where a cell has SCS storage,
    /// only the runoff increment of its cumulative rainfall becomes depth; elsewhere the rainfall
    /// is scaled by the cell's runoff coefficient. The held-back rain is reported as a loss; the
    /// cell's extra routed rain is added in full.</summary>
    void AddRainfall(double time, double dt)
    {
        double step = _storm.DepthBetween(time, time + dt);
        if (step <= 0) return;
        double rainVolume = 0, lossVolume = 0;
        for (int k = 0; k < _depth.Length; k++)
        {
            if (!_dem.IsActive(k)) continue;

            double baseApplied = step;
            // Extra routed rain, e.g. multiplier 1.5 gives half a step more. It counts in the rain
            // volume but never in the loss, because it reaches the depth in full.
            double extraApplied = step * (_rainMultiplier[k] - 1.0);
            double rainApplied = baseApplied + extraApplied;
            rainVolume += rainApplied * _cellArea;

            double runoff;
            double storage = _surface.StorageS[k];
            if (storage > 0)
            {
                // The SCS curve works on cumulative rain, so this step's runoff is the difference
                // of two cumulative values. Only the base rain counts toward it; routed extra rain
                // bypasses the curve.
                double previous = _cumulativeRain[k];
                double cumulative = previous + baseApplied;
                _cumulativeRain[k] = cumulative;
                runoff = ScsRunoff(cumulative, storage, _surface.InitialAbstraction[k])
                       - ScsRunoff(previous, storage, _surface.InitialAbstraction[k]);
            }
            else
            {
                _cumulativeRain[k] += baseApplied;
                runoff = baseApplied * _surface.RunoffCoefficient[k];
            }
            // Guards against a runoff coefficient above one or below zero and against rounding, so
            // the loss never exceeds the base rain applied.
            if (runoff < 0) runoff = 0;
            // Loss is base rain less runoff; adding both to the balance keeps rain = loss + water
            // added.
            lossVolume += (baseApplied - runoff) * _cellArea;
            _depth[k] += runoff + extraApplied;
        }
        _rainVolume += rainVolume;
        _lossVolume += lossVolume;
    }

    /// <summary>SCS event runoff from a cumulative rainfall over an initial abstraction and a
    /// storage: Q = (P − Ia)² / (P − Ia + S) for P &gt; Ia, else 0. All in metres.</summary>
    static double ScsRunoff(double rainfall, double storage, double initialAbstraction)
    {
        double excess = rainfall - initialAbstraction;
        if (excess <= 0) return 0;
        // Example: P 60 mm, Ia 10 mm, S 50 mm gives 50² / 100 = 25 mm of runoff.
        return excess * excess / (excess + storage);
    }

    /// <summary>The flux through every face. Each face is independent of the others within this
    /// step, which is what makes the loop parallel.</summary>
    void ComputeFluxes(double dt)
    {
        double minDepth = _settings.MinDepth;
        bool open = _settings.Boundary == BoundaryMode.Open;

        // Vertical faces: face (row, col) lies between terrain cells (row, col - 1) and
        // (row, col); the first and last face of each row are the domain edges.
        Parallel.For(0, _h, row =>
        {
            for (int col = 0; col <= _w; col++)
            {
                int face = row * (_w + 1) + col;
                int left = col > 0 ? row * _w + (col - 1) : -1;
                int right = col < _w ? row * _w + col : -1;
                int leftInner = col > 1 ? row * _w + (col - 2) : -1;
                int rightInner = col < _w - 1 ? row * _w + (col + 1) : -1;
                _qx[face] = Flux(_qx[face], left, right, leftInner, rightInner, dt, minDepth, open);
            }
        });

        Parallel.For(0, _h + 1, row =>
        {
            for (int col = 0; col < _w; col++)
            {
                int face = row * _w + col;
                int below = row > 0 ? (row - 1) * _w + col : -1;
                int above = row < _h ? row * _w + col : -1;
                int belowInner = row > 1 ? (row - 2) * _w + col : -1;
                int aboveInner = row < _h - 1 ? (row + 1) * _w + col : -1;
                _qy[face] = Flux(_qy[face], below, above, belowInner, aboveInner, dt, minDepth, open);
            }
        });
    }

    /// <summary>The local-inertia discharge with semi-implicit Manning friction, applied to one
    /// face. <paramref name="a"/> and <paramref name="b"/> are the terrain cells either side, −1
    /// past the domain's edge.</summary>
    double Flux(double previous, int a, int b, int aInner, int bInner,
        double dt, double minDepth, bool open)
    {
        bool inA = a >= 0 && _dem.IsActive(a);
        bool inB = b >= 0 && _dem.IsActive(b);

        // A blocked cell on either side stops all flow through the face.
        if (a >= 0 && _dem.Valid[a] && _dem.Blocked[a]) return 0;
        if (b >= 0 && _dem.Valid[b] && _dem.Blocked[b]) return 0;

        if (!inA && !inB)
            return 0;

        bool westEdge = false, eastEdge = false;
        double bedA, bedB, surfaceA, surfaceB;
        if (inA && inB)
        {
            bedA = _dem.Z[a]; bedB = _dem.Z[b];
            surfaceA = bedA + _depth[a];
            surfaceB = bedB + _depth[b];
        }
        else if (inA)
        {
            if (!open) return 0; // no flow across a closed domain edge
            bedA = _dem.Z[a];
            bedB = ExtrapolateBed(a, aInner);
            surfaceA = bedA + _depth[a];
            // An extrapolated boundary cell: the same depth against a bed that continues the
            // slope — anything drained off simply leaves the grid.
            surfaceB = bedB + _depth[a];
            westEdge = true;
        }
        else
        {
            if (!open) return 0;
            bedB = _dem.Z[b];
            bedA = ExtrapolateBed(b, bInner);
            surfaceB = bedB + _depth[b];
            surfaceA = bedA + _depth[b];
            eastEdge = true;
        }

        double surfaceHigh = Math.Max(surfaceA, surfaceB);
        // The higher of the two beds sets the face's flow depth: water flows through a face only
        // above its higher side.
        double surfaceLow = Math.Max(bedA, bedB);
        double depth = surfaceHigh - surfaceLow;
        if (depth <= minDepth) return 0;

        // Free-surface gradient over the face.
        double gradient = (surfaceB - surfaceA) / _dx;
        double n = inA && inB ? 0.5 * (_surface.ManningN[a] + _surface.ManningN[b])
                  : inA ? _surface.ManningN[a] : _surface.ManningN[b];
        // Friction uses the previous discharge and is divided out, not subtracted, so it can slow
        // the flow but never reverse it, even with large dt. Example: depth^(7/3) = depth² ·
        // cbrt(depth).
        double friction = 1.0 + G * dt * n * n * Math.Abs(previous) / (depth * depth * Math.Cbrt(depth));
        double qx = (previous - G * depth * dt * gradient) / friction;

        // A boundary valve: water only leaves across an open edge, it is never pulled in.
        if (westEdge && qx < 0) qx = 0;
        if (eastEdge && qx > 0) qx = 0;
        return qx;
    }

    /// <summary>A boundary cell's bed, extrapolated straight from the cell inward of it —
    /// flat when there is no inner cell or it is inactive.</summary>
    double ExtrapolateBed(int edge, int inner)
    {
        double bed = _dem.Z[edge];
        // Linear extrapolation: with an edge bed of 10 m and an inner bed of 11 m, the ghost bed
        // is 9 m, which keeps the downhill slope running off the grid.
        return inner >= 0 && _dem.IsActive(inner) ? bed + (bed - _dem.Z[inner]) : bed;
    }

    /// <summary>Scales every outgoing flux down so no cell gives up more water than it has — a
    /// per-cell guard against a negative depth. The first pass finds each cell's factor from its
    /// own outgoing requests; the next two apply it to each face's giving cell.</summary>
    void LimitOutflow(double dt)
    {
        Parallel.For(0, _h, row =>
        {
            for (int col = 0; col < _w; col++)
            {
                int k = row * _w + col;
                // Inactive cells get factor 1 so faces whose giver is inactive keep their flux
                // unchanged.
                if (!_dem.IsActive(k)) { _outScale[k] = 1; continue; }

                double west = _qx[row * (_w + 1) + col];
                double east = _qx[row * (_w + 1) + col + 1];
                double south = _qy[row * _w + col];
                double north = _qy[(row + 1) * _w + col];

                double request = 0;
                if (west < 0) request += -west;
                if (east > 0) request += east;
                if (south < 0) request += -south;
                if (north > 0) request += north;

                double stored = _depth[k] * _cellArea;
                double outflow = request * _dx * dt;
                // Example: a cell holding 0.2 m³ asked to give 0.5 m³ gets a factor of 0.4. The
                // outflow > 0 test avoids dividing by zero on a dry cell with no request.
                _outScale[k] = outflow > stored && outflow > 0 ? Math.Max(0, stored / outflow) : 1;
            }
        });

        Parallel.For(0, _h, row =>
        {
            for (int col = 0; col <= _w; col++)
            {
                int face = row * (_w + 1) + col;
                double flux = _qx[face];
                if (flux == 0) continue;
                // A face's giver is the cell upstream of its flux. Past the grid's edge there is
                // no giver, so inflow from outside is left unscaled; Flux never creates such
                // inflow.
                int giver = flux > 0 ? (col > 0 ? row * _w + (col - 1) : -1) : (col < _w ? row * _w + col : -1);
                if (giver >= 0) _qx[face] = flux * _outScale[giver];
            }
        });

        Parallel.For(0, _h + 1, row =>
        {
            for (int col = 0; col < _w; col++)
            {
                int face = row * _w + col;
                double flux = _qy[face];
                if (flux == 0) continue;
                int giver = flux > 0 ? (row > 0 ? (row - 1) * _w + col : -1) : (row < _h ? row * _w + col : -1);
                if (giver >= 0) _qy[face] = flux * _outScale[giver];
            }
        });
    }

    void UpdateDepths(double dt)
    {
        double factor = dt / _dx;
        double outflow = 0;
        var lockObject = new object();
        // Each thread keeps its own edge-outflow sum and merges it under the lock once, so the
        // shared total is never raced.
        Parallel.For(0, _h, () => 0.0, (row, _, localOutflow) =>
        {
            for (int col = 0; col < _w; col++)
            {
                int k = row * _w + col;
                if (!_dem.IsActive(k)) continue;
                double west = _qx[row * (_w + 1) + col];
                double east = _qx[row * (_w + 1) + col + 1];
                double south = _qy[row * _w + col];
                double north = _qy[(row + 1) * _w + col];
                double depth = _depth[k] + factor * (west - east + south - north);
                // Clamping at zero is the final guard. The limiter should already keep the depth
                // non-negative, and any clamped deficit shows up in the residual.
                _depth[k] = depth > 0 ? depth : 0;

                // Only faces on the grid's outer edge count here; interior faces next to invalid
                // cells are counted by InteriorLoss.
                if (col == 0 && west < 0) localOutflow += -west * dt * _dx;
                if (col == _w - 1 && east > 0) localOutflow += east * dt * _dx;
                if (row == 0 && south < 0) localOutflow += -south * dt * _dx;
                if (row == _h - 1 && north > 0) localOutflow += north * dt * _dx;
            }
            return localOutflow;
        }, localOutflow => { lock (lockObject) outflow += localOutflow; });
        _outflowVolume += outflow;
        _outflowVolume += InteriorLoss(dt);
    }

    /// <summary>
    /// Volume leaving this step across an <see cref="BoundaryMode.Open"/> boundary.
    /// </summary>
    double InteriorLoss(double dt)
    {
        if (_settings.Boundary != BoundaryMode.Open || _leakFaces.Length == 0) return 0;
        double loss = 0;
        double perMetre = dt * _dx;
        foreach ((bool isHoriz, int edge, int sign) in _leakFaces)
        {
            double flux = isHoriz ? _qy[edge] : _qx[edge];
            // Sign +1 means positive flux leaves the active cell, and -1 means negative flux
            // leaves it.
            double outward = sign > 0 ? flux : -flux;
            if (outward > 0) loss += outward * perMetre;
        }
        return loss;
    }

    /// <summary>Interior boundary faces: those connecting an active cell to an invalid one, with
    /// the sign of the outward direction.</summary>
    static (bool IsHoriz, int Edge, int Sign)[] FindLeakFaces(Dem dem)
    {
        var faces = new List<(bool, int, int)>();
        int w = dem.Width, h = dem.Height;
        for (int row = 0; row < h; row++)
            for (int col = 0; col < w; col++)
            {
                int k = row * w + col;
                if (col > 0)
                {
                    int o = k - 1; // west neighbour
                    int edge = row * (w + 1) + col; // the cell's west face
                    // The active side decides the sign: if the west cell is active and this cell
                    // is invalid, water leaves in the positive direction.
                    if (dem.IsActive(o) && !dem.Valid[k]) faces.Add((false, edge, +1));
                    else if (dem.IsActive(k) && !dem.Valid[o]) faces.Add((false, edge, -1));
                }
                if (row > 0)
                {
                    int o = k - w; // neighbour in row - 1
                    int edge = row * w + col; // the face shared with it
                    if (dem.IsActive(o) && !dem.Valid[k]) faces.Add((true, edge, +1));
                    else if (dem.IsActive(k) && !dem.Valid[o]) faces.Add((true, edge, -1));
                }
            }
        return faces.ToArray();
    }

    // ---- readout -----------------------------------------------------------------------

    (double U, double V, double Speed) Velocity(int col, int row)
    {
        int k = row * _w + col;
        double depth = _depth[k];
        if (depth <= _settings.MinDepth) return (0, 0, 0);
        // Cell velocity is the mean of its two face discharges divided by depth. Cells at or below
        // MinDepth report zero speed to avoid dividing by near-zero depth.
        double u = 0.5 * (_qx[row * (_w + 1) + col] + _qx[row * (_w + 1) + col + 1]) / depth;
        double v = 0.5 * (_qy[row * _w + col] + _qy[(row + 1) * _w + col]) / depth;
        return (u, v, Math.Sqrt(u * u + v * v));
    }

    void TrackPeaks(float[] maxDepth, float[] maxSpeed, float[] maxHazard, float[] speedNow)
    {
        double debris = _settings.DebrisFactor;
        Parallel.For(0, _h, row =>
        {
            for (int col = 0; col < _w; col++)
            {
                int k = row * _w + col;
                if (!_dem.IsActive(k)) continue;
                double depth = _depth[k];
                // Each row writes only its own cells, so the peak arrays need no locking in this
                // parallel loop.
                if (depth > maxDepth[k]) maxDepth[k] = (float)depth;
                double speed = Velocity(col, row).Speed;
                speedNow[k] = (float)speed;
                if (speed > maxSpeed[k]) maxSpeed[k] = (float)speed;
                // Hazard is depth × (speed + 0.5) + DebrisFactor. Example: 0.4 m at 1.5 m/s with a
                // debris factor of 0.5 gives 0.4 × 2 + 0.5 = 1.3.
                double hazard = depth * (speed + 0.5) + debris;
                if (hazard > maxHazard[k]) maxHazard[k] = (float)hazard;
            }
        });
    }

    float[] DepthSnapshot()
    {
        var snapshot = new float[_depth.Length];
        for (int k = 0; k < _depth.Length; k++)
            snapshot[k] = (float)_depth[k];
        return snapshot;
    }

    double StoredVolume()
    {
        double volume = 0;
        for (int k = 0; k < _depth.Length; k++)
            if (_dem.IsActive(k)) volume += _depth[k] * _cellArea;
        return volume;
    }

    double WetFraction()
    {
        int wet = 0, active = 0;
        for (int k = 0; k < _depth.Length; k++)
        {
            if (!_dem.IsActive(k)) continue;
            active++;
            if (_depth[k] > _settings.MinDepth) wet++;
        }
        return active == 0 ? 0 : (double)wet / active;
    }

    static float Max(float[] values)
    {
        float m = 0;
        foreach (float v in values) if (v > m) m = v;
        return m;
    }
}
