/*
 * Holds the rotation, centre, ground height, reference speed and optional case origin that map
 * world coordinates into the wind-aligned case frame, and stores them as a plain key = value text
 * file in the case directory. FromFrame captures a frame plus a speed, Write saves it, Read parses
 * it back and ToFrame rebuilds the frame. Read throws FileNotFoundException until Write has run
 * for that directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LBM;

/// <summary>
/// World&lt;-&gt;case (wind-aligned) frame mapping persisted beside the engine's other outputs.
/// </summary>
public sealed class LBMCaseMeta
{
    public const string FileName = "eddy_lbm_meta.txt";

    public double RotationRadians { get; set; }

    public double CenterX { get; set; }

    public double CenterY { get; set; }

    public double GroundZ { get; set; }

    public double ReferenceSpeed { get; set; }

    public double? CaseOriginX { get; set; }

    public double? CaseOriginY { get; set; }

    /// <summary>Rebuild the world→case mapping for the results backend.</summary>
    public LBMWindFrame ToFrame() => new(
        Math.Cos(-RotationRadians),
        Math.Sin(-RotationRadians),
        CenterX,
        CenterY,
        GroundZ,
        CaseOriginX ?? CenterX,
        CaseOriginY ?? CenterY);

    /// <summary>Capture a mapping for the results backend.</summary>
    public static LBMCaseMeta FromFrame(LBMWindFrame frame, double referenceSpeed) => new()
    {
        RotationRadians = frame.RotationRadians,
        CenterX = frame.CenterX,
        CenterY = frame.CenterY,
        GroundZ = frame.GroundZ,
        ReferenceSpeed = referenceSpeed,
        CaseOriginX = frame.CaseOriginX,
        CaseOriginY = frame.CaseOriginY,
    };

    /// <summary>
    /// Every double is written with the round-trip "R" format in the invariant culture, so Read,
    /// which also parses with the invariant culture, gets back the same values on any machine
    /// locale.
    /// </summary>
    public string Write(string caseDirectory)
    {
        // Creating the directory first lets Write target a case folder that does not exist yet.
        Directory.CreateDirectory(caseDirectory);
        var path = Path.Combine(caseDirectory, FileName);
        var inv = CultureInfo.InvariantCulture;
        var lines = new List<string>
        {
            "# GalreDor LBM case metadata: world <-> case frame mapping.",
            $"rotation_radians = {RotationRadians.ToString("R", inv)}",
            $"center_x = {CenterX.ToString("R", inv)}",
            $"center_y = {CenterY.ToString("R", inv)}",
            $"ground_z = {GroundZ.ToString("R", inv)}",
            $"reference_speed = {ReferenceSpeed.ToString("R", inv)}",
        };
        // The origin lines are written only when set, so after Read an unset origin stays null and
        // ToFrame falls back to the centre.
        if (CaseOriginX is double ox) lines.Add($"case_origin_x = {ox.ToString("R", inv)}");
        if (CaseOriginY is double oy) lines.Add($"case_origin_y = {oy.ToString("R", inv)}");
        // Lines are joined with "\n" plus a final newline, and any existing file is overwritten.
        File.WriteAllText(path, string.Join("\n", lines) + "\n");
        return path;
    }

    /// <summary>
    /// Settings missing from the file keep their defaults (0, or null for the origins), unknown
    /// keys are ignored, and a repeated key keeps its last value.
    /// </summary>
    public static LBMCaseMeta Read(string caseDirectory)
    {
        var path = Path.Combine(caseDirectory, FileName);
        if (!File.Exists(path))
            throw new FileNotFoundException(
                $"LBM case metadata not found: {path}. Re-run Prepare on the LBM Run component.", path);

        var meta = new LBMCaseMeta();
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // The first '=' splits the line: "center_x = 12.5" gives the key "center_x" and the
            // value 12.5.
            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            var key = line[..eq].Trim();
            // A value that does not parse as a number skips the whole line and leaves the property
            // unchanged.
            if (!double.TryParse(line[(eq + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                continue;
            switch (key)
            {
                case "rotation_radians": meta.RotationRadians = value; break;
                case "center_x": meta.CenterX = value; break;
                case "center_y": meta.CenterY = value; break;
                case "ground_z": meta.GroundZ = value; break;
                case "reference_speed": meta.ReferenceSpeed = value; break;
                case "case_origin_x": meta.CaseOriginX = value; break;
                case "case_origin_y": meta.CaseOriginY = value; break;
            }
        }
        return meta;
    }
}
