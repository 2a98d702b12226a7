/*
 * Turns a world-space context mesh and wind inputs into an LBM solver case on disk and, if asked,
 * starts the solver. Execute calls DeriveCase to get a wind frame, a rotated copy of the mesh, and
 * the domain and probe settings. It then adds inflow, timing and vegetation, and estimates the
 * cell count, stopping there unless a case is to be prepared. Preparation writes the STLs,
 * metadata and case settings into the working directory, or into one member directory per ensemble
 * run. It then resolves a container or native runtime, writes a launch script and optionally opens
 * it. ComputeDomainBox reuses DeriveCase to map the same domain back to world space for a preview.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.Geometry;
using GUI;

namespace LBM;

/// <summary>A case prepared for one of the LBM solvers.</summary>
public sealed class LBMCaseHandle
{
    /// <summary>The solver case directory the case was written to.</summary>
    public string CaseDirectory { get; init; } = "";

    /// <summary>Working directory the case was prepared under.</summary>
    public string WorkingDirectory { get; init; } = "";

    /// <summary>Case name / leaf directory name.</summary>
    public string CaseName { get; init; } = "";

    /// <summary>Root directory of the named case.</summary>
    public string CaseRoot { get; init; } = "";

    /// <summary>Which solver consumes this case.</summary>
    public LBMEngineKind Engine { get; init; }

    /// <summary>The engine settings this case was derived under.</summary>
    public object? Settings { get; init; }

    /// <summary>Vegetation porous volumes derived under these settings.</summary>
    internal IReadOnlyList<LBMVegetationSource> Vegetation { get; init; } = System.Array.Empty<LBMVegetationSource>();

    /// <summary>Reference velocity and height (Uref at Zref).</summary>
    public double ReferenceSpeed { get; init; }
    public double ReferenceHeight { get; init; }

    /// <summary>The <c>Z0</c> roughness length this case was written with.</summary>
    public double RoughnessLength { get; init; }

    /// <summary>The inflow direction the case was built with.</summary>
    public Vector3d FlowDirection { get; init; }

    /// <summary>The context geometry the case was built from.</summary>
    public Mesh? Context { get; init; }

    /// <summary>The wind domain override the case was built with, or null.</summary>
    public WindDomainOverride? Domain { get; init; }

    /// <summary>True once the case files are on disk.</summary>
    public bool Written { get; set; }

    public override string ToString() => CaseDirectory;
}

/// <summary>One vegetation porous volume headed for the solver: a mesh and its resistance.</summary>
internal sealed class LBMVegetationSource
{
    public LBMVegetationSource(Mesh mesh, double dragPerMeter) { Mesh = mesh; DragPerMeter = dragPerMeter; }

    public Mesh Mesh { get; }

    public double DragPerMeter { get; }
}

/// <summary>
/// Derives a wind-aligned case frame from a flow direction, converts the world-space geometry into it,
/// sets the domain and log-law inflow, writes the case (optionally as a perturbed-inflow ensemble), and
/// optionally launches the solver.
/// </summary>
internal static class LBMCaseRunner
{
    /// <summary>
    /// Used as the file name only when the vegetation list passed to Execute has exactly one entry;
    /// longer lists get numbered names.
    /// </summary>
    public const string VegetationStlFileName = "vegetation.stl";

    public static string DefaultWorkingDirectory => LBMCasePaths.DefaultRootDirectory;

    /// <summary>
    /// Deletes a results/DONE.txt marker left in the case directory, so the marker only reappears
    /// once a new run writes it; an IOException is swallowed and preparation carries on.
    /// </summary>
    private static void DeleteStaleDone(string caseDir)
    {
        try
        {
            string marker = Path.Combine(caseDir, "results", "DONE.txt");
            if (File.Exists(marker)) { File.Delete(marker); }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>World → case-frame transform for the geometry mesh: translate the centre to the origin and the
    /// ground to z=0, after rotating about the vertical axis by RotationRadians.</summary>
    private static Transform WorldToCaseTransform(LBMWindFrame frame)
    {
        // Rhino applies the right-hand factor first. The rotation turns the mesh about a vertical
        // axis through the plan centre, which leaves that centre in place. The translation then
        // moves the centre exactly to the origin and GroundZ to z=0.
        return Transform.Translation(-frame.CenterX, -frame.CenterY, -frame.GroundZ)
             * Transform.Rotation(frame.RotationRadians, Vector3d.ZAxis, new Point3d(frame.CenterX, frame.CenterY, 0.0));
    }

    private static Mesh TransformToCaseFrame(Mesh worldMesh, LBMWindFrame frame)
    {
        // Works on a copy, so the caller's world mesh is left unchanged.
        Mesh m = worldMesh.DuplicateMesh();
        m.Transform(WorldToCaseTransform(frame));
        return m;
    }

    /// <summary>
    /// Convert + prepare a case; optionally launch the solver. Writes the geometry STL, vegetation STLs,
    /// case metadata and case settings (one directory per ensemble member when more than one run is
    /// requested), resolves the runtime, and writes a launch script.
    /// </summary>
    public static LBMCaseRunResult Execute(Mesh context, double uref, double zref, double z0,
                                           double flowDirX, double flowDirY, string workingDirectory,
                                           LBMRunSettings settings, bool prepareCase, bool launchSolver,
                                           WindDomainOverride? domain = null,
                                           IReadOnlyList<Point3d>? probePoints = null,
                                           IReadOnlyList<LBMVegetationSource>? vegetation = null,
                                           Action<string>? progress = null)
    {
        // Both checks throw before anything touches the disk; ComputeDomainBox returns null for
        // the same inputs instead.
        if (context is null || context.Faces.Count == 0) { throw new ArgumentException("Context geometry is empty."); }
        if (settings.GridSpacing <= 0.0) { throw new ArgumentException("Grid spacing must be positive."); }

        // A blank path falls back to the shared default root; otherwise surrounding whitespace is
        // trimmed.
        string workDir = string.IsNullOrWhiteSpace(workingDirectory) ? DefaultWorkingDirectory : workingDirectory.Trim();
        var result = new LBMCaseRunResult { CaseDirectory = workDir };

        LBMCaseSettings c = DeriveCase(context, flowDirX, flowDirY, settings, domain, probePoints,
            out LBMWindFrame frame, out Mesh caseMesh, out BoundingBox caseBox);

        // Log-law inflow; jitter is the ± degree spread applied to the inflow direction.
        c.Inflow = LBMInflow.LogLaw(uref, zref, z0);
        // A negative jitter setting is clamped to zero.
        c.InflowDirectionJitterDegrees = Math.Max(0.0, settings.InflowDirectionJitterDegrees);

        // Simulation length: zero-valued timing resolves automatically.
        var timing = LBMAutoTiming.Resolve(settings.WarmupSeconds, settings.AveragingSeconds, c.DomainMaxX - c.DomainMinX, uref);
        // The resolver gets the stream-wise domain length and uref alongside the two settings;
        // Item1 is taken as warm-up and Item2 as averaging.
        double warmup = timing.Item1, averaging = timing.Item2;
        c.WarmupSeconds = warmup;
        c.AveragingSeconds = averaging;
        // Gives about twenty probe samples over the averaging window, with a one-second floor: 600
        // s of averaging gives 30 s, and 10 s gives 1 s.
        c.ProbeIntervalSeconds = Math.Max(1.0, averaging / 20.0);

        // Vegetation: each region's case-frame STL sits next to geometry.stl with its porous volume.
        var vegMeshes = new List<Mesh>();
        if (vegetation is not null)
        {
            foreach (LBMVegetationSource source in vegetation)
            {
                // Null sources and meshes without faces are skipped and get neither a file nor a
                // region entry.
                if (source?.Mesh is null || source.Mesh.Faces.Count == 0) { continue; }
                // The single-file name depends on the list's total Count, which includes skipped
                // entries, while numbering follows vegMeshes.Count, so numbers stay gapless. For
                // example, three sources with the middle one empty give vegetation-01.stl and
                // vegetation-02.stl.
                string stlFile = vegetation.Count == 1
                    ? VegetationStlFileName
                    : string.Create(CultureInfo.InvariantCulture, $"vegetation-{vegMeshes.Count + 1:00}.stl");
                // Mesh and region are appended together, so vegMeshes[v] matches c.Vegetation[v]
                // when the files are written below.
                vegMeshes.Add(TransformToCaseFrame(source.Mesh, frame));
                c.Vegetation.Add(new LBMVegetationRegion(stlFile, source.DragPerMeter));
            }
        }

        // Repeats DeriveCase's resolution with the same inputs to obtain the probe count and the
        // flags that pick the note. 200000 is the per-layer probe cap also quoted in the message.
        LBMProbeSpacingResolution probeResolution = LBMAutoProbeSpacing.Resolve(
            settings.ProbeSpacing,
            c.GridSpacing,
            c.DomainMaxX - c.DomainMinX,
            c.DomainMaxY - c.DomainMinY,
            200000L);
        result.ProbeSpacing = probeResolution.Spacing;
        result.ProbeCount = probeResolution.ProbeCount;
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (probeResolution.WasAuto)
        {
            string how = probeResolution.CoarsenedForCount
                ? string.Format(inv, "(grid spacing {0:0.###} m, coarsened to keep the layer under {1:N0} probes)",
                    c.GridSpacing, 200000L)
                : "(one probe per lattice cell)";
            result.ProbeSpacingNote = string.Format(inv, "Probe Spacing is auto: {0:0.###} m {1}, {2:N0} probes.",
                probeResolution.Spacing, how, probeResolution.ProbeCount);
        }
        else if (probeResolution.FinerThanGrid)
        {
            result.ProbeSpacingNote = string.Format(inv,
                "Probe Spacing ({0:0.###} m) is finer than Grid Spacing ({1:0.###} m), so neighbouring probes interpolate inside the same lattice cells. The extra points smooth the picture without adding information - refine Grid Spacing to actually resolve more, or set Probe Spacing to 0 (auto).",
                probeResolution.Spacing, c.GridSpacing);
        }

        double dx = c.GridSpacing;
        // Multiplies the three domain extents measured in cells and truncates to long. For
        // example, 400 × 200 × 60 m at dx 2 gives 200 × 100 × 30 = 600,000, shown in the summary
        // as ~0.6M.
        result.CellEstimate = (long)(((c.DomainMaxX - c.DomainMinX) / dx) *
                                      ((c.DomainMaxY - c.DomainMinY) / dx) *
                                      ((c.DomainMaxZ - c.DomainMinZ) / dx));

        // Without preparation the result carries only the estimates and probe notes, and no
        // directory is created.
        if (!prepareCase) { result.Status = "Idle."; return result; }

        // An EnsembleRuns below one is treated as a single run.
        IReadOnlyList<LBMEnsembleMember> members = LBMEnsemble.Members(Math.Max(1, settings.EnsembleRuns));
        var memberDirs = new List<string>(members.Count);

        Directory.CreateDirectory(workDir);
        // Geometry and vegetation STLs always go to the working directory first, and ensemble
        // members copy them from there; vegetation index v pairs each mesh with its region's file
        // name.
        LBMStl.ExportBinary(Path.Combine(workDir, c.GeometryStlFileName), caseMesh);
        for (int v = 0; v < vegMeshes.Count; v++)
            LBMStl.ExportBinary(Path.Combine(workDir, c.Vegetation[v].StlFileName), vegMeshes[v]);
        // The top-level metadata records the unperturbed uref.
        LBMCaseMeta.FromFrame(frame, uref).Write(workDir);

        // A single run writes its settings straight into the working directory, using the inflow
        // set earlier.
        if (members.Count == 1)
        {
            LBMCaseXml.Write(c, workDir);
            DeleteStaleDone(workDir);
        }
        else
        {
            // One member case directory per perturbed inflow, each with its own copy of the geometry.
            foreach (LBMEnsembleMember member in members)
            {
                string memberDir = Path.Combine(workDir, member.DirectoryName);
                Directory.CreateDirectory(memberDir);
                File.Copy(Path.Combine(workDir, c.GeometryStlFileName), Path.Combine(memberDir, c.GeometryStlFileName), true);
                foreach (LBMVegetationRegion region in c.Vegetation)
                    File.Copy(Path.Combine(workDir, region.StlFileName), Path.Combine(memberDir, region.StlFileName), true);
                double memberSpeed = uref * member.SpeedFactor;
                // c is reused and overwritten for each member, so after the loop it holds the last
                // member's inflow and direction offset.
                c.Inflow = LBMInflow.LogLaw(memberSpeed, zref, z0);
                c.InflowDirectionOffsetDegrees = member.DirectionOffsetDegrees;
                LBMCaseXml.Write(c, memberDir);
                // Member metadata records the scaled speed rather than uref.
                LBMCaseMeta.FromFrame(frame, memberSpeed).Write(memberDir);
                DeleteStaleDone(memberDir);
                memberDirs.Add(memberDir);
            }

            var manifest = new List<string> { "# GalreDor LBM perturbed-inflow ensemble: one member case directory per line." };
            // Invariant culture writes decimals with '.' whatever the machine's locale; the joined
            // file ends with a newline.
            manifest.AddRange(members.Select(m => string.Create(inv,
                $"{m.DirectoryName} speed_factor={m.SpeedFactor} direction_offset_deg={m.DirectionOffsetDegrees}")));
            File.WriteAllText(Path.Combine(workDir, "eddy_lbm_ensemble.txt"), string.Join("\n", manifest) + "\n");
        }
        // Set as soon as the files exist, even if no runtime is found below.
        result.Prepared = true;

        bool useGpu = settings.UseGpu;
        string? gpuNote = null;
        // The GPU request is dropped on macOS before runtime resolution, so the resolver is asked
        // for a CPU run.
        if (useGpu && OperatingSystem.IsMacOS())
        {
            useGpu = false;
            gpuNote = "GPU is not available in macOS containers (no CUDA passthrough) — running the CPU (OpenMP) image instead.";
        }

        (LBMRuntimeKind Kind, string Command, string? Note)? probed = LBMGpuPreflight.ResolveForRun(
            settings.Runtime, useGpu, settings.Image, null, progress);

        string summary = $"~{(result.CellEstimate / 1e6).ToString("F1", inv)}M cells at dx={dx.ToString(inv)} m, " +
                         $"warmup {warmup.ToString("F0", inv)} s + averaging {averaging.ToString("F0", inv)} s" +
                         (members.Count > 1 ? $", {members.Count}-member ensemble" : "");

        // A null result means no usable runtime was found; the case stays prepared, but no launch
        // script is written.
        if (probed is not { } probe)
        {
            result.Status = settings.Runtime == LBMRuntimeKind.Native
                ? "Case prepared (" + summary + "), but no native OpenLB solver was found. " + LBMNativeSolver.NotInstalledHint()
                : "Case prepared (" + summary + "), but no runtime was found. Install Docker Desktop (or podman), or install the native solver (Install Engines → Install LBM) and set Runtime to Native — that path needs no container at all.";
            return result;
        }

        // Native runs always end up on CPU; the macOS note and this one are joined, with empty
        // entries dropped.
        if (probe.Kind == LBMRuntimeKind.Native && useGpu)
        {
            // The native (container-free) solver has no CUDA build.
            useGpu = false;
            gpuNote = string.Join("\n", new[]
            {
                gpuNote,
                "The native (container-free) solver is the CPU/OpenMP build — there is no native CUDA " +
                "build. Running on CPU. For a GPU run, install a container runtime and set Runtime to Auto/Docker/Podman."
            }.Where(n => !string.IsNullOrEmpty(n)));
        }

        if (useGpu)
        {
            progress?.Invoke($"GPU preflight: {probe.Kind} daemon…");
            // The daemon preflight runs only for a GPU request that survived both the macOS and
            // native checks.
            result.GpuPreflight = LBMGpuPreflight.Check(probe.Kind, probe.Command, 10000);
        }
        result.GpuRuntimeNote = string.Join("\n", new[] { gpuNote, probe.Note }.Where(n => !string.IsNullOrEmpty(n)));

        progress?.Invoke("Checking daemon CPUs…");

        // CPU-count sanity check: a container VM may be capped at fewer cores than the host has.
        int? daemonCpus = LBMContainerRuntime.TryGetDaemonCpus(probe.Kind, probe.Command, 10000);
        // The note appears only when the daemon offers fewer CPUs than the host and has either two
        // or fewer or at most half. On a 16-core host, 8 triggers it and 10 does not; on a 4-core
        // host, 2 does.
        if (daemonCpus is int dc && dc < Environment.ProcessorCount)
        {
            int localCpus = Environment.ProcessorCount;
            if (dc <= 2 || dc * 2 <= localCpus)
            {
                string fix = probe.Kind == LBMRuntimeKind.Podman
                    ? $"podman machine stop && podman machine set --cpus {localCpus} && podman machine start"
                    : "Docker Desktop → Settings → Resources → CPUs";
                result.DaemonCpuNote = $"The container daemon offers only {dc} CPU{(dc == 1 ? "" : "s")} while this " +
                                        $"machine has {localCpus} — the solver runs that many OpenMP " +
                                        $"threads and no more. Raise the VM allotment: {fix}";
            }
        }

        bool isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        // An ensemble gets one script covering every member directory, while a single run gets the
        // plain script for workDir. Both receive the daemon CPU count, which may be null.
        result.LaunchScriptPath = members.Count > 1
            ? LBMContainerRuntime.WriteEnsembleLaunchScript(probe.Kind, probe.Command, workDir, memberDirs,
                settings.Image, useGpu, isWindows, daemonCpus)
            : LBMContainerRuntime.WriteLaunchScript(probe.Kind, probe.Command, workDir,
                settings.Image, useGpu, isWindows, true, daemonCpus);

        if (!launchSolver)
        {
            result.Status = "Case prepared (" + summary + "). Launch script: " + result.LaunchScriptPath;
            return result;
        }

        progress?.Invoke($"Launching solver ({probe.Kind})…");

        // Success means only that starting the process did not throw; the solver's own outcome is
        // not awaited.
        if (TryLaunchScript(result.LaunchScriptPath!, out string launchError))
        {
            result.Launched = true;
            result.Status = $"Solver launched via {probe.Kind} ({summary}). " +
                            $"Snapshots land in {Path.Combine(workDir, "results")} while it runs — " +
                            "read them live with the LBM Field component (Refresh).";
        }
        else
        {
            result.Status = $"Case prepared ({summary}), but the launch failed: {launchError}. " +
                            $"Run manually: {result.LaunchScriptPath}";
        }

        return result;
    }

    // ----- Shared derivation ------------------------------------------------------------------------

    private static LBMCaseSettings DeriveCase(
        Mesh context, double flowDirX, double flowDirY,
        LBMRunSettings settings,
        WindDomainOverride? domain,
        IReadOnlyList<Point3d>? probePoints,
        out LBMWindFrame frame, out Mesh caseMesh, out BoundingBox caseBox)
    {
        var box = context.GetBoundingBox(true);

        // Ground = the exact box's bottom, else the geometry floor.
        double groundZ = domain?.ExactBox is { } g ? g.BoundingBox.Min.Z : box.Min.Z;

        // Rotate about the centre of the geometry's plan extent.
        frame = new LBMWindFrame(
            flowDirX,
            flowDirY,
            0.5 * (box.Min.X + box.Max.X),
            0.5 * (box.Min.Y + box.Max.Y),
            groundZ, 0.0, 0.0);
        caseMesh = context.DuplicateMesh();
        caseMesh.Transform(WorldToCaseTransform(frame));
        caseBox = caseMesh.GetBoundingBox(true);
        // After the transform the ground sits at z=0, so Max.Z is the height above ground. The
        // floor of one grid spacing keeps the margins non-zero for flat geometry.
        double buildingHeight = Math.Max(caseBox.Max.Z, settings.GridSpacing);

        // Each margin uses the override's metres when set, else a factor of the height. At 30 m
        // height with default factors that is 150 m upwind, 300 m downwind, 150 m each side and 90
        // m above the top. ProbeMinZ and ProbeMaxZ both take ProbeHeight, giving one horizontal
        // probe layer.
        var c = new LBMCaseSettings
        {
            GridSpacing = settings.GridSpacing,
            WarmupSeconds = settings.WarmupSeconds,
            AveragingSeconds = settings.AveragingSeconds,
            DomainMinX = caseBox.Min.X - (domain?.UpwindMeters ?? settings.UpstreamFactor * buildingHeight),
            DomainMaxX = caseBox.Max.X + (domain?.DownwindMeters ?? settings.DownstreamFactor * buildingHeight),
            DomainMinY = caseBox.Min.Y - (domain?.SideMeters ?? settings.SideFactor * buildingHeight),
            DomainMaxY = caseBox.Max.Y + (domain?.SideMeters ?? settings.SideFactor * buildingHeight),
            DomainMinZ = 0.0,
            DomainMaxZ = caseBox.Max.Z + (domain?.TopMeters ?? settings.TopFactor * buildingHeight),
            ProbeSpacing = settings.ProbeSpacing,
            ProbeMinZ = settings.ProbeHeight,
            ProbeMaxZ = settings.ProbeHeight,
        };

        // An exact box defines the domain: its corners mapped into the case frame.
        if (domain?.ExactBox is { } exact)
        {
            // The exact box replaces every margin-derived extent with the min/max of its eight
            // corners in the case frame. The floor is pinned at case z=0 rather than at the
            // corners' lowest z.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            foreach (Point3d corner in exact.GetCorners())
            {
                (double px, double py, double pz) = frame.WorldToCase(corner.X, corner.Y, corner.Z);
                minX = Math.Min(minX, px); maxX = Math.Max(maxX, px);
                minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
                maxZ = Math.Max(maxZ, pz);
            }
            c.DomainMinX = minX; c.DomainMaxX = maxX;
            c.DomainMinY = minY; c.DomainMaxY = maxY;
            c.DomainMinZ = 0.0; c.DomainMaxZ = maxZ;
        }

        // Overwrites the raw setting with the resolved spacing, so a value of zero (auto) becomes
        // a real distance before the probe extents use it.
        c.ProbeSpacing = LBMAutoProbeSpacing.Resolve(
            settings.ProbeSpacing, c.GridSpacing,
            c.DomainMaxX - c.DomainMinX, c.DomainMaxY - c.DomainMinY, 200000L).Spacing;
        // Probe extents are inset one spacing from each face but never cross the midpoint. For X
        // from 0 to 3 with spacing 2, min is min(2, 1.5) and max is max(1, 1.5), so both are 1.5.
        c.ProbeMinX = Math.Min(c.DomainMinX + c.ProbeSpacing, 0.5 * (c.DomainMinX + c.DomainMaxX));
        c.ProbeMaxX = Math.Max(c.DomainMaxX - c.ProbeSpacing, 0.5 * (c.DomainMinX + c.DomainMaxX));
        c.ProbeMinY = Math.Min(c.DomainMinY + c.ProbeSpacing, 0.5 * (c.DomainMinY + c.DomainMaxY));
        c.ProbeMaxY = Math.Max(c.DomainMaxY - c.ProbeSpacing, 0.5 * (c.DomainMinY + c.DomainMaxY));

        // Explicit probe points, transformed world→case.
        if (probePoints is not null)
        {
            foreach (Point3d point in probePoints)
            {
                // Explicit points are stored in case coordinates, next to the grid layer.
                c.ProbePoints.Add(frame.WorldToCase(point.X, point.Y, point.Z));
            }
        }

        return c;
    }

    /// <summary>Domain box for the preview. The same derivation as <see cref="Execute"/>, but the box is
    /// expressed in WORLD coordinates so a preview mesh can be drawn at its true location.</summary>
    public static Box? ComputeDomainBox(
        Mesh context, double flowDirX, double flowDirY,
        LBMRunSettings? settings, WindDomainOverride? domain = null)
    {
        // Returns null instead of throwing for inputs that Execute would reject, so a preview can
        // simply be skipped.
        if (context is null || context.Faces.Count == 0 || settings is null || settings.GridSpacing <= 0.0) { return null; }

        LBMCaseSettings c = DeriveCase(context, flowDirX, flowDirY, settings, domain,
            null, out LBMWindFrame frame, out _, out _);

        // The box origin is the case-frame minimum corner mapped to world, and its plane axes are
        // the case x and y directions, so each interval runs from zero to that extent.
        var o = frame.CaseToWorld(c.DomainMinX, c.DomainMinY, c.DomainMinZ);
        var ux = frame.CaseVectorToWorld(1.0, 0.0, 0.0);
        var uy = frame.CaseVectorToWorld(0.0, 1.0, 0.0);

        return new Box(
            new Plane(new Point3d(o.Item1, o.Item2, o.Item3), new Vector3d(ux.Item1, ux.Item2, ux.Item3), new Vector3d(uy.Item1, uy.Item2, uy.Item3)),
            new Interval(0.0, c.DomainMaxX - c.DomainMinX),
            new Interval(0.0, c.DomainMaxY - c.DomainMinY),
            new Interval(0.0, c.DomainMaxZ - c.DomainMinZ));
    }

    /// <summary>Opens the launch script in the platform's shell or terminal.</summary>
    private static bool TryLaunchScript(string scriptPath, out string message)
    {
        message = "";
        try
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Shell execution runs the script through its file association, with the script's
                // folder as the working directory.
                Process.Start(new ProcessStartInfo
                {
                    FileName = scriptPath,
                    WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? "",
                    UseShellExecute = true
                });
            }
            else if (OperatingSystem.IsMacOS())
            {
                // Hands the script to the Terminal application through open.
                Process.Start(new ProcessStartInfo("/usr/bin/open")
                {
                    UseShellExecute = false,
                    ArgumentList = { "-a", "Terminal", scriptPath }
                });
            }
            else
            {
                // Waits for xdg-open to hand the script over, so the start reads what it opened.
                Process.Start(new ProcessStartInfo("xdg-open")
                {
                    UseShellExecute = false,
                    ArgumentList = { scriptPath }
                })?.WaitForExit();
            }
            // Reached once the start call returns without throwing.
            return true;
        }
        catch (Exception ex)
        {
            // Any exception's message becomes the launch error that Execute puts into the status.
            message = ex.Message;
            return false;
        }
    }
}
