using System.Reflection;

namespace GalsaNex.Node;

/// <summary>
/// What build of the node is running, and the platform it runs on.
/// </summary>
public sealed record BuildIdentity(string Version, string Commit, string Platform)
{
    /// <summary>How many characters of the commit the printed name carries.</summary>
    public const int CommitChars = 8;

    /// <summary>The build as a name: <c>1.19.0.861+7f3625e6</c>. Without a commit it is the
    /// version and the word <c>nocommit</c>.</summary>
    public string Build => $"{Version}+{(Commit.Length == 0 ? "nocommit" : Commit[..Math.Min(CommitChars, Commit.Length)])}";

    /// <summary>Reads the informational version stamped at compile time. Where the attribute is
    /// absent the assembly version is used, and "0.0.0" without that.</summary>
    public static BuildIdentity Of(Assembly assembly)
    {
        // Null when the assembly carries no such attribute.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var fallback = assembly.GetName().Version?.ToString() ?? "0.0.0";
        return Parse(informational, fallback, PortablePlatform());
    }

    /// <summary>`InformationalVersion` is `version` plus, when the text after it is a hex
    /// commit, `+sha`. Any other text after the plus is dropped and no commit is recorded.</summary>
    public static BuildIdentity Parse(string? informational, string fallbackVersion, string platform)
    {
        if (string.IsNullOrWhiteSpace(informational))
            return new BuildIdentity(fallbackVersion, "", platform);

        var plus = informational.IndexOf('+');
        // A plus at index 0, or no plus at all, keeps the whole text as the version.
        if (plus <= 0) return new BuildIdentity(informational.Trim(), "", platform);

        var tail = informational[(plus + 1)..].Trim();
        // For example, "1.2+abc123" records commit "abc123", while "1.2+local.build" keeps "1.2"
        // with no commit.
        if (tail.Length == 0 || !tail.All(Uri.IsHexDigit))
            return new BuildIdentity(informational[..plus].Trim(), "", platform);

        return new BuildIdentity(informational[..plus].Trim(), tail.ToLowerInvariant(), platform);
    }

    /// <summary>The operating system (<c>win</c>, <c>osx</c> or <c>linux</c>) and the
    /// architecture, as <c>os-arch</c>.</summary>
    public static string PortablePlatform()
    {
        var os = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "win"
               : System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "osx"
               : "linux";

        // Any architecture not listed, x64 included, is reported as x64.
        var arch = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.X86 => "x86",
            System.Runtime.InteropServices.Architecture.Arm => "arm",
            _ => "x64",
        };
        return $"{os}-{arch}";
    }

    /// <summary>The build this assembly was compiled as, read once.</summary>
    public static BuildIdentity Current { get; } = Of(typeof(BuildIdentity).Assembly);
}
