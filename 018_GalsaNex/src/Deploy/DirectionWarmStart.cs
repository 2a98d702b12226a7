using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalsaNex.Deploy;

/// <summary>
/// Starts a swept direction from the previous direction's solution: the
/// source case's fields are spliced onto this case's time 0, rotated through
/// the angle between the two flow directions.
///
/// Restoring the cold start is part of applying a warm one: the previous
/// direction's field has to be gone before this one's is kept, so the field
/// at a freshly generated run's time 0 is the cold start whether or not the
/// sweep is warm.
/// </summary>
public static class DirectionWarmStart
{
    /// <summary>Where the cold start's time 0 lives while a warm one is there — <c>0</c> holds the warm start.</summary>
    public const string ColdStartFolder = ".e3d-cold-0";

    // Staging directories: each is removed whenever the cold start is
    // restored, so a run killed part-way leaves nothing that is taken for a
    // finished time 0.
    private const string ColdStartStaging = ".e3d-cold-0.partial";
    private const string WarmStaging = ".e3d-warm-0.partial";

    /// <summary>The record kept in the case directory about how this direction's run was started.</summary>
    public const string RecordFile = ".e3d-warm-start";

    /// <summary>The record field that says whether the run's field came from a warm start.</summary>
    public const string FieldFromWarmStart = "field_from_warm_start";

    /// <summary>
    /// Sets the case's time 0 back to the cold start, removing any staging
    /// left behind. Returns <c>false</c> when there is no stored cold start.
    /// </summary>
    public static bool RestoreColdStart(string caseDir)
    {
        LinkSafeDelete.Tree(Path.Combine(caseDir, WarmStaging));
        LinkSafeDelete.Tree(Path.Combine(caseDir, ColdStartStaging));

        var cold = Path.Combine(caseDir, ColdStartFolder);
        // Returning false here leaves time 0 as it is; the staging directories above are still
        // cleared.
        if (!Directory.Exists(cold)) return false; // already at the cold start — the sweep does not always provision one

        var time0 = Path.Combine(caseDir, "0");
        LinkSafeDelete.Tree(time0);
        // Time 0 is deleted before the move because a directory move does not replace an existing
        // target.
        Directory.Move(cold, time0); // the staging and its parent are one volume
        return true;
    }

    /// <summary>
    /// Builds a direction's time 0 from the fields in
    /// <paramref name="sourceTimeDir"/>, rotated by <paramref name="rotateDegrees"/>.
    /// Returns the field names spliced — every field of <see cref="Fields"/>
    /// present in both. Throws unless they share U and p.
    ///
    /// The spliced files are written to a staging directory and only then
    /// moved into time 0; on any failure the cold start is restored, so a
    /// half-written time 0 is never left behind.
    /// </summary>
    public static IReadOnlyList<string> Apply(
        string caseDir, string sourceTimeDir, double rotateDegrees, long? expectedCells = null)
    {
        var zero = Path.Combine(caseDir, "0");
        if (!Directory.Exists(zero)) throw new DirectoryNotFoundException($"{zero} does not exist");

        // A warm start built on top of the last direction's result would not
        // be what it says it is. Restoring first is a no-op the first time
        // through, and is what lets a caller apply this to a direction that has
        // been run before.
        RestoreColdStart(caseDir);

        // Fields order is kept, so U comes before p and the rest; only fields present in both
        // directories are spliced.
        var names = Fields.Where(f =>
            File.Exists(Path.Combine(zero, f)) && File.Exists(Path.Combine(sourceTimeDir, f))).ToList();

        // U and p are the minimum a warm start needs; the message lists what was shared so a
        // mismatched source can be told apart from an empty one.
        if (!names.Contains("U") || !names.Contains("p"))
            throw new InvalidDataException(
                $"no U and p to start from: {sourceTimeDir} and {zero} share only " +
                $"{(names.Count == 0 ? "nothing" : string.Join(", ", names))}");

        var cold = Path.Combine(caseDir, ColdStartFolder);
        var coldStaging = Path.Combine(caseDir, ColdStartStaging);
        // The cold start is copied to staging and then renamed, so the cold-start folder only ever
        // appears complete; a kill mid-copy leaves only staging, which the next restore removes.
        CopyDirectory(zero, coldStaging);
        Directory.Move(coldStaging, cold);

        var staging = Path.Combine(caseDir, WarmStaging);
        try
        {
            Directory.CreateDirectory(staging);
            long? expected = expectedCells;
            foreach (var name in names)
            {
                // The cold copy, not time 0, is the splice target, so the non-field contents and
                // boundary entries come from the untouched cold start even if time 0 changes.
                var spliced = FieldSplice.SpliceFile(
                    Path.Combine(sourceTimeDir, name), Path.Combine(cold, name),
                    Path.Combine(staging, name), rotateDegrees, expected);
                // Only the first field's cell count is taken as the expectation when the caller
                // gives none; Fields lists U first, so every later field is checked against U's
                // count.
                expected ??= spliced.Count; // U first, so p and the rest already have a count
            }

            // Files move into time 0 only after every field has spliced, so a splice failure never
            // touches time 0 itself.
            foreach (var name in names)
                File.Move(Path.Combine(staging, name), Path.Combine(zero, name), overwrite: true);

            LinkSafeDelete.Tree(staging);
        }
        catch
        {
            // Never leave a half-spliced time 0 behind — restore the cold start.
            RestoreColdStart(caseDir);
            // The original exception is rethrown after the restore, so the caller sees the splice
            // failure, not the cleanup.
            throw;
        }
        return names;
    }

    /// <summary>
    /// The horizontal flow direction of this case, normalised — the x and y
    /// components of <c>flowDir</c> in its <c>ABLConditions</c>. <c>null</c>
    /// when that is absent or unreadable, or when its horizontal part is
    /// (close to) zero, which makes the turn angle between two directions
    /// undefined.
    /// </summary>
    public static (double X, double Y)? FlowDirection(string caseDir)
    {
        // Only the x and y components are parsed to numbers; the third only has to be present,
        // since the rotation is about the vertical.
        var m = Regex.Match(ReadAbl(caseDir) ?? "", @"(?m)^\s*flowDir\s*\(\s*(\S+)\s+(\S+)\s+(\S+)\s*\)\s*;");
        if (!m.Success ||
            !double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var fx) ||
            !double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var fy)) return null;

        var mag = Math.Sqrt(fx * fx + fy * fy);
        // For example, flowDir (3 4 0) gives (0.6, 0.8); a vertical-only or zero vector gives
        // null.
        return mag > 1e-9 ? (fx / mag, fy / mag) : null;
    }

    /// <summary>The reference wind speed of the inlet profile — its <c>Uref</c>. <c>null</c> without an ABLConditions.</summary>
    public static double? ReferenceSpeed(string caseDir)
    {
        var m = Regex.Match(ReadAbl(caseDir) ?? "", @"(?m)^\s*Uref\s+([^;\s]+)\s*;");
        return m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var u) ? u : null;
    }

    /// <summary>
    /// The signed angle, in degrees, that field data defined at
    /// <paramref name="from"/> must be rotated about the vertical to be valid
    /// at <paramref name="to"/>.
    /// </summary>
    public static double RotationDegrees((double X, double Y) from, (double X, double Y) to) =>
        Math.Atan2(from.X * to.Y - from.Y * to.X, from.X * to.X + from.Y * to.Y) * 180.0 / Math.PI;

    /// <summary>
    /// Writes the record of how <paramref name="caseDir"/>'s solve was started
    /// into the case directory. Failures to write are ignored.
    /// </summary>
    public static void WriteRecord(string caseDir, JsonObject record)
    {
        try
        {
            File.WriteAllText(Path.Combine(caseDir, RecordFile),
                record.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The record this case's solve left, or <c>null</c> — including when it is absent or unreadable.</summary>
    public static JsonObject? ReadRecord(string caseDir)
    {
        try
        {
            var f = Path.Combine(caseDir, RecordFile);
            // Valid JSON that is not an object, such as an array, also yields null.
            return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) as JsonObject : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Removes this case's record of how its solve was started.</summary>
    public static void ClearRecord(string caseDir)
    {
        try { File.Delete(Path.Combine(caseDir, RecordFile)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Marks an existing record as solved again from the cold start, noting
    /// <paramref name="why"/>. Does nothing without a record.
    /// </summary>
    public static void MarkStartedCold(string caseDir, string why)
    {
        var record = ReadRecord(caseDir);
        if (record is null) return;
        // Only a record whose flag is already the boolean false is left as it is.
        if (record[FieldFromWarmStart] is JsonValue v && v.TryGetValue<bool>(out var w) && !w) return;
        record[FieldFromWarmStart] = false;
        record["solved_again_from_cold_start"] = why;
        WriteRecord(caseDir, record);
    }

    private static string? ReadAbl(string caseDir)
    {
        try
        {
            var p = Path.Combine(caseDir, "0", "ABLConditions");
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void CopyDirectory(string from, string to)
    {
        // Any earlier copy at the target is removed first, because File.Copy without overwrite
        // throws on an existing file.
        LinkSafeDelete.Tree(to);
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from))
            CopyDirectory(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>
    /// The fields that are spliced, in order — U first.
    /// </summary>
    public static readonly IReadOnlyList<string> Fields = ["U", "p", "k", "epsilon", "omega", "nut"];
}
