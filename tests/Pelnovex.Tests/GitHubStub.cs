using System.Diagnostics;

namespace Pelnovex.Tests;

/// <summary>Starts stubs/services/github.py on a free port over a folder the test fills, and points
/// the GitHub settings at it for the life of the test.</summary>
sealed class GitHubStub : IDisposable
{
    readonly Process _process;
    public string DataRoot { get; } = Directory.CreateTempSubdirectory("pelnovex-github-").FullName;

    public GitHubStub()
    {
        string script = Path.Combine(RepositoryRoot, "stubs", "services", "github.py");
        _process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, DataRoot, "0" }, RedirectStandardOutput = true })!;
        string port = _process.StandardOutput.ReadLine()!.Split(' ')[^1];
        Environment.SetEnvironmentVariable("GALREDOR_GITHUB_API", "http://127.0.0.1:" + port);
        Environment.SetEnvironmentVariable("GALREDOR_GITHUB_RAW", "http://127.0.0.1:" + port);
    }

    public void Add(string owner, string repo, string branch, string path, string content)
    {
        string file = Path.Combine(DataRoot, owner, repo, branch, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    public static string RepositoryRoot { get; } = Root();

    static string Root([System.Runtime.CompilerServices.CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(DataRoot, true);
    }
}
