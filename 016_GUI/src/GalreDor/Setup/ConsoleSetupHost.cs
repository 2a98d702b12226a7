using System;

namespace GalreDor.Setup;

/// <summary>
/// Setup host for contexts with no panel to report into, such as headless
/// scripts. Lines go to stderr.
/// </summary>
public sealed class ConsoleSetupHost : ISetupHost
{
    /// <summary>
    /// Holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly ConsoleSetupHost Instance = new();

    public void Log(string line)
    {
        try
        {
            Console.Error.WriteLine(line);
        }
        catch (System.Exception)
        {
            // Nowhere useful to write; a logging failure must never fail setup.
        }
    }
}
