namespace LBM;

/// <summary>Pulls the solver images to the container runtime.</summary>
public static class LBMImageInstaller
{
    /// <summary>
    /// A pull downloads GiB layers and EXTRACTS them; a loaded box (AV real-time scan of the extracted
    /// layers, a busy disk or a saturated network) can push real work past a couple of minutes.
    /// </summary>
    private const int PullTimeoutMs = 600_000;

    // Podman Desktop's documented Windows/WSL GPU recipe; CDI generation lives inside the Podman machine.
    public const string PodmanGpuGuideUrl = "https://podman-desktop.io/docs/podman/gpu";

    public const string PodmanNvidiaSetupCommand =
        "podman machine ssh \"sudo sh -lc 'curl -s -L https://nvidia.github.io/libnvidia-container/stable/rpm/nvidia-container-toolkit.repo > /etc/yum.repos.d/nvidia-container-toolkit.repo && yum install -y nvidia-container-toolkit && mkdir -p /etc/cdi && nvidia-ctk cdi generate --output=/etc/cdi/nvidia.yaml && nvidia-ctk cdi list'\"";

    public static bool IsImagePresent()
    {
        // Either runtime's image counts — whichever the ladder resolved is what a run uses.
        var resolved = LBMContainerRuntime.Resolve(LBMRuntimeKind.Auto);
        if (resolved is null)
        {
            return false;
        }

        // `image inspect` exits 0 only when the named image exists locally; "{{.Id}}" keeps output tiny.
        var r = LBMProcess.RunCaptured(resolved.Value.Executable,
            new[] { "image", "inspect", LBMContainerRuntime.DefaultImage, "--format", "{{.Id}}" }, timeoutMs: 15000);
        return r.ExitCode == 0; // unreachable daemon => false, not an exception
    }

    /// <summary>
    /// Pulls the CPU image, and the CUDA image when an NVIDIA GPU is present, preferring Podman over Docker.
    /// Without any container runtime the native, container-free solver is installed instead.
    /// </summary>
    public static string Install(CancellationToken ct = default)
    {
        // Install prefers Podman explicitly, which can differ from the Auto order that
        // IsImagePresent checks.
        var resolved = LBMContainerRuntime.Resolve(LBMRuntimeKind.Podman)
                       ?? LBMContainerRuntime.Resolve(LBMRuntimeKind.Docker);
        if (resolved is null)
        {
            return "No container runtime found (Docker Desktop / podman). "
                   + "Installing the native, container-free solver instead — this is the supported "
                   + "path on a machine that cannot run containers." + "\n"
                   + LBMNativeInstaller.Install(forceCpu: false, ct);
        }

        string output = PullImage(resolved.Value.Executable, LBMContainerRuntime.DefaultImage);
        // The CUDA image is pulled only when nvidia-smi succeeds on this host.
        if (HasNvidiaGpu())
        {
            output += PullImage(resolved.Value.Executable, LBMContainerRuntime.DefaultGpuImage);
        }
        else
        {
            output += "No NVIDIA GPU detected — skipped the CUDA image (" + LBMContainerRuntime.DefaultGpuImage + ")." + "\n";
        }

        return output;
    }

    public static string GetPodmanNvidiaCdiNotice()
    {
        // The notice applies only to Windows hosts with an NVIDIA GPU whose Auto runtime resolves
        // to Podman.
        if (!OperatingSystem.IsWindows() || !HasNvidiaGpu())
        {
            return string.Empty;
        }

        var resolved = LBMContainerRuntime.Resolve(LBMRuntimeKind.Auto);
        if (resolved?.Kind != LBMRuntimeKind.Podman)
        {
            return string.Empty;
        }

        // Probe inside the Podman machine: nvidia-ctk missing, or no nvidia.com/gpu=all, means the
        // GPU rungs cannot launch until the one-time setup is done.
        var check = LBMProcess.RunCaptured(resolved.Value.Executable, new[] { "machine", "ssh", "command -v nvidia-ctk" }, timeoutMs: 15000);
        if (check.ExitCode != 0)
        {
            return "NVIDIA GPU detected, but nvidia-ctk is missing inside the Podman machine. "
                   + "LBM GPU runs will fall back to CPU. Run once in PowerShell to enable GPU LBM:" + "\n"
                   + PodmanNvidiaSetupCommand + "\n"
                   + $"Podman GPU setup guide: {PodmanGpuGuideUrl}";
        }

        var cdiCheck = LBMProcess.RunCaptured(resolved.Value.Executable, new[] { "machine", "ssh", "nvidia-ctk cdi list" }, timeoutMs: 20000);
        // Both streams are searched, since the device name may show up on either one.
        string cdiOutput = cdiCheck.Stdout + "\n" + cdiCheck.Stderr;
        if (cdiCheck.ExitCode != 0 || !cdiOutput.Contains("nvidia.com/gpu=all", StringComparison.OrdinalIgnoreCase))
        {
            return "NVIDIA Container Toolkit is installed, but Podman's nvidia.com/gpu=all CDI device is unavailable. "
                   + "LBM GPU runs will fall back to CPU. Run once in PowerShell to enable GPU LBM:" + "\n"
                   + PodmanNvidiaSetupCommand + "\n"
                   + $"Podman GPU setup guide: {PodmanGpuGuideUrl}";
        }

        return string.Empty;
    }

    private static string PullImage(string executable, string image)
    {
        // 600000 ms is ten minutes, which is the figure the timeout message below reports.
        var r = LBMProcess.RunCaptured(executable, new[] { "pull", image }, timeoutMs: PullTimeoutMs);
        if (r.ExitCode == 0)
        {
            return "Pulled " + image + "." + "\n";
        }

        if (r.TimedOut)
        {
            return "Error: pulling " + image + " timed out after " + (PullTimeoutMs / 60_000) + " minutes." + "\n";
        }

        // When stderr is blank, stdout is used; only the last line is kept, as it usually carries
        // the final error.
        string message = string.IsNullOrWhiteSpace(r.Stderr) ? r.Stdout.Trim() : r.Stderr.Trim();
        string[] lines = message.Split('\n');
        // An empty message has no useful line, so "unknown error" is shown instead.
        string last = message.Length > 0 ? lines[^1].Trim() : "unknown error";
        return $"Error pulling {image}: {last}" + "\n";
    }

    public static bool HasNvidiaGpu()
    {
        return LBMProcess.RunCaptured("nvidia-smi", new[] { "-L" }, timeoutMs: 10000).ExitCode == 0;
    }
}
