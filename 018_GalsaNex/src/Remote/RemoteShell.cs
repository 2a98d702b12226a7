namespace GalsaNex.Remote;

/// <summary>
/// The command lines of the system's own <c>ssh</c> and <c>scp</c>: key login only (<c>BatchMode</c>), so
/// nothing ever waits for a password or a host-key answer, and POSIX quoting for what the remote shell reads.
/// </summary>
public static class RemoteShell
{
    /// <summary>Seconds ssh waits for the connection before giving up.</summary>
    public const int ConnectTimeoutSeconds = 20;

    /// <summary>
    /// The program to run: Windows' own OpenSSH client when it is installed, else the name, found on PATH.
    /// </summary>
    public static string Executable(string name)
    {
        if (OperatingSystem.IsWindows())
        {
            string system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", name + ".exe");
            if (File.Exists(system)) return system;
        }
        return name;
    }

    /// <summary>
    /// One argument for a POSIX shell: single-quoted, each embedded quote closed, escaped and reopened.
    /// </summary>
    public static string Quote(string value) => "'" + (value ?? "").Replace("'", "'\\''") + "'";

    /// <summary>ssh's arguments to run <paramref name="script"/> on the target's shell.</summary>
    public static IReadOnlyList<string> Ssh(RemoteTarget target, string script)
    {
        var args = Common(target, "-p");
        args.Add("--");
        args.Add(target.Host);
        args.Add(script);
        return args;
    }

    /// <summary>scp's arguments to copy a local file to <paramref name="remotePath"/> on the target.</summary>
    public static IReadOnlyList<string> Upload(RemoteTarget target, string localPath, string remotePath)
    {
        var args = Common(target, "-P");
        args.Add("--");
        args.Add(localPath);
        args.Add(target.Host + ":" + remotePath);
        return args;
    }

    /// <summary>scp's arguments to copy <paramref name="remotePath"/> on the target to a local file.</summary>
    public static IReadOnlyList<string> Download(RemoteTarget target, string remotePath, string localPath)
    {
        var args = Common(target, "-P");
        args.Add("--");
        args.Add(target.Host + ":" + remotePath);
        args.Add(localPath);
        return args;
    }

    // ssh takes the port as -p, scp as -P; the rest is shared.
    private static List<string> Common(RemoteTarget target, string portFlag)
    {
        var args = new List<string> { "-o", "BatchMode=yes", "-o", "ConnectTimeout=" + ConnectTimeoutSeconds };
        if (target.Port is { } port) { args.Add(portFlag); args.Add(port.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        if (!string.IsNullOrEmpty(target.IdentityFile)) { args.Add("-i"); args.Add(target.IdentityFile); }
        return args;
    }
}
