/*
 * Turns an LBMCaseSettings into the case XML with LINQ to XML and writes it to the case folder.
 * Build validates the settings first, then builds fixed sections for geometry, domain, inflow,
 * simulation and output. The inflow children depend on the inflow kind. Vegetation and ProbePoints
 * elements appear only when their lists are non-empty. Every number goes through F, so the text is
 * locale-independent and round-trips exactly. Write normalises line endings and saves the result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace LBM;

/// <summary>
/// Emits the GalreDorWindCase XML the engine reads directly.
/// </summary>
public static class LBMCaseXml
{
    public const string CaseFileName = "case.xml";
    public const string OutputDirName = "results";

    /// <summary>Probe snapshot CSV filename.</summary>
    public const string ProbeFileName = "probes.csv";

    /// <summary>Sentinel the engine writes when the run completes.</summary>
    public const string DoneFileName = "DONE.txt";

    /// <summary>Written by a run that fell back to the CPU backend.</summary>
    public const string CpuFallbackFileName = "RAN_ON_CPU.txt";

    public static string Build(LBMCaseSettings s)
    {
        // Validation runs before any element is built, so invalid settings throw and never yield
        // partial XML.
        s.Validate();

        // InflowTypeName throws ArgumentOutOfRangeException for an unmapped kind, so such a kind
        // fails here, before the switch below.
        var inflow = new XElement("Inflow", new XElement("Type", InflowTypeName(s.Inflow.Kind)));
        switch (s.Inflow.Kind)
        {
            case LBMInflowKind.LogLaw:
                inflow.Add(
                    Num("ReferenceSpeed", s.Inflow.ReferenceSpeed),
                    Num("ReferenceHeight", s.Inflow.ReferenceHeight),
                    Num("RoughnessLength", s.Inflow.RoughnessLength));
                break;
            case LBMInflowKind.Uniform:
                // A uniform inflow writes only ReferenceSpeed, under the element name Speed.
                inflow.Add(Num("Speed", s.Inflow.ReferenceSpeed));
                break;
            case LBMInflowKind.Table:
                var points = new XElement("Points");
                // Heights and speeds are paired by index; the height count sets how many Point
                // elements are written.
                for (var i = 0; i < s.Inflow.TableHeights.Count; i++)
                {
                    points.Add(new XElement("Point",
                        Num("Height", s.Inflow.TableHeights[i]),
                        Num("Speed", s.Inflow.TableSpeeds[i])));
                }
                inflow.Add(points);
                break;
        }
        // Jitter is written only when positive and the offset only when non-zero (negative offsets
        // are written too). Zero values leave these elements out.
        if (s.InflowDirectionJitterDegrees > 0)
            inflow.Add(Num("DirectionJitterDegrees", s.InflowDirectionJitterDegrees));
        if (s.InflowDirectionOffsetDegrees != 0)
            inflow.Add(Num("DirectionOffsetDegrees", s.InflowDirectionOffsetDegrees));

        var root = new XElement("GalreDorWindCase",
            new XElement("Geometry", new XElement("StlPath", s.GeometryStlFileName)),
            new XElement("Domain",
                Vec("Min", s.DomainMinX, s.DomainMinY, s.DomainMinZ),
                Vec("Max", s.DomainMaxX, s.DomainMaxY, s.DomainMaxZ),
                Num("Dx", s.GridSpacing)),
            inflow,
            new XElement("Simulation",
                Num("PhysViscosity", s.PhysViscosity),
                Num("PhysDensity", s.PhysDensity),
                Num("CharLatticeVelocity", s.CharLatticeVelocity),
                Num("SmagorinskyConstant", s.SmagorinskyConstant),
                Num("WarmupSeconds", s.WarmupSeconds),
                Num("AveragingSeconds", s.AveragingSeconds)),
            new XElement("Output",
                new XElement("OutputDir", OutputDirName),
                Num("VtkIntervalSeconds", s.VtkIntervalSeconds),
                Num("ProbeIntervalSeconds", s.ProbeIntervalSeconds),
                new XElement("ProbeGrid",
                    Vec("Min", s.ProbeMinX, s.ProbeMinY, s.ProbeMinZ),
                    Vec("Max", s.ProbeMaxX, s.ProbeMaxY, s.ProbeMaxZ),
                    Num("Spacing", s.ProbeSpacing))));

        if (s.Vegetation.Count > 0)
        {
            var vegetation = new XElement("Vegetation");
            foreach (var region in s.Vegetation)
            {
                vegetation.Add(new XElement("Region",
                    new XElement("StlPath", region.StlFileName),
                    Num("CanopyDragPerMeter", region.CanopyDragPerMeter)));
            }
            // Vegetation is inserted directly after Geometry, so it comes before Domain rather
            // than at the end of the root.
            root.Element("Geometry")!.AddAfterSelf(vegetation);
        }
        if (s.ProbePoints.Count > 0)
        {
            var points = new XElement("ProbePoints");
            foreach (var point in s.ProbePoints)
                points.Add(Vec("Point", point.X, point.Y, point.Z));
            // Explicit probe points are appended last inside Output, after ProbeGrid.
            root.Element("Output")!.Add(points);
        }
        // SaveOptions.None produces indented output.
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString(SaveOptions.None);
    }

    public static string Write(LBMCaseSettings settings, string caseDirectory)
    {
        Directory.CreateDirectory(caseDirectory);
        var path = Path.Combine(caseDirectory, CaseFileName);
        // CRLF is turned into LF so the file has the same line endings on every platform.
        // UTF8Encoding(false) writes no byte-order mark, and a trailing newline is added.
        var xml = Build(settings).Replace("\r\n", "\n");
        File.WriteAllText(path, xml + "\n", new System.Text.UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Converts the inflow kind to the lowercase name written in the Type element.
    /// </summary>
    internal static string InflowTypeName(LBMInflowKind kind) => kind switch
    {
        LBMInflowKind.LogLaw => "loglaw",
        LBMInflowKind.Uniform => "uniform",
        LBMInflowKind.Table => "table",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Uses "R" with the invariant culture, so 0.1 is always written as "0.1" with a dot, even
    /// under a comma-decimal locale.
    /// </summary>
    internal static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    private static XElement Num(string name, double v) => new(name, F(v));

    /// <summary>
    /// Writes a vector as one element with X, Y and Z child elements.
    /// </summary>
    private static XElement Vec(string name, double x, double y, double z) => new(name,
        new XElement("X", F(x)), new XElement("Y", F(y)), new XElement("Z", F(z)));
}
