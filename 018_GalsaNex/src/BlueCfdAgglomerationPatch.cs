/*
 * Detects and applies a text edit to an agglomeration source file inside the resolved blueCFD-Core
 * tree. ApplyToSource rewrites each indexed -1.0 assignment into a set call followed by a comment
 * containing PatchedMarker. GetState later reads the file and classifies it by looking for that
 * marker or for the untouched e1 assignment. SedExpression encodes the same rewrite for a shell
 * step.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace GalsaNex;

/// <summary>
/// Source patch for OpenFOAM-12's pairPatchAgglomeration.C in a blueCFD-Core install.
/// Each <c>facePairWeight_[e] = -1.0;</c> assignment is rewritten to
/// <c>facePairWeight_.set(e, -1.0);</c> and tagged with <see cref="PatchedMarker"/>, so the
/// patch state can be detected later. <see cref="SedExpression"/> performs the same edit
/// as a sed script.
/// </summary>
public static class BlueCfdAgglomerationPatch
{
    public const string PatchedMarker =
        "GalreDor faceAgglomerate non-adjacent-pair fix";
    public const string UnpatchedFragment = "facePairWeight_[e1] = -1.0;";
    /// <summary>
    /// The \? makes the digit optional, so it matches the same e, e1 and e2 indexes as
    /// AssignmentPattern.
    /// </summary>
    public const string SedExpression =
        @"s|facePairWeight_\[\(e[12]\?\)\] = -1\.0;|" +
        @"facePairWeight_.set(\1, -1.0); // GalreDor faceAgglomerate non-adjacent-pair fix|";

    public const string SourceRelativePath =
        @"OpenFOAM-12/src/fvAgglomerationMethods/pairPatchAgglomeration/pairPatchAgglomeration.C";

    /// <summary>
    /// Rebuilt on each read from CoreDir, so it follows the environment variable, the detected
    /// installs or the default root.
    /// </summary>
    public static string SourcePath =>
        Path.Combine(BlueCfdConfig.CoreDir, "OpenFOAM-12", "src",
            "fvAgglomerationMethods", "pairPatchAgglomeration", "pairPatchAgglomeration.C");

    private static readonly Regex AssignmentPattern =
        new(@"facePairWeight_\[(e[12]?)\] = -1\.0;", RegexOptions.Compiled);

    /// <summary>
    /// Null or empty input comes back as is. For example, facePairWeight_[e2] = -1.0; becomes
    /// facePairWeight_.set(e2, -1.0); plus the marker comment. A second pass finds no bracketed
    /// form left, so reapplying changes nothing.
    /// </summary>
    public static string? ApplyToSource(string? source)
    {
        if (string.IsNullOrEmpty(source))
            return source;
        return AssignmentPattern.Replace(
            source,
            m => "facePairWeight_.set(" + m.Groups[1].Value + ", -1.0); " +
                 "// GalreDor faceAgglomerate non-adjacent-pair fix");
    }

    public enum State { SourceMissing, Unpatched, Applied, Unrecognized }

    public static State GetState() => GetState(SourcePath);

    public static State GetState(string sourcePath)
    {
        if (!File.Exists(sourcePath))
            return State.SourceMissing;
        string source;
        try { source = File.ReadAllText(sourcePath); }
        catch (IOException) { return State.SourceMissing; }

        // The marker is checked first, so a file holding both the marker and an untouched e1 line
        // counts as Applied.
        if (source.Contains(PatchedMarker, StringComparison.Ordinal))
            return State.Applied;
        if (source.Contains(UnpatchedFragment, StringComparison.Ordinal))
            return State.Unpatched;
        return State.Unrecognized;
    }

    /// <summary>Human-readable one-liner describing a patch state.</summary>
    public static string Describe(State state) => state switch
    {
        State.Applied =>
            "faceAgglomerate fix applied (pairPatchAgglomeration non-adjacent-pair barrier).",
        State.Unpatched =>
            "faceAgglomerate fix NOT applied — UMF radiation pre-processing can abort with '(a b) not found in table' on some CPU counts; run Install/Reinstall UMF to patch and rebuild libpairPatchAgglomeration.",
        State.Unrecognized =>
            "pairPatchAgglomeration.C differs from the known blueCFD-Core 2024-1 layout (possibly fixed upstream) — GalreDor faceAgglomerate patch not applicable.",
        _ => "pairPatchAgglomeration.C not found — blueCFD-Core sources incomplete?",
    };
}
