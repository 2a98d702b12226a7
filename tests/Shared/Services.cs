using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace GalreDor.Tests;

/// <summary>Starts a replacement of stubs/services (python3 SCRIPT ARGS) and returns it with its base
/// address once it prints "listening on PORT".</summary>
static class Services
{
    public static string Folder { get; } = Here();

    static string Here([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "stubs", "services"));

    public static (Process Process, string Url) Start(string script, params string[] args)
    {
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(Folder, script));
        foreach (var a in args) info.ArgumentList.Add(a);
        var process = Process.Start(info)!;
        var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
        return (process, "http://127.0.0.1:" + line.Split(' ')[^1]);
    }
}
