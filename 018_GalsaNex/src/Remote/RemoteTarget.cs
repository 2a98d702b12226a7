using System.Text.RegularExpressions;

namespace GalsaNex.Remote;

/// <summary>
/// A worker reached over SSH: the host (<c>user@host</c> or an <c>~/.ssh/config</c> alias), the folder under
/// the remote home that holds the jobs, and the worker's own CLI.
/// </summary>
public sealed class RemoteTarget
{
    public required string Host { get; init; }

    /// <summary>Null leaves the port to ssh and its config.</summary>
    public int? Port { get; init; }

    /// <summary>A private key for <c>ssh -i</c>; null uses the agent and the config's keys.</summary>
    public string? IdentityFile { get; init; }

    /// <summary>The folder that holds the jobs, relative to the remote home or absolute.</summary>
    public string RemoteRoot { get; init; } = "galredor-remote";

    /// <summary>The CLI on the worker; an absolute path when a non-interactive shell lacks it on PATH.</summary>
    public string RemoteCli { get; init; } = "E3D";

    /// <summary>
    /// Refuses a target that ssh would read as something else: a host that starts with '-' (an option) or
    /// holds spaces, a port out of range, a missing key file, an empty folder or CLI.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Host) || Host.StartsWith('-') || !Regex.IsMatch(Host, @"^[^\s'""`$;&|<>]+$"))
            throw new ArgumentException($"'{Host}' is not a host: give user@host or an ssh config alias.");
        if (Port is { } port && (port < 1 || port > 65535))
            throw new ArgumentException($"ssh port {port} is not 1-65535.");
        if (!string.IsNullOrEmpty(IdentityFile) && !File.Exists(IdentityFile))
            throw new FileNotFoundException("identity file not found: " + IdentityFile, IdentityFile);
        if (string.IsNullOrWhiteSpace(RemoteRoot) || RemoteRoot.IndexOfAny(['\n', '\r', '\0']) >= 0)
            throw new ArgumentException("the remote folder is empty or not a path.");
        if (string.IsNullOrWhiteSpace(RemoteCli))
            throw new ArgumentException("the remote CLI is empty.");
    }
}
