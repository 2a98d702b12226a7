using System.Text.Json;

namespace LBM;

// Repeat of LBMGpuSupport.cs, kept out of the build: that copy makes Unknown the default (0),
// which the results below that set no Support (daemon silent, podman, unparseable info) mean.
#if LBM_GPU_SUPPORT_REPEAT
/// <summary>
/// How likely the container daemon is to launch a GPU container, as judged from its <c>info</c> output.
/// </summary>
public enum LBMGpuSupport
{
    /// <summary>The daemon reports the NVIDIA runtime — GPU images will launch.</summary>
    Likely,

    /// <summary>GPU launch may work, but cannot be confirmed.</summary>
    Unknown,

    /// <summary>No NVIDIA runtime in the daemon — the GPU image would fail to launch.</summary>
    Unlikely,
}
#endif

public sealed class LBMGpuPreflightResult
{
    public LBMGpuSupport Support { get; init; }

    /// <summary>True when <c>docker info</c>'s Runtimes section lists <c>nvidia</c>.</summary>
    public bool NvidiaRuntimeInstalled { get; init; }

    /// <summary>True when CDISpecDirs is configured.</summary>
    public bool CdiSpecDirsConfigured { get; init; }

    public bool IsDockerDesktop { get; init; }
    public string Summary { get; init; } = "";

    /// <summary>Concrete remediation text — exact commands when known here.</summary>
    public string FixHint { get; init; } = "";
}

public static class LBMGpuPreflight
{
    /// <summary>
    /// Decisive GPU probe: does a GPU-referencing container actually LAUNCH on THIS daemon?
    /// A launch failure (CDI unresolvable / runtime missing) exits with a docker-run-class code (125/126/127)
    /// and stderr that names the failure; any lower exit code proves the GPU device injection worked.
    /// A missing image or unreachable daemon is not a GPU verdict at all → null (unknown), as are the
    /// Auto and Native kinds, a missing executable and a probe that did not complete.</summary>
    public static bool? TryProbeGpuLaunch(LBMRuntimeKind kind, string executable, string image, int timeoutMs = 30000)
    {
        // The executable's name can override the passed kind, so the Auto/Native check below uses
        // the corrected kind.
        kind = LBMContainerRuntime.KindFromExecutable(executable, kind);
        if (kind == LBMRuntimeKind.Auto || kind == LBMRuntimeKind.Native)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(executable))
        {
            return null;
        }

        var r = LBMProcess.RunCaptured(executable, LBMContainerRuntime.GpuProbeArguments(kind, image), timeoutMs);
        if (!r.Completed)
        {
            return null;
        }

        // Codes below 125 come from the container's own command, so the GPU device was already
        // injected by then; 125-127 mean the run itself failed to start.
        if (r.ExitCode < 125)
        {
            return true;
        }

        // Exit 125-127 class: CDI/runtime device-injection failures are definitive "GPU not usable" — but
        // only when the failure is ABOUT the device (name the failure mode) or the run could not start for
        // an UNKNOWN reason. A missing/unpullable image or an unreachable daemon are not a GPU verdict at
        // all (e.g. someone probing before the image exists): stay unknown.
        string e = r.Stderr ?? string.Empty;
        // Device wording is checked first, so an error that mentions both the device and the
        // daemon still counts as a GPU failure.
        bool deviceFailure = e.Contains("CDI", StringComparison.OrdinalIgnoreCase)
            || e.Contains("nvidia", StringComparison.OrdinalIgnoreCase)
            || e.Contains("device driver", StringComparison.OrdinalIgnoreCase)
            || e.Contains("[[gpu]]", StringComparison.OrdinalIgnoreCase);
        // Any stderr that contains "daemon" anywhere, without device wording, is treated as
        // unknown rather than as a GPU verdict.
        if (!deviceFailure
            && (e.Contains("No such image", StringComparison.OrdinalIgnoreCase)
                || e.Contains("image not known", StringComparison.OrdinalIgnoreCase)
                || e.Contains("Cannot connect", StringComparison.OrdinalIgnoreCase)
                || e.Contains("daemon", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // A start-class failure that names neither a device nor an image or daemon problem is
        // taken as "GPU not usable".
        return false;
    }

    /// <summary>
    /// The run's runtime: the resolved preference, corrected by the launch probe. Only an Auto GPU run is
    /// probed; when its runtime cannot launch a GPU container but the other runtime (Docker ↔ Podman) can,
    /// the other one is used and the note says so. An explicit preference never switches runtimes.
    /// Unresolvable → null, exactly like <see cref="LBMContainerRuntime.Resolve"/>.</summary>
    public static (LBMRuntimeKind Kind, string Executable, string Note)? ResolveForRun(
        LBMRuntimeKind preference, bool useGpu, string image,
        Func<LBMRuntimeKind, string, bool?>? probe = null, Action<string>? progress = null)
    {
        var resolved = LBMContainerRuntime.Resolve(preference);
        // A native runtime has no container to probe, so it is returned as-is whatever the
        // preference or GPU flag.
        if (resolved?.Kind == LBMRuntimeKind.Native)
        {
            return (resolved.Value.Kind, resolved.Value.Executable, "");
        }
        // Only an Auto preference on a GPU run is probed; an explicit preference is returned
        // unchanged even when its GPU launch would fail.
        if (resolved is null || !useGpu || preference != LBMRuntimeKind.Auto)
        {
            return resolved is null ? null : (resolved.Value.Kind, resolved.Value.Executable, "");
        }

        probe ??= (k, exe) => TryProbeGpuLaunch(k, exe, image);

        progress?.Invoke($"GPU probe: {resolved.Value.Kind}…");
        // Only a proven launch (true) keeps the runtime here; an unknown (null) result still goes
        // on to try the other runtime.
        if (probe(resolved.Value.Kind, resolved.Value.Executable) == true)
        {
            return (resolved.Value.Kind, resolved.Value.Executable, "");
        }

        var other = resolved.Value.Kind == LBMRuntimeKind.Podman ? LBMRuntimeKind.Docker : LBMRuntimeKind.Podman;
        var otherResolved = LBMContainerRuntime.Resolve(other);
        if (otherResolved is not null)
        {
            // Only a runtime whose probe proves a GPU launch replaces the resolved one.
            progress?.Invoke($"GPU probe: {other}…");
            if (probe(otherResolved.Value.Kind, otherResolved.Value.Executable) == true)
            {
                return (otherResolved.Value.Kind, otherResolved.Value.Executable,
                    $"GPU probe: {resolved.Value.Kind} cannot launch a GPU container here, {otherResolved.Value.Kind} can — using {otherResolved.Value.Kind}.");
            }
        }

        // When neither probe proves a GPU launch, the originally resolved runtime is kept with an
        // empty note and nothing switches.
        return (resolved.Value.Kind, resolved.Value.Executable, "");
    }

    /// <summary>Queries `docker info` / `podman info` and reports GPU support Likely / Unknown / Unlikely with
    /// a concrete fix. A daemon that will not answer is itself reported as a finding.</summary>
    public static LBMGpuPreflightResult Check(LBMRuntimeKind kind, string executable, int timeoutMs = 10000)
    {
        kind = LBMContainerRuntime.KindFromExecutable(executable, kind);
        // Docker takes a Go template for JSON output, while podman takes the literal "json".
        var r = LBMProcess.RunCaptured(executable, new[] { "info", "--format",
            kind == LBMRuntimeKind.Docker ? "{{json .}}" : "json" }, timeoutMs);
        if (r.TimedOut)
        {
            return new LBMGpuPreflightResult
            {
                Summary = $"The container daemon did not answer `info` within {timeoutMs / 1000} s — GPU state unknown.",
                FixHint = "Start (or restart) the container daemon, then re-run.",
            };
        }

        // This exit code is treated as "the process could not be started"; a timeout is checked
        // first so it gets its own message.
        if (r.ExitCode == int.MinValue)
        {
            return new LBMGpuPreflightResult
            {
                Summary = "Could not query the container daemon: " + r.Stderr,
                FixHint = "Start the container daemon (Docker Desktop / podman machine), then re-run.",
            };
        }

        return Parse(kind, r.Stdout);
    }

    /// <summary>`info` JSON → result. Internal so the tests drive it with captured fixtures (no daemon).</summary>
    internal static LBMGpuPreflightResult Parse(LBMRuntimeKind kind, string infoJson)
    {
        // Every non-Docker kind gets an Unknown result with no JSON inspection, because podman's
        // info cannot show CDI registration.
        if (kind != LBMRuntimeKind.Docker)
        {
            return new LBMGpuPreflightResult
            {
                Summary = "podman GPU passthrough uses CDI; `podman info` cannot confirm whether an NVIDIA spec is registered.",
                FixHint = "If the GPU rung fails with 'unresolvable CDI devices nvidia.com/gpu=all', generate the spec on the podman machine: nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml",
            };
        }

        JsonElement root;
        try
        {
            using var doc = JsonDocument.Parse(infoJson);
            // The root is cloned so it stays valid after the document is disposed at the end of
            // the using block.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return new LBMGpuPreflightResult { Summary = "docker info returned no parseable state (daemon down?).", FixHint = "Start Docker Desktop (or the docker daemon), then re-run." };
        }

        // ServerErrors means the client answered but the daemon did not, so GPU support cannot be
        // judged.
        if (root.TryGetProperty("ServerErrors", out var serverErrors) && serverErrors.ValueKind == JsonValueKind.Array && serverErrors.GetArrayLength() > 0)
        {
            return new LBMGpuPreflightResult
            {
                Summary = "The docker daemon is not reachable: " + (serverErrors[0].GetString() ?? "unknown error"),
                FixHint = "Start Docker Desktop (or the docker daemon), then re-run.",
            };
        }

        bool runtimeNvidia = root.TryGetProperty("Runtimes", out var runtimes)
            && runtimes.ValueKind == JsonValueKind.Object
            && runtimes.TryGetProperty("nvidia", out _);

        bool cdiSpecDirs = root.TryGetProperty("CDISpecDirs", out var cdiDirs)
            && cdiDirs.ValueKind == JsonValueKind.Array
            && cdiDirs.GetArrayLength() > 0;

        bool isDockerDesktop = root.TryGetProperty("OperatingSystem", out var os)
            && (os.GetString() ?? "").Contains("Docker Desktop", StringComparison.OrdinalIgnoreCase);

        // The NVIDIA runtime is the only signal that yields Likely; CDI spec dirs alone never
        // raise the verdict.
        if (runtimeNvidia)
        {
            return new LBMGpuPreflightResult
            {
                Support = LBMGpuSupport.Likely,
                NvidiaRuntimeInstalled = true,
                CdiSpecDirsConfigured = cdiSpecDirs,
                IsDockerDesktop = isDockerDesktop,
                Summary = "NVIDIA Container Toolkit is installed on the daemon — GPU launch should work.",
                FixHint = "If the run still fails with 'unresolvable CDI devices nvidia.com/gpu=all', the daemon translates --gpus through CDI without a registered NVIDIA spec. Either register it (nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml) or the launch script's --runtime=nvidia retry rung will carry the run.",
            };
        }

        // Docker Desktop without a listed nvidia runtime is Unknown rather than Unlikely, because
        // its GPU path cannot be seen in info.
        if (isDockerDesktop)
        {
            return new LBMGpuPreflightResult
            {
                Support = LBMGpuSupport.Unknown,
                CdiSpecDirsConfigured = cdiSpecDirs,
                IsDockerDesktop = true,
                Summary = "Docker Desktop: GPU passthrough depends on the host NVIDIA driver and the WSL 2 backend, which `docker info` cannot verify.",
                FixHint = "Requirements: an NVIDIA driver with WSL support on Windows (`nvidia-smi` must work in a WSL terminal), Docker Desktop using the WSL 2 backend, and a CUDA-capable GPU. AMD/Intel GPUs cannot run the CUDA solver image. If a run fails with 'unresolvable CDI devices nvidia.com/gpu=all': Settings > Docker Engine > add \"features\": {\"cdi\": false}, Apply & Restart.",
            };
        }

        return new LBMGpuPreflightResult
        {
            Support = LBMGpuSupport.Unlikely,
            CdiSpecDirsConfigured = cdiSpecDirs,
            Summary = "The docker daemon lists no NVIDIA runtime — a GPU launch will fail and the run will fall back to the (much slower) CPU image.",
            FixHint = "Install the NVIDIA Container Toolkit on the daemon host, wire it into docker (sudo nvidia-ctk runtime configure --runtime=docker) and restart the daemon. https://docs.nvidia.com/datacenter/cloud-native/container-toolkit/latest/install-guide.html",
        };
    }
}
