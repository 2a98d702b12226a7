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
        (_process, string url) = GalreDor.Tests.Services.Start("github.py", DataRoot, "0");
        Environment.SetEnvironmentVariable("GALREDOR_GITHUB_API", url);
        Environment.SetEnvironmentVariable("GALREDOR_GITHUB_RAW", url);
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
