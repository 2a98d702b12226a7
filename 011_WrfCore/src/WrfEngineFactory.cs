namespace Wrf.Core;

/// <summary>
/// Picks an execution engine, either the one asked for or the first available in a fixed order.
/// </summary>
public static class WrfEngineFactory
{
    /// <summary>
    /// <paramref name="kind"/> null means "autodetect": WSL first, then the
    /// native build, then a container.
    /// </summary>
    public static IWrfEngine Create(WrfEngineKind? kind = null, string? image = null, string? wslDistro = null, string? containerCli = null)
    {
        // An explicit kind is honoured even when that engine reports itself unavailable; only
        // autodetect checks availability.
        if (kind is not null)
        {
            return kind switch
            {
                WrfEngineKind.Wsl => new WslWrfEngine(wslDistro),
                WrfEngineKind.NativeWindows => new NativeWindowsWrfEngine(),
                WrfEngineKind.Container => new ContainerWrfEngine(image, containerCli),
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown engine."),
            };
        }

        // Array order is the autodetect priority, so reordering it changes which engine wins when
        // several are available.
        var engines = new IWrfEngine[]
        {
            new WslWrfEngine(wslDistro), new NativeWindowsWrfEngine(), new ContainerWrfEngine(image, containerCli),
        };

        // Nothing available at all still returns an engine, so the failure can
        // say what it needs.
        return engines.FirstOrDefault(e => e.Unavailable() is null) ?? engines[0];
    }

    /// <summary>What is available on this machine and what each one lacks.</summary>
    public static IReadOnlyList<(WrfEngineKind Kind, string Name, string? Unavailable)> Survey(
        string? image = null, string? wslDistro = null, string? containerCli = null)
        => new IWrfEngine[]
           {
               new WslWrfEngine(wslDistro), new NativeWindowsWrfEngine(), new ContainerWrfEngine(image, containerCli),
           }
           .Select(e => (e.Kind, e.Name, e.Unavailable()))
           .ToList();
}
