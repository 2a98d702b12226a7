using System;
using System.Collections.Concurrent;

namespace Outdoor.ML;

/// <summary>
/// How many inference runs go at once: one ORT session per run. The concurrency
/// is capped by the execution provider and by <b>half the available memory
/// divided by a ~600 MB per-session pool</b>, re-read each run.
/// </summary>
internal static class InferenceConcurrency
{
    /// <summary>Memory budgeted for one concurrent session: 600 MB.</summary>
    public const long BytesPerConcurrentRun = 629_145_600L;

    /// <summary>Fraction of available memory the run may claim (the budget).</summary>
    public const double AvailableFraction = 0.5;

    /// <summary>Cap for the CPU execution provider.</summary>
    public const int CpuCap = 4;

    /// <summary>Cap for the CoreML execution provider.</summary>
    public const int CoreMlCap = 8;

    /// <summary>Cap for the DirectML execution provider.</summary>
    public const int DirectMlCap = 2;

    /// <summary>
    /// The concurrency for this run: <c>min(runs, providerCap)</c>, further
    /// capped by <paramref name="availableBytes"/> (≤ 0 = unknown → provider cap
    /// only). Never below 1.
    /// </summary>
    public static int Choose(int runs, int providerCap, long availableBytes)
    {
        // A single run, or zero or negative runs, needs no sharing, so the provider cap and memory
        // are not consulted.
        if (runs <= 1) return 1;
        // A provider cap of zero or below still allows one run.
        var width = Math.Min(runs, Math.Max(1, providerCap));
        if (availableBytes > 0)
        {
            // Example: 8 GB available (8,589,934,592 bytes) halved is 4 GB, and 4 GB / 600 MB
            // floors to 6 sessions.
            var byMemory = (int)Math.Floor(availableBytes * AvailableFraction / BytesPerConcurrentRun);
            // Too little memory for even one session still yields 1, so a run always proceeds.
            width = Math.Min(width, Math.Max(1, byMemory));
        }
        return width;
    }

    /// <summary>Plain-English reason, for the log line.</summary>
    public static string Describe(int width, int providerCap, long availableBytes)
    {
        if (availableBytes <= 0) return $"{width} concurrent (cap {providerCap} · memory unknown)";
        // Repeats the memory formula of Choose so the logged budget matches the chosen width;
        // change both together.
        var byMemory = Math.Max(1, (int)Math.Floor(availableBytes * AvailableFraction / BytesPerConcurrentRun));
        return $"{width} concurrent (cap {providerCap} · memory budget {byMemory} at {availableBytes / 1_073_741_824.0:F1} GB available)";
    }
}
