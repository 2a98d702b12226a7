using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Palm.Core;

namespace Palm;

/// <summary>Removes a case's PALM artifacts: the JOBS tree, the live-run tmp tree and the launch script.</summary>
public static class PalmCaseCleanup
{
    /// <summary>A tmp tree written to within this window counts as a run in progress.</summary>
    public static readonly TimeSpan LiveWindow = TimeSpan.FromMinutes(2);

    private static readonly string[] ScriptExtensions = [".sh", ".cmd"];

    /// <summary>Whether palmrun's tmp tree of the case was written to within <see cref="LiveWindow"/> of <paramref name="nowUtc"/>.</summary>
    public static bool LooksLikeLiveRun(string caseDirectory, DateTime nowUtc)
    {
        var tmp = PalmCasePaths.TmpDirectory(caseDirectory);
        if (!Directory.Exists(tmp)) return false;
        return new DirectoryInfo(tmp).EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
            .Append(new DirectoryInfo(tmp))
            .Any(entry => nowUtc - entry.LastWriteTimeUtc < LiveWindow);
    }

    /// <summary>Deletes the artifacts and says what went; the case folder and anything else in it stay.</summary>
    public static string Clear(string caseDirectory)
    {
        var removed = new List<string>();
        foreach (var directory in new[] { Path.Combine(caseDirectory, "JOBS"), PalmCasePaths.TmpDirectory(caseDirectory) })
        {
            if (!Directory.Exists(directory)) continue;
            Directory.Delete(directory, true);
            removed.Add(Path.GetFileName(directory) + "/");
        }
        foreach (var extension in ScriptExtensions)
        {
            var script = PalmCasePaths.LaunchScriptPath(caseDirectory, extension);
            if (!File.Exists(script)) continue;
            File.Delete(script);
            removed.Add(Path.GetFileName(script));
        }
        return removed.Count == 0
            ? $"nothing to clear in {caseDirectory}"
            : $"cleared {string.Join(", ", removed)} from {caseDirectory}";
    }
}
