using System.Text.RegularExpressions;

namespace GalsaNex;

// Asks a running solver to write and stop by setting stopAt in system/controlDict to writeNow.
public static class GracefulStop
{
    public enum Outcome
    {
        Patched,
        AlreadyWriteNow,
        Missing
    }

    /// <summary>
    /// Any stopAt value → writeNow. No-op if the text is unchanged. Missing when the case has no system/controlDict.
    /// </summary>
    public static Outcome PatchStopAtWriteNow(string caseDir)
    {
        var controlPath = Path.Combine(caseDir, "system", "controlDict");
        if (!File.Exists(controlPath)) return Outcome.Missing;
        var text = File.ReadAllText(controlPath);
        // Rewrites every "stopAt <word>;" entry. When there is no such entry the text is
        // unchanged, and the result is also AlreadyWriteNow.
        var patched = Regex.Replace(text, @"stopAt\s+\w+;", "stopAt          writeNow;");
        if (patched == text) return Outcome.AlreadyWriteNow;
        File.WriteAllText(controlPath, patched);
        return Outcome.Patched;
    }
}
