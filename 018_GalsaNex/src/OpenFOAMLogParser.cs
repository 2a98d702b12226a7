namespace GalsaNex;

public static class OpenFOAMLogParser
{
    public sealed class CheckMeshSummary { }
    public sealed class YPlusPatch { }
    public sealed class FoamVersion { }
    public sealed class OpenFOAMLogStatus { }
}
