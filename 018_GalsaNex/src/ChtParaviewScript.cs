using System.Globalization;
using System.Text;

namespace GalsaNex;

/// <summary>
/// Builds a pvpython script that renders a conjugate-heat-transfer case's
/// temperature field from several camera directions, one image per view.
///
/// The script only presents the latest time of the case. It colours the
/// selected regions by <c>T</c>, pins one colour scale for every view so the
/// images can be compared side by side, and records any ParaView call that
/// fails in a gap list instead of silently skipping it.
/// </summary>
public static class ChtParaviewScript
{
    /// <summary>
    /// Each direction points from the model toward the camera, and every view keeps +z as up.
    /// </summary>
    public static IReadOnlyList<ChtCameraView> AxisViews { get; } = new[]
    {
        new ChtCameraView("warm-face", new[] { 1.0, 0, 0 }, new[] { 0.0, 0, 1 }),
        new ChtCameraView("cold-face", new[] { -1.0, 0, 0 }, new[] { 0.0, 0, 1 }),
        new ChtCameraView("elevation", new[] { 0.0, -1.0, 0 }, new[] { 0.0, 0, 1 }),
    };

    public sealed record ChtCameraView(string Name, double[] Direction, double[] Up);

    public static string Build(
        string foamPath,
        IReadOnlyList<string> regionNames,
        string screenshotPrefix,
        string messageLogPath,
        IReadOnlyList<ChtCameraView>? views = null,
        int width = 1200,
        int height = 900)
    {
        // When no views are passed, the three axis views are used. An empty list renders nothing
        // and writes no images.
        views ??= AxisViews;
        var sb = new StringBuilder();
        sb.AppendLine("from paraview.simple import *");
        ParaviewScriptFragments.AppendVtkWarningSilencer(sb, messageLogPath);
        ParaviewScriptFragments.AppendRegionSelector(sb);
        sb.AppendLine();
        sb.AppendLine("# Any host API this script reaches for and misses lands here instead of a");
        sb.AppendLine("# silent no-op; the real-pvpython E2E asserts the list stays empty.");
        sb.AppendLine("_galredor_cht_gaps = []");
        sb.AppendLine();
        sb.AppendLine(
            $"reader = OpenFOAMReader(registrationName='cht', FileName='{foamPath.Replace("\\", "/").Replace("'", "\\'")}')");
        // Each region is narrowed to its internal mesh, giving entries like 'solid/internalMesh'.
        // This keeps boundary patches out of the selection. An empty region list yields an empty
        // Python list.
        var names = string.Join(", ", NamesToPythonList(regionNames.Select(n => n + "/internalMesh").ToList()));
        sb.AppendLine($"_galredor_selected = galredor_select_regions(reader, [{names}])");
        sb.AppendLine("reader.UpdatePipeline()");
        sb.AppendLine();
        sb.AppendLine("scene = GetAnimationScene()");
        // Without this the scene has no time steps from the reader, and GoToLast would stay at
        // time zero.
        sb.AppendLine("scene.UpdateAnimationUsingDataTimeSteps()");
        sb.AppendLine("scene.GoToLast()  # a finished steady solve: latest time IS the converged field");
        // The pipeline is updated again so the data and bounds read below come from the last time,
        // not the first.
        sb.AppendLine("reader.UpdatePipeline()");
        sb.AppendLine();
        sb.AppendLine("view = GetActiveViewOrCreate('RenderView')");
        ParaviewScriptFragments.AppendDepthPeelingOff(sb, false);
        sb.AppendLine($"view.ViewSize = [{width}, {height}]");
        sb.AppendLine();
        sb.AppendLine("display = Show(reader, view)");
        sb.AppendLine("info = reader.GetDataInformation()");
        sb.AppendLine("has_t = (info.GetCellDataInformation().GetArrayInformation('T') is not None");
        sb.AppendLine("         or info.GetPointDataInformation().GetArrayInformation('T') is not None)");
        sb.AppendLine("if has_t:");
        sb.AppendLine("    try:");
        // Cell data is preferred because OpenFOAM fields are cell-centred. Point data is the
        // fallback, and only when both fail is a gap recorded.
        sb.AppendLine("        ColorBy(display, ('CELLS', 'T'))");
        sb.AppendLine("    except Exception:");
        sb.AppendLine("        try:");
        sb.AppendLine("            ColorBy(display, ('POINTS', 'T'))");
        sb.AppendLine("        except Exception as _e:");
        sb.AppendLine("            _galredor_cht_gaps.append('ColorBy T (%s)' % _e)");
        // A lookup table that never learns its range renders every cell past
        // the top stop as the top colour — which on a hot solid is the very
        // thing you are trying to look at.
        sb.AppendLine("    try:");
        sb.AppendLine("        lut = GetColorTransferFunction('T')");
        sb.AppendLine("        lut.ApplyPreset('Cool to Warm (Extended)', True)");
        // The arguments ask for a rescale that is not kept as a lock. The pinned rescale further
        // down sets the final range.
        sb.AppendLine("        display.RescaleTransferFunctionToDataRange(True, False)");
        sb.AppendLine("        bar = GetScalarBar(lut, view)");
        sb.AppendLine("        bar.Title = 'T'");
        sb.AppendLine("        bar.ComponentTitle = 'K'");
        // Black text on the white ground. Presentation only.
        sb.AppendLine("        bar.TitleColor = [0.0, 0.0, 0.0]");
        sb.AppendLine("        bar.LabelColor = [0.0, 0.0, 0.0]");
        sb.AppendLine("        bar.Visibility = 1");
        sb.AppendLine("    except Exception as _e:");
        sb.AppendLine("        _galredor_cht_gaps.append('T colour map (%s)' % _e)");
        sb.AppendLine("else:");
        sb.AppendLine("    _galredor_cht_gaps.append('no T array on the selected regions')");
        sb.AppendLine();
        // The image is not a screenshot of the app, so it is not drawn on its
        // dark background: a white ground, black text.
        sb.AppendLine("view.Background = [1.0, 1.0, 1.0]");
        sb.AppendLine("try:");
        // This is wrapped in try because older ParaView builds lack the property. Where it exists,
        // the palette would otherwise override the white background set just above.
        sb.AppendLine("    view.UseColorPaletteForBackground = 0");
        sb.AppendLine("except Exception:");
        sb.AppendLine("    pass");
        sb.AppendLine("view.OrientationAxesVisibility = 1");
        sb.AppendLine("view.ResetCamera()");
        sb.AppendLine();
        // Rescale pinned to the whole range, rather than per view: the
        // images are one comparison and must share one legend to mean
        // anything side by side.
        sb.AppendLine("# Pin the colour scale ONCE, before any view is rendered. Rescaling per view");
        sb.AppendLine("# would give each image its own legend, and three pictures on three different");
        sb.AppendLine("# scales cannot be compared to each other — which is the whole point of");
        sb.AppendLine("# rendering the same field from three directions.");
        sb.AppendLine("_galredor_range = None");
        sb.AppendLine("if has_t:");
        sb.AppendLine("    try:");
        // Cell data is tried first, matching the ColorBy order above. Only component 0 is read,
        // because T is a scalar.
        sb.AppendLine("        _ai = (info.GetCellDataInformation().GetArrayInformation('T')");
        sb.AppendLine("               or info.GetPointDataInformation().GetArrayInformation('T'))");
        sb.AppendLine("        _galredor_range = _ai.GetComponentRange(0)");
        // This reuses `lut` from the colour-map block. If that block failed before `lut` was set,
        // the NameError is caught here and recorded as a second gap.
        sb.AppendLine("        lut.RescaleTransferFunction(_galredor_range[0], _galredor_range[1])");
        sb.AppendLine("    except Exception as _e:");
        sb.AppendLine("        _galredor_cht_gaps.append('RescaleTransferFunction (%s)' % _e)");
        sb.AppendLine();
        // Frame from a DIRECTION and let ResetCamera work out the distance,
        // so the model is neither clipped nor a speck whatever the case size.
        sb.AppendLine("_galredor_bounds = reader.GetDataInformation().GetBounds()");
        sb.AppendLine("_galredor_focus = [(_galredor_bounds[0]+_galredor_bounds[1])/2.0,");
        sb.AppendLine("                 (_galredor_bounds[2]+_galredor_bounds[3])/2.0,");
        sb.AppendLine("                 (_galredor_bounds[4]+_galredor_bounds[5])/2.0]");
        sb.AppendLine("_galredor_span = max(_galredor_bounds[1]-_galredor_bounds[0],");
        sb.AppendLine("                   _galredor_bounds[3]-_galredor_bounds[2],");
        // The `or 1.0` guards a zero span, such as a flat or single-point mesh. Without it the
        // camera would sit exactly on the focal point and leave no view direction.
        sb.AppendLine("                   _galredor_bounds[5]-_galredor_bounds[4]) or 1.0");
        sb.AppendLine("_galredor_written = []");
        sb.AppendLine();
        sb.AppendLine("def galredor_render_view(name, direction, up, path):");
        sb.AppendLine("    try:");
        sb.AppendLine("        view.CameraFocalPoint = list(_galredor_focus)");
        // The start distance is three times the largest extent along the view direction. Only the
        // direction matters, because ResetCamera refits the distance afterwards. For a 2 m case
        // seen along +x, the camera starts 6 m from the centre.
        sb.AppendLine("        view.CameraPosition = [_galredor_focus[i] + direction[i] * _galredor_span * 3.0");
        sb.AppendLine("                               for i in range(3)]");
        sb.AppendLine("        view.CameraViewUp = list(up)");
        sb.AppendLine("        # ResetCamera keeps the direction and up we just set and refits the");
        sb.AppendLine("        # distance, so every view frames the model the same way.");
        sb.AppendLine("        view.ResetCamera()");
        sb.AppendLine("        Render()");
        sb.AppendLine($"        SaveScreenshot(path, view, ImageResolution=[{width}, {height}])");
        sb.AppendLine("        _galredor_written.append(path)");
        sb.AppendLine("    except Exception as _e:");
        sb.AppendLine("        _galredor_cht_gaps.append('view %s (%s)' % (name, _e))");
        sb.AppendLine();
        foreach (var v in views)
        {
            // Backslashes become forward slashes and single quotes are escaped because the path is
            // pasted inside a single-quoted Python literal. The view name is pasted unescaped, so
            // it must not contain a quote.
            var path = (screenshotPrefix + "_" + v.Name + ".png").Replace("\\", "/").Replace("'", "\\'");
            // Invariant culture keeps the decimal point a dot whatever the host locale, since a
            // comma would split one number into two Python list items. G9 keeps nine significant
            // digits, so -1.0 is written as -1.
            var d = string.Create(CultureInfo.InvariantCulture, $"[{v.Direction[0]:G9}, {v.Direction[1]:G9}, {v.Direction[2]:G9}]");
            var u = string.Create(CultureInfo.InvariantCulture, $"[{v.Up[0]:G9}, {v.Up[1]:G9}, {v.Up[2]:G9}]");
            sb.AppendLine($"galredor_render_view('{v.Name}', {d}, {u}, '{path}')");
        }

        return sb.ToString();
    }

    private static IEnumerable<string> NamesToPythonList(IReadOnlyList<string> names)
    {
        foreach (var n in names)
        {
            // Only single quotes are escaped. A backslash inside a name still reaches Python as an
            // escape sequence.
            yield return "'" + n.Replace("'", "\\'") + "'";
        }
    }
}
