using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace LBM;

/// <summary>
/// Runs the OpenLB wind-benchmark image through a local container runtime - Docker or
/// Podman - or through a native solver. Everything goes through the runtime CLI, as a
/// generated launch script the user starts by double-clicking (a .bat on Windows, a
/// .command file on macOS).
/// </summary>
public static class LBMContainerRuntime
{
    /// <summary>CPU image.</summary>
    public const string DefaultImage = "docker.io/lanvevex/openlb-wind:latest";

    /// <summary>CUDA image.</summary>
    public const string DefaultGpuImage = "docker.io/lanvevex/openlb-wind:gpu";

    /// <summary>Where the case folder is mounted inside the container.</summary>
    public const string ContainerCaseDir = "/case";

    /// <summary>File inside the GPU image listing the CUDA architectures it was built for.</summary>
    internal const string GpuArchFilePath = "/opt/galredor/cuda-arch.txt";

    /// <summary>Replaces the solver argument in the GPU probe argument vector.</summary>
    internal const string GpuProbeToken = "galredor-gpu-probe";

    /// <summary>
    /// Seconds an interactive run window waits after a successful run before it closes
    /// itself.
    /// </summary>
    public const int AutoCloseSeconds = 10;

    /// <summary>
    /// Environment variable that overrides the detected runtime executable: a path is used
    /// as-is, a bare name uses its detected location when that file carries the name,
    /// any other name is used verbatim. It is not consulted for an explicit Native
    /// preference.
    /// </summary>
    public const string CliOverrideVariable = "GALREDOR_CONTAINER_CLI";

    /// <summary>
    /// Arguments that print the image's CUDA architecture list via `cat', with networking
    /// disabled.
    /// </summary>
    internal static IReadOnlyList<string> GpuArchProbeArguments(string image)
    {
        // A blank image probes the default GPU image.
        return new List<string>
        {
            "run", "--rm", "--network=none", "--entrypoint", "cat",
            string.IsNullOrWhiteSpace(image) ? DefaultGpuImage : image,
            GpuArchFilePath,
        };
    }

    /// <summary>
    /// Container run arguments for a GPU probe: the GPU run vector without the case mount
    /// and workdir, the solver argument replaced by the probe token, and `--pull=never' so
    /// the probe never pulls an image.
    /// </summary>
    internal static IReadOnlyList<string> GpuProbeArguments(LBMRuntimeKind kind, string image)
    {
        if (kind is not (LBMRuntimeKind.Docker or LBMRuntimeKind.Podman))
            throw new ArgumentException("The GPU launch probe exists only for container runtimes.", nameof(kind));
        // This directory has no spaces, so it passes the mount check in BuildRunArguments, and its
        // mount is removed below anyway. Only the GPU flags and the image from this vector matter.
        var list = BuildRunArguments(kind, "/galredor-gpu-probe", image?.Trim() ?? "", useGpu: true);
        var stripped = new List<string>(list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            string t = list[i];
            // Drops each "-v" and "-w" flag together with the value after it, so the probe carries
            // no case mount and no workdir. For example, "-v /galredor-gpu-probe:/case" and "-w
            // /case" both disappear.
            if (t is "-v" or "-w") { i++; continue; }
            stripped.Add(list[i]);
        }
        // BuildRunArguments always ends with "case.xml", so the last slot is the solver argument,
        // and the probe token takes its place.
        stripped[stripped.Count - 1] = GpuProbeToken;
        // Index 1 is directly after "run", so the flag sits among the run options, ahead of the
        // image.
        stripped.Insert(1, "--pull=never");
        return stripped;
    }

    /// <summary>
    /// The runtime to use, or null. An explicit preference searches only that kind;
    /// otherwise Podman, Docker, then the native solver.
    /// </summary>
    public static (LBMRuntimeKind Kind, string Executable)? Resolve(LBMRuntimeKind preference)
    {
        // The CLI override applies unless the native solver was asked for explicitly.
        if (preference != LBMRuntimeKind.Native)
        {
            // A set override always wins over detection, even when that executable is not on the
            // machine.
            var overridden = ResolveCliOverride(preference);
            if (overridden != null) return overridden;
        }
        // Without an explicit preference, Podman is tried first, then Docker, then the native
        // solver.
        var order = preference switch
        {
            LBMRuntimeKind.Docker => new[] { LBMRuntimeKind.Docker },
            LBMRuntimeKind.Podman => new[] { LBMRuntimeKind.Podman },
            LBMRuntimeKind.Native => new[] { LBMRuntimeKind.Native },
            _ => new[] { LBMRuntimeKind.Podman, LBMRuntimeKind.Docker, LBMRuntimeKind.Native },
        };
        foreach (var kind in order)
        {
            string? exe = kind == LBMRuntimeKind.Native
                ? LBMNativeSolver.Resolve()
                : FindExecutable(kind == LBMRuntimeKind.Docker ? "docker" : "podman");
            if (exe != null)
                return (kind, exe);
        }
        return null;
    }

    private static (LBMRuntimeKind Kind, string Executable)? ResolveCliOverride(LBMRuntimeKind preference)
    {
        string? raw = Environment.GetEnvironmentVariable(CliOverrideVariable)?.Trim();
        if (string.IsNullOrEmpty(raw)) return null;
        // The pinned container engine when preferring a container, otherwise Podman.
        var declared = preference is LBMRuntimeKind.Docker or LBMRuntimeKind.Podman ? preference : LBMRuntimeKind.Podman;
        // Any slash or backslash marks an explicit path, which is used as written without a PATH
        // lookup.
        if (raw.IndexOfAny(new[] { '/', '\\' }) >= 0)
            return (KindFromExecutable(raw, declared), raw);        // explicit path: as-is
        string? found = FindExecutable(raw);
        // A PATH hit is accepted only if its file name contains the override name. For example,
        // "docker" resolves to docker.exe, but "docker" does not resolve to a file named
        // "dockerd-helper".
        if (found != null && Path.GetFileNameWithoutExtension(found).Contains(raw, StringComparison.OrdinalIgnoreCase))
            return (KindFromExecutable(found, declared), found);     // detected location
        return (KindFromExecutable(raw, declared), raw);            // arbitrary name: used verbatim
    }

    /// <summary>
    /// The runtime kind implied by the executable's name - docker, podman or the native
    /// solver - else the declared kind.
    /// </summary>
    internal static LBMRuntimeKind KindFromExecutable(string executable, LBMRuntimeKind declared)
    {
        string name = Path.GetFileNameWithoutExtension(executable ?? string.Empty);
        if (name.Contains("docker", StringComparison.OrdinalIgnoreCase)) return LBMRuntimeKind.Docker;
        if (name.Contains("podman", StringComparison.OrdinalIgnoreCase)) return LBMRuntimeKind.Podman;
        // Names are tested in this order, so a name containing both "docker" and "podman" counts
        // as Docker.
        return name.Contains("galredorWind", StringComparison.OrdinalIgnoreCase)
            ? LBMRuntimeKind.Native : declared;
    }

    /// <summary>
    /// The run argument vector: case mount and workdir, runtime-specific GPU passthrough,
    /// an optional `--cpus' cap and OMP_NUM_THREADS, then the image and the case file.
    /// Native runs get the case file only.
    /// </summary>
    public static IReadOnlyList<string> BuildRunArguments(
        LBMRuntimeKind kind,
        string caseDirectory,
        string? image,
        bool useGpu,
        int? cpuLimit = null,
        int? ompThreads = null)
    {
        if (kind == LBMRuntimeKind.Auto)
            throw new ArgumentException("Resolve the runtime before building arguments.", nameof(kind));
        if (string.IsNullOrWhiteSpace(caseDirectory))
            throw new ArgumentException("Case directory is required.", nameof(caseDirectory));
        // Native runs take only the case file.
        if (kind == LBMRuntimeKind.Native) return new List<string> { "case.xml" };
        // Mount paths with spaces are rejected here, where the real path is known.
        if (caseDirectory.Contains(' '))
            throw new ArgumentException(
                $"Container mount paths must not contain spaces: '{caseDirectory}'. Use a working directory like ~/GalreDor/Cases.");
        var args = new List<string>
        {
            "run", "--rm", "--network=none",
            "-v", $"{caseDirectory}:{ContainerCaseDir}",
            // Explicit workdir: the solver is invoked with a relative case file.
            "-w", ContainerCaseDir,
        };
        if (useGpu)
        {
            args.AddRange(kind == LBMRuntimeKind.Docker
                ? new[] { "--gpus", "all" }
                // Podman uses the CDI device name and skips label relabelling.
                : new[] { "--device", "nvidia.com/gpu=all", "--security-opt=label=disable" });
        }
        // Only a positive value adds a cap. Null, zero or a negative value leaves the container
        // unlimited, and the same rule applies to OMP_NUM_THREADS.
        if (cpuLimit is > 0) args.Add($"--cpus={cpuLimit.Value}");
        if (ompThreads is > 0) { args.Add("-e"); args.Add($"OMP_NUM_THREADS={ompThreads.Value}"); }
        // A blank image selects the GPU or CPU default, depending on useGpu.
        args.Add(string.IsNullOrWhiteSpace(image)
            ? (useGpu ? DefaultGpuImage : DefaultImage) : image!);
        args.Add("case.xml");
        return args;
    }

    /// <summary>
    /// Writes the .bat (Windows) / .command (macOS) that launches the run and returns its
    /// path. For GPU runs the script checks the card's compute capability against the
    /// image's CUDA architecture list, falls back through the legacy NVIDIA runtime
    /// (Docker) or CDI registration, and finally to the CPU image, leaving a
    /// RAN_ON_CPU.txt note when it does. Success is the DONE marker written by the solver.
    /// </summary>
    public static string WriteLaunchScript(
        LBMRuntimeKind kind,
        string executable,
        string caseDirectory,
        string? image,
        bool useGpu,
        bool forWindows,
        bool interactive = true,
        int? ompThreads = null)
    {
        // An executable named after a runtime decides the kind.
        kind = KindFromExecutable(executable, kind);
        if (kind == LBMRuntimeKind.Native)
            return WriteNativeLaunchScript(
                executable, caseDirectory, forWindows, interactive, ompThreads);
        var runArgs = BuildRunArguments(
            kind, caseDirectory, image, useGpu, cpuLimit: null, ompThreads);
        string runLine = QuoteJoin(executable, runArgs);
        // The CPU fallback line exists only for GPU runs, and every fallback block below depends
        // on it.
        string? cpuFallbackLine = useGpu
            ? QuoteJoin(executable, BuildRunArguments(
                kind, caseDirectory, image, useGpu: false, cpuLimit: null, ompThreads))
            : null;
        // Legacy nvidia-docker '--runtime=nvidia' (docker only) - the first GPU fallback rung.
        string? legacyNvidiaLine = useGpu && kind == LBMRuntimeKind.Docker
            ? QuoteJoin(executable, WithLegacyNvidiaRuntime(runArgs))
            : null;
        // The image's own CUDA arch list via a cat entrypoint.
        string? archProbeLine = cpuFallbackLine != null
            ? QuoteJoin(executable, GpuArchProbeArguments(image)) : null;
        var script = new StringBuilder();
        string exe = Quote(executable);
        if (forWindows)
        {
            const string done = @"results\DONE.txt";
            const string probes = @"results\probes.csv";
            const string tripNote = @"results\RAN_ON_CPU.txt";
            script.Append("@echo off\r\n");
            script.Append($"cd /d \"{caseDirectory}\"\r\n");
            // New launches never inherit a previous DONE marker as success.
            script.Append($"if exist \"{done}\" del \"{done}\"\r\n");
            // The CPU note is cleared as well, so RanOnCpuFallback only reflects this run.
            script.Append($"if exist \"{tripNote}\" del \"{tripNote}\"\r\n");
            if (archProbeLine != null)
            {
                // GPU image on a card its arch list can't serve: run the CPU image instead.
                script.Append("set \"GPU_OK=1\"\r\n");
                script.Append("set \"GPU_CAP=\"\r\n");
                script.Append("set \"GPU_ARCHS=\"\r\n");
                script.Append("set \"GPU_BASE=\"\r\n");
                script.Append("nvidia-smi --query-gpu=compute_cap --format=csv,noheader > \"%TEMP%\\galredor_gpu_cap.txt\" 2>nul\r\n");
                // Only the first line of nvidia-smi output is used, cut at a comma or space. On a
                // multi-GPU machine, the first card decides.
                script.Append("for /f \"usebackq tokens=1 delims=, \" %%c in (\"%TEMP%\\galredor_gpu_cap.txt\") do if not defined GPU_CAP set \"GPU_CAP=%%c\"\r\n");
                // Removes the dot from the capability so it matches the arch-list form and
                // compares as an integer. For example, "8.6" becomes "86".
                script.Append("set \"GPU_CAP=%GPU_CAP:.=%\"\r\n");
                // When either the capability or the arch list is unknown, the GPU run is kept.
                script.Append(archProbeLine + " > \"%TEMP%\\galredor_gpu_arch.txt\" 2>nul\r\n");
                script.Append("for /f \"usebackq delims=\" %%a in (\"%TEMP%\\galredor_gpu_arch.txt\") do if not defined GPU_ARCHS set \"GPU_ARCHS=%%a\"\r\n");
                // Without a capability or without an arch list, GPU_OK stays 1 and the GPU run
                // goes ahead.
                script.Append("if not defined GPU_CAP goto galredor_gpu_checked\r\n");
                script.Append("if not defined GPU_ARCHS goto galredor_gpu_checked\r\n");
                script.Append("set \"GPU_OK=0\"\r\n");
                // The first token of the arch list is the base that the forward-compatibility test
                // compares against.
                script.Append("for /f \"tokens=1\" %%b in (\"%GPU_ARCHS%\") do set \"GPU_BASE=%%b\"\r\n");
                script.Append("for %%a in (%GPU_ARCHS%) do if \"%%a\"==\"%GPU_CAP%\" set \"GPU_OK=1\"\r\n");
                // If no arch matches exactly, a card at or above the first listed arch is still
                // accepted. For example, with cap 90 and list "75 86", 90 GEQ 75 keeps GPU_OK=1. A
                // card below the first arch stays at 0 and goes to the CPU image.
                script.Append("if \"%GPU_OK%\"==\"0\" if %GPU_CAP% GEQ %GPU_BASE% set \"GPU_OK=1\"\r\n");
                // forward-portable cubins run on newer chips
                script.Append(":galredor_gpu_checked\r\n");
                script.Append("if \"%GPU_OK%\"==\"0\" goto galredor_run_cpu\r\n");
            }
            script.Append(runLine + "\r\n");
            if (cpuFallbackLine != null)
            {
                if (legacyNvidiaLine != null)
                {
                    // --gpus failed - retry through nvidia-docker's '--runtime=nvidia'.
                    script.Append("if errorlevel 125 (\r\n");
                    script.Append("    echo.\r\n");
                    script.Append("    echo [GalreDor] GPU launch via --gpus failed - see the error above. Trying the NVIDIA runtime path...\r\n");
                    script.Append("    " + legacyNvidiaLine + "\r\n");
                    script.Append(")\r\n");
                }
                // Every errorlevel block tests the exit code of the command just before it, so
                // each rung only runs when the previous retry also failed.
                if (useGpu && kind == LBMRuntimeKind.Podman)
                {
                    // Register the NVIDIA CDI spec inside the podman machine and retry.
                    script.Append("if errorlevel 125 (\r\n");
                    script.Append("    echo.\r\n");
                    script.Append("    echo [GalreDor] GPU launch failed - registering the NVIDIA CDI spec inside the podman machine...\r\n");
                    script.Append("    " + exe + " machine ssh \"sudo nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml\"\r\n");
                    script.Append("    echo [GalreDor] Retrying the GPU launch...\r\n");
                    script.Append("    " + runLine + "\r\n");
                    script.Append(")\r\n");
                }
                // This is the last rung. Its CPU run happens only if every earlier GPU attempt
                // still ended at 125 or above.
                script.Append("if errorlevel 125 (\r\n");
                script.Append("    echo.\r\n");
                script.Append("    echo [GalreDor] GPU passthrough failed - see the error above. Retrying on CPU...\r\n");
                script.Append(kind == LBMRuntimeKind.Docker
                    ? "    echo [GalreDor] Docker Desktop fix: Settings - Docker Engine - add \"features\": {\"cdi\": false} and restart. docker-ce fix: sudo nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml\r\n"
                    : "    echo [GalreDor] If the CDI registration above failed, run once: podman machine ssh \"sudo nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml\"\r\n");
                script.Append("    if not exist \"results\" mkdir \"results\"\r\n");
                script.Append($"    echo GPU passthrough failed at launch; this run used the CPU image.> \"{tripNote}\"\r\n");
                script.Append("    " + cpuFallbackLine + "\r\n");
                script.Append(")\r\n");
                if (archProbeLine != null)
                {
                    // A GPU run that got this far must jump past the CPU block below, or the case
                    // would run a second time on the CPU.
                    script.Append("goto galredor_run_done\r\n");
                    // GPU present but image can't serve the card -> CPU image directly.
                    script.Append(":galredor_run_cpu\r\n");
                    script.Append("echo.\r\n");
                    script.Append("echo [GalreDor] This GPU reports compute capability %GPU_CAP%; the solver image targets %GPU_ARCHS%.\r\n");
                    script.Append("echo [GalreDor] Running on CPU instead - the GPU build has no code for this card and would abort after prepareGeometry.\r\n");
                    script.Append("if not exist \"results\" mkdir \"results\"\r\n");
                    script.Append($"echo GPU compute capability %GPU_CAP% is not among the solver image targets %GPU_ARCHS%; this run used the CPU image.> \"{tripNote}\"\r\n");
                    script.Append(cpuFallbackLine + "\r\n");
                    script.Append(":galredor_run_done\r\n");
                }
            }
            script.Append("echo.\r\n");
            AppendCmdFinish(script,
                $"exist \"{done}\"",
                $"LBM run finished. Results: {probes}",
                $"LBM run FAILED - {done} was not written. See the solver output above.",
                interactive);
            var file = Path.Combine(caseDirectory, "run-lbm.bat");
            // Written as UTF-8 without a BOM. A BOM ahead of "@echo off" would make cmd fail to
            // read the first line.
            File.WriteAllText(file, script.ToString(), new UTF8Encoding(false));
            return file;
        }
        else
        {
            const string done = "results/DONE.txt";
            const string probes = "results/probes.csv";
            const string tripNote = "results/RAN_ON_CPU.txt";
            script.Append("#!/bin/bash\n");
            script.Append($"cd \"{caseDirectory}\"\n");
            // Record the terminal device so the window can close itself on success.
            script.Append("export EDDY_TTY=$(tty)\n");
            script.Append($"rm -f \"{done}\" \"{tripNote}\"\n");
            if (archProbeLine != null)
            {
                // GPU image on a card absent from its arch list: run the CPU image up front.
                script.Append("gpu_ok=1\n");
                script.Append("gpu_cap=\"\"\n");
                script.Append("gpu_base=\"\"\n");
                script.Append("if command -v nvidia-smi >/dev/null 2>&1; then\n");
                script.Append("    gpu_cap=\"$(nvidia-smi --query-gpu=compute_cap --format=csv,noheader 2>/dev/null | head -n 1 | tr -d ' .')\"\n");
                script.Append("fi\n");
                script.Append("gpu_archs=\"$(" + archProbeLine + " 2>/dev/null | head -n 1 | tr -d '\\r')\"\n");
                script.Append("if [ -n \"$gpu_cap\" ] && [ -n \"$gpu_archs\" ]; then\n");
                script.Append("    gpu_ok=0\n");
                // $gpu_archs is left unquoted on purpose, so it splits on whitespace into separate
                // arch entries.
                script.Append("    for a in $gpu_archs; do\n");
                script.Append("        if [ -z \"$gpu_base\" ]; then gpu_base=\"$a\"; fi\n");
                script.Append("        if [ \"$a\" = \"$gpu_cap\" ]; then gpu_ok=1; fi\n");
                script.Append("    done\n");
                // forward-portable cubins run on newer chips
                script.Append("    if [ \"$gpu_ok\" -eq 0 ] && [ \"$gpu_cap\" -ge \"$gpu_base\" ] 2>/dev/null; then gpu_ok=1; fi\n");
                script.Append("fi\n");
                script.Append("if [ \"$gpu_ok\" -eq 0 ]; then\n");
                script.Append("    echo \"\"\n");
                script.Append("    echo \"[GalreDor] This GPU reports compute capability $gpu_cap; the solver image targets $gpu_archs.\"\n");
                script.Append("    echo \"[GalreDor] Running on CPU instead - the GPU build has no code for this card and would abort after prepareGeometry.\"\n");
                script.Append("    mkdir -p \"results\"\n");
                script.Append($"    echo \"GPU compute capability $gpu_cap is not among the solver image targets $gpu_archs; this run used the CPU image.\" > \"{tripNote}\"\n");
                script.Append("    " + cpuFallbackLine + "\n");
                // This "else" opens the GPU branch. The matching "fi" is appended further down
                // under the same condition, so the two must stay paired.
                script.Append("else\n");
            }
            script.Append(runLine + "\n");
            if (cpuFallbackLine != null)
            {
                // The exit code is saved at once, because the next test command would overwrite
                // $?.
                script.Append("rc=$?\n");
                if (legacyNvidiaLine != null)
                {
                    // --gpus failed - nvidia-docker's '--runtime=nvidia', CPU image last.
                    script.Append("if [ \"$rc\" -ge 125 ]; then\n");
                    script.Append("    echo \"\"\n");
                    script.Append("    echo \"[GalreDor] GPU launch via --gpus failed - trying the NVIDIA runtime path...\"\n");
                    script.Append("    " + legacyNvidiaLine + "\n");
                    script.Append("    rc=$?\n");
                    script.Append("fi\n");
                }
                // Unlike the Windows script, bash tries to register CDI for Docker as well as
                // Podman before the CPU rung.
                script.Append("if [ \"$rc\" -ge 125 ]; then\n");
                script.Append("    echo \"\"\n");
                script.Append("    echo \"[GalreDor] GPU launch failed - trying to register the NVIDIA CDI spec...\"\n");
                if (kind == LBMRuntimeKind.Podman)
                {
                    // With a podman machine, nvidia-ctk must run inside the machine VM.
                    script.Append("    if " + exe + " machine inspect >/dev/null 2>&1; then\n");
                    // "|| true" keeps a failed registration from stopping the retry that follows.
                    script.Append("        " + exe + " machine ssh \"sudo nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml\" || true\n");
                    script.Append("    elif command -v nvidia-ctk >/dev/null 2>&1; then\n");
                    // Host engine: non-interactive sudo only, otherwise print the command.
                    script.Append("        sudo -n nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml 2>/dev/null || echo \"[GalreDor] Could not register automatically - run once: sudo nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml\"\n");
                    script.Append("    else\n");
                    script.Append("        echo \"[GalreDor] nvidia-ctk not found - install the NVIDIA Container Toolkit to enable GPU runs.\"\n");
                    script.Append("    fi\n");
                }
                else
                {
                    script.Append("    if command -v nvidia-ctk >/dev/null 2>&1; then\n");
                    script.Append("        sudo -n nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml 2>/dev/null || echo \"[GalreDor] Could not register automatically - run once: sudo nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml\"\n");
                    script.Append("    else\n");
                    script.Append("        echo \"[GalreDor] nvidia-ctk not found - install the NVIDIA Container Toolkit to enable GPU runs.\"\n");
                    script.Append("    fi\n");
                }
                script.Append("    echo \"[GalreDor] Retrying the GPU launch...\"\n");
                script.Append("    " + runLine + "\n");
                script.Append("    rc=$?\n");
                script.Append("fi\n");
                script.Append("if [ \"$rc\" -ge 125 ]; then\n");
                script.Append("    echo \"\"\n");
                script.Append("    echo \"[GalreDor] GPU passthrough failed - see the error above. Retrying on CPU...\"\n");
                script.Append("    mkdir -p \"results\"\n");
                script.Append($"    echo \"GPU passthrough failed at launch; this run used the CPU image.\" > \"{tripNote}\"\n");
                script.Append("    " + cpuFallbackLine + "\n");
                script.Append("fi\n");
            }
            if (archProbeLine != null)
            {
                script.Append("fi\n");
            }
            script.Append("echo \"\"\n");
            AppendBashFinish(script,
                $"-f \"{done}\"",
                $"LBM run finished. Results: {probes}",
                $"LBM run FAILED - {done} was not written. See the solver output above.",
                interactive);
            var file = Path.Combine(caseDirectory, "run-lbm.command");
            // Normalizes any CRLF to LF, because bash would otherwise treat a trailing carriage
            // return as part of each command.
            File.WriteAllText(file, script.ToString().Replace("\r\n", "\n"), new UTF8Encoding(false));
            TryMakeExecutable(file);
            return file;
        }
    }

    /// <summary>
    /// Final branch of a bash launch script. On success an interactive window closes itself
    /// after <see cref="AutoCloseSeconds"/>; on failure it waits for enter so the reason
    /// can be read. `interactive=false` (ensemble members) does neither.
    /// </summary>
    internal static void AppendBashFinish(
        StringBuilder sb, string successTest, string successLine, string failureLine, bool interactive)
    {
        sb.Append($"if [ {successTest} ]; then\n");
        sb.Append($"    echo \"{successLine}\"\n");
        if (interactive)
        {
            sb.Append($"    echo \"Closing this window in {AutoCloseSeconds} s...\"\n");
            sb.Append($"    sleep {AutoCloseSeconds}\n");
            // Close the Terminal window whose tab owns EDDY_TTY, in the background.
            sb.Append("    osascript -e 'tell application \"Terminal\"' -e 'repeat with w in windows' -e 'repeat with t in tabs of w' "
                + "-e 'if tty of t is (system attribute \"EDDY_TTY\") then close w saving no' -e 'end repeat' -e 'end repeat' -e 'end tell' >/dev/null 2>&1 &\n");
        }
        sb.Append("else\n");
        sb.Append($"    echo \"{failureLine}\"\n");
        // On failure the window stays open until enter is pressed, so the error can be read.
        // Non-interactive member runs skip this and return straight away.
        if (interactive) sb.Append("    read -r -p \"Press enter to close\" _\n");
        sb.Append("fi\n");
    }

    /// <summary>Final branch of a Windows launch script - same rules as the bash
    /// variant: on success wait <see cref="AutoCloseSeconds"/> with `timeout /nobreak',
    /// on failure pause.</summary>
    internal static void AppendCmdFinish(
        StringBuilder sb, string successTest, string successLine, string failureLine, bool interactive)
    {
        sb.Append($"if {successTest} (\r\n");
        sb.Append($"  echo {successLine}\r\n");
        if (interactive)
        {
            sb.Append($"  echo Closing this window in {AutoCloseSeconds} s...\r\n");
            // The full System32 path avoids a different "timeout" program that may appear earlier
            // on PATH. /nobreak makes a keypress unable to cut the wait short.
            sb.Append($"  %SystemRoot%\\System32\\timeout.exe /t {AutoCloseSeconds} /nobreak >nul\r\n");
        }
        sb.Append(") else (\r\n");
        sb.Append($"  echo {failureLine}\r\n");
        if (interactive) sb.Append("  pause\r\n");
        sb.Append(")\r\n");
    }

    /// <summary>
    /// Launch script for the native solver: sets the OpenMP thread count and runs the
    /// solver on case.xml from the case folder. Finish behavior matches the container
    /// scripts.
    /// </summary>
    private static string WriteNativeLaunchScript(
        string executable, string caseDirectory, bool forWindows, bool interactive, int? ompThreads)
    {
        string runLine = QuoteJoin(executable, new[] { "case.xml" });
        // A positive requested count is used as given; otherwise the native solver reports its own
        // thread count.
        int threads = ompThreads is > 0 ? ompThreads.Value : LBMNativeSolver.Threads();
        if (forWindows)
        {
            const string done = @"results\DONE.txt";
            const string probes = @"results\probes.csv";
            const string tripNote = @"results\RAN_ON_CPU.txt";
            var script = new StringBuilder();
            script.Append("@echo off\r\n");
            script.Append($"cd /d \"{caseDirectory}\"\r\n");
            script.Append($"if exist \"{done}\" del \"{done}\"\r\n");
            script.Append($"if exist \"{tripNote}\" del \"{tripNote}\"\r\n");
            // The thread count is fixed for the whole native run, with no container CPU cap
            // involved.
            script.Append($"set \"OMP_NUM_THREADS={threads}\"\r\n");
            script.Append($"echo [GalreDor] Running the native OpenLB solver (no container) on {threads} thread(s).\r\n");
            script.Append(runLine + "\r\n");
            script.Append("echo.\r\n");
            AppendCmdFinish(script,
                $"exist \"{done}\"",
                $"LBM run finished. Results: {probes}",
                $"LBM run FAILED - {done} was not written. See the solver output above.",
                interactive);
            var file = Path.Combine(caseDirectory, "run-lbm.bat");
            File.WriteAllText(file, script.ToString(), new UTF8Encoding(false));
            return file;
        }
        else
        {
            const string done = "results/DONE.txt";
            const string probes = "results/probes.csv";
            const string tripNote = "results/RAN_ON_CPU.txt";
            var script = new StringBuilder();
            script.Append("#!/bin/bash\n");
            script.Append($"cd \"{caseDirectory}\"\n");
            // Terminal device for the self-closing window.
            script.Append("export EDDY_TTY=$(tty)\n");
            script.Append($"rm -f \"{done}\" \"{tripNote}\"\n");
            script.Append($"export OMP_NUM_THREADS={threads}\n");
            script.Append($"echo \"[GalreDor] Running the native OpenLB solver (no container) on {threads} thread(s).\"\n");
            script.Append(runLine + "\n");
            script.Append("echo \"\"\n");
            AppendBashFinish(script,
                $"-f \"{done}\"",
                $"LBM run finished. Results: {probes}",
                $"LBM run FAILED - {done} was not written. See the solver output above.",
                interactive);
            var file = Path.Combine(caseDirectory, "run-lbm.command");
            File.WriteAllText(file, script.ToString().Replace("\r\n", "\n"), new UTF8Encoding(false));
            TryMakeExecutable(file);
            return file;
        }
    }

    /// <summary>
    /// Ensemble launch script: every member, back to back, in one window that reports at
    /// the end whether all members wrote their DONE marker. Members themselves run
    /// non-interactively.
    /// </summary>
    public static string WriteEnsembleLaunchScript(
        LBMRuntimeKind kind, string executable, string ensembleDirectory,
        IReadOnlyList<string> memberDirectories, string? image, bool useGpu, bool forWindows,
        int? ompThreads = null)
    {
        // An empty ensemble is rejected, because the finish check would otherwise report success
        // with nothing run.
        if (memberDirectories == null || memberDirectories.Count == 0)
            throw new ArgumentException("Ensemble needs at least one member directory.", nameof(memberDirectories));
        var members = new List<string>(memberDirectories.Count);
        // Writes one non-interactive script per member. The ensemble script only calls them in
        // order.
        foreach (var dir in memberDirectories)
            members.Add(WriteLaunchScript(kind, executable, dir, image, useGpu, forWindows,
                interactive: false, ompThreads));     // per-member scripts neither pause nor close
        if (forWindows)
        {
            var script = new StringBuilder();
            script.Append("@echo off\r\n");
            for (int i = 0; i < members.Count; i++)
            {
                script.Append("echo.\r\n");
                script.Append($"echo [GalreDor] Ensemble member {i + 1} of {members.Count}...\r\n");
                // Without "call", control would pass to the member script and never come back, so
                // later members and the summary would not run.
                script.Append($"call \"{members[i]}\"\r\n");
            }
            script.Append("echo.\r\n");
            script.Append("set \"ENSEMBLE_OK=1\"\r\n");
            // Every member's marker is checked after all members have run. One missing marker sets
            // ENSEMBLE_OK to 0.
            foreach (var dir in memberDirectories)
                script.Append($"if not exist \"{Path.Combine(dir, "results", "DONE.txt")}\" set \"ENSEMBLE_OK=0\"\r\n");
            AppendCmdFinish(script,
                "\"%ENSEMBLE_OK%\"==\"1\"",
                "[GalreDor] Ensemble finished - read it with the LBM Field component.",
                "[GalreDor] Ensemble INCOMPLETE - at least one member did not write its DONE marker. See the output above.",
                interactive: true);
            var file = Path.Combine(ensembleDirectory, "run-lbm-ensemble.bat");
            File.WriteAllText(file, script.ToString(), new UTF8Encoding(false));
            return file;
        }
        else
        {
            var script = new StringBuilder();
            script.Append("#!/bin/bash\n");
            script.Append("export EDDY_TTY=$(tty)\n");
            for (int i = 0; i < members.Count; i++)
            {
                script.Append("echo \"\"\n");
                script.Append($"echo \"[GalreDor] Ensemble member {i + 1} of {members.Count}...\"\n");
                // Each member runs in a child bash, so its own cd and exports do not leak into
                // this loop.
                script.Append($"bash \"{members[i]}\"\n");
            }
            script.Append("echo \"\"\n");
            script.Append("ensemble_ok=1\n");
            foreach (var dir in memberDirectories)
                script.Append($"[ -f \"{Path.Combine(dir, "results", "DONE.txt")}\" ] || ensemble_ok=0\n");
            AppendBashFinish(script,
                "\"$ensemble_ok\" = \"1\"",
                "[GalreDor] Ensemble finished - read it with the LBM Field component.",
                "[GalreDor] Ensemble INCOMPLETE - at least one member did not write its DONE marker. See the output above.",
                interactive: true);
            var file = Path.Combine(ensembleDirectory, "run-lbm-ensemble.command");
            File.WriteAllText(file, script.ToString().Replace("\r\n", "\n"), new UTF8Encoding(false));
            TryMakeExecutable(file);
            return file;
        }
    }

    /// <summary>
    /// CPU count of the runtime's machine: the native solver reports its thread count
    /// without executing anything; container runtimes ask their engine (`info')
    /// synchronously with a short budget - null on any failure.
    /// </summary>
    public static int? TryGetDaemonCpus(
        LBMRuntimeKind kind, string executable, int timeoutMs = 10_000)
    {
        // The kind is inferred before the blank check; KindFromExecutable tolerates null by using
        // an empty name.
        kind = KindFromExecutable(executable, kind);
        if (string.IsNullOrWhiteSpace(executable)) return null;
        // A native solver needs no daemon.
        if (kind == LBMRuntimeKind.Native) return LBMNativeSolver.Threads();
        var result = LBMProcess.RunCaptured(executable,
            new[] { "info", "--format", kind == LBMRuntimeKind.Podman ? "{{.Host.CPUs}}" : "{{.NCPU}}" }, timeoutMs);
        // Anything other than exit code 0 with a positive integer on stdout gives null. For
        // example, "0" or "8 cores" both return null.
        return result.ExitCode == 0 && int.TryParse(result.Stdout.Trim(), out int n) && n > 0 ? n : null;
    }


    /// <summary>True once a run has written its completion marker results/DONE.txt.</summary>
    public static bool IsRunComplete(string caseDirectory) =>
        File.Exists(Path.Combine(caseDirectory, "results", "DONE.txt"));

    /// <summary>
    /// True when a run degraded to the CPU image - the note written by the GPU arch check
    /// or the launch-failure fallback of the script.
    /// </summary>
    public static bool RanOnCpuFallback(string caseDirectory) =>
        File.Exists(Path.Combine(caseDirectory, "results", "RAN_ON_CPU.txt"));

    /// <summary>
    /// Ensemble-aware variant: also true when any member folder (member-*) carries the note.
    /// </summary>
    public static bool RanOnCpuFallbackIncludingMembers(string caseDirectory)
    {
        if (RanOnCpuFallback(caseDirectory)) return true;
        // A missing case folder returns false rather than letting EnumerateDirectories throw.
        return Directory.Exists(caseDirectory)
            && Directory.EnumerateDirectories(caseDirectory, "member-*").Any(RanOnCpuFallback);
    }

    /// <summary>
    /// The legacy NVIDIA runtime shape of the same GPU run: `--gpus all' becomes
    /// `--runtime=nvidia -e NVIDIA_VISIBLE_DEVICES=all'.
    /// </summary>
    internal static IReadOnlyList<string> WithLegacyNvidiaRuntime(
        IReadOnlyList<string> gpuArgs)
    {
        var list = new List<string>(gpuArgs.Count + 1);
        for (int i = 0; i < gpuArgs.Count; i++)
        {
            // Only the exact pair "--gpus" "all" is rewritten. Because those 2 tokens become 3,
            // the capacity is Count + 1.
            if (gpuArgs[i] == "--gpus" && i + 1 < gpuArgs.Count && gpuArgs[i + 1] == "all")
            {
                list.Add("--runtime=nvidia");
                list.Add("-e"); list.Add("NVIDIA_VISIBLE_DEVICES=all");
                // Skips the "all" that was just consumed.
                i++;
                continue;
            }
            list.Add(gpuArgs[i]);
        }
        return list;
    }

    internal static string QuoteJoin(string executable, IReadOnlyList<string> args)
    {
        var sb = new StringBuilder();
        sb.Append(Quote(executable));
        foreach (var a in args) { sb.Append(' '); sb.Append(Quote(a)); }
        return sb.ToString();
    }

    private static string Quote(string s) =>
        s.Length > 0 && s.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? s : "\"" + s.Replace("\"", "\\\"") + "\"";

    // ----- Executable discovery ------------------------------------------------------

    /// <summary>
    /// Well-known install locations checked on macOS when the executable is not on PATH,
    /// in this order.
    /// </summary>
    internal static IEnumerable<string> MacBinDirs
    {
        get
        {
            yield return "/usr/local/bin";
            yield return "/opt/homebrew/bin";
            yield return "/opt/podman/bin";
            yield return "/Applications/Docker.app/Contents/Resources/bin";
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".docker", "bin");
            yield return "/usr/bin";
        }
    }

    private static string? FindExecutable(string name)
    {
        bool windows = OperatingSystem.IsWindows();
        // On Windows only the ".exe" form is searched, so a ".cmd" or ".bat" wrapper on PATH is
        // not found.
        string[] candidates = windows ? new[] { name + ".exe" } : new[] { name };
        string path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var candidate in candidates)
            {
                // Trims each PATH entry, so padding around separators does not break Path.Combine.
                string full = Path.Combine(dir.Trim(), candidate);
                if (File.Exists(full)) return full;
            }
        }

        // Well-known install locations, for when PATH is not propagated (the docker CLI
        // ships inside Docker Desktop under ~/.docker/bin on macOS rather than on PATH).
        return (windows
            ? new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Docker", "Docker", "resources", "bin", name + ".exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "RedHat", "Podman", name + ".exe"),
            }
            : MacBinDirs.Select(dir => Path.Combine(dir, name)).ToArray())
            .FirstOrDefault(File.Exists);
    }

    private static void TryMakeExecutable(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        try
        {
            var psi = new ProcessStartInfo("/bin/chmod") { UseShellExecute = false };
            psi.ArgumentList.Add("+x");
            psi.ArgumentList.Add(path);
            using var p = Process.Start(psi);
            // Waits at most 5 s. A chmod that never finishes is abandoned, and the script is
            // returned anyway.
            p?.WaitForExit(5000);
        }
        catch
        {
            // Best effort - a non-executable .command still opens in Terminal.
        }
    }
}
