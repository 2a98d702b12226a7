/*
 * A command-line host: it swaps in Windows Forms, checks the arguments, builds a host from the
 * executable's folder and writes that host's load messages to the error stream. It then either
 * lists what the host holds, or runs a definition file and prints the report. The exit code is 2
 * for bad usage, 1 when the run has problems, and 0 otherwise.
 */
namespace GrasshopperHost;

public static class Program
{
    const string Usage = "usage: GrasshopperHost list | run DEFINITION.json";

    public static int Main(string[] args)
    {
        // Before any plug-in type loads: Windows Forms comes from Mono here.
        Grasshopper.StandIn.MonoWindowsForms.Install();
        return Start(args, Console.Out, Console.Error);
    }

    /// <summary>
    /// Kept out of Main and never inlined, so the types this method uses are resolved only after
    /// Install has run.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static int Start(string[] args, TextWriter output, TextWriter error)
    {
        if (args.Length == 0 || (args[0] == "run" && args.Length < 2) || (args[0] != "list" && args[0] != "run"))
        {
            error.WriteLine(Usage);
            return 2;
        }
        var host = Host.FromFolder(AppContext.BaseDirectory);
        foreach (var message in host.LoadMessages) error.WriteLine(message);
        if (args[0] == "list")
        {
            output.Write(host.List());
            return 0;
        }
        var run = Run.FromFile(host, args[1]);
        output.Write(run.Report());
        return run.Problems.Count == 0 ? 0 : 1;
    }
}
