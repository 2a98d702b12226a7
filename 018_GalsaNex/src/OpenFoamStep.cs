namespace GalsaNex;

/// <summary>
/// One step of an OpenFOAM run script: its order, name, the log it tees into and the shell
/// commands it runs. A step may declare a file it is expected to produce.
/// </summary>
public sealed class OpenFoamStep
{
    public OpenFoamStep(int order, string name, string logFile, IReadOnlyList<string> commands,
        bool producesOutput = false, string? expectedOutput = null)
    {
        Order = order;
        Name = name;
        LogFile = logFile;
        Commands = commands;
        ProducesOutput = producesOutput;
        ExpectedOutput = expectedOutput;
    }

    public int Order { get; }
    public string Name { get; }
    public string LogFile { get; }
    public IReadOnlyList<string> Commands { get; }

    /// <summary>True when the step writes <see cref="ExpectedOutput"/>.</summary>
    public bool ProducesOutput { get; }

    /// <summary>The file the step is expected to write, e.g. terrain.obj, or null.</summary>
    public string? ExpectedOutput { get; }
}
