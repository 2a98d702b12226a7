using System;
using System.Linq;
using System.Text;

namespace Outdoor.ML;

/// <summary>
/// Naming of the directories where the CoreML execution provider keeps its
/// compiled models.
/// </summary>
internal static class CoreMlCache
{
    /// <summary>
    /// Stable per-model subdirectory name from the model's file name, size, write
    /// time and the ONNX Runtime version, so an edited model or another runtime
    /// gets a directory of its own.
    /// </summary>
    public static string DirectoryName(string? modelPath, long length, DateTime lastWriteUtc, string? ortVersion)
    {
        var stem = modelPath ?? "model";
        // Handles both separators whatever the current platform.
        var slash = Math.Max(stem.LastIndexOf('/'), stem.LastIndexOf('\\'));
        if (slash >= 0) stem = stem[(slash + 1)..];
        var dot = stem.LastIndexOf('.');
        // dot > 0 keeps a leading-dot name such as ".onnx" whole instead of emptying it.
        if (dot > 0) stem = stem[..dot];

        var safe = new StringBuilder(stem.Length);
        foreach (var c in stem)
            safe.Append(char.IsLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_');
        // Reached when the path ends in a separator, so the name never starts with '-'.
        if (safe.Length == 0) safe.Append("model");

        // A missing runtime version still gives a well-formed name.
        var version = string.IsNullOrWhiteSpace(ortVersion) ? "unknown" : ortVersion.Trim();
        return $"{safe}-{length}-{lastWriteUtc.Ticks}-ort{version}";
    }

    /// <summary>
    /// True for a non-empty directory name made only of decimal digits.
    /// </summary>
    public static bool IsLegacyEntry(string? directoryName)
    {
        // Null or empty is not a digit-only name.
        if (string.IsNullOrEmpty(directoryName)) return false;
        foreach (var c in directoryName)
            if (c is < '0' or > '9')
                return false;
        return true;
    }
}
