using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GalsaNex;

/// <param name="PlanHeight">Height above the floor of the horizontal plan [m] (1.1 m for a room:
/// sitting occupants; a body/irradiation plan is 0.1–0.2 m).</param>
/// <param name="TracerFields">Scalar fields to draw as half-way iso-surfaces (CO2, an OPTI dye, …;
/// absent ones are skipped).</param>
/// <param name="Decomposed">Interpret the .foam as a decomposed case.</param>
/// <param name="ProfileResolution">Points along the centre-line stratification profile.</param>
public sealed record IndoorParaviewOptions
{
	public double PlanHeight { get; init; } = 1.1;
	public IReadOnlyList<string> TracerFields { get; init; } = new[] { "CO2", "viral" };
	public bool Decomposed { get; init; } = false;
	public double? ShownTime { get; init; }
	public string? ScreenshotPrefix { get; init; }
	public string? SummaryJsonPath { get; init; }
	public int ProfileResolution { get; init; } = 100;
	public int Width { get; init; } = 1400;
	public int Height { get; init; } = 900;
}

/// <summary>
/// Source text for the 'pvpython' script that renders a GalreDor indoor case: three views in one
/// layout — temperature (plan + section), age of air / tracer iso-surfaces, and the temperature
/// stratification over a centre-line plot-over-line (all geometry from the room bounds).
///
/// Age is shown NORMALISED BY THE CASE'S OWN EXHAUST AGE whenever the case wrote it beside the
/// .foam (functionObjects exhaustAge → postProcessing/exhaustAge): the solved air age is solved on
/// a virtual return interface (its volume is supplied back), so the absolute 'age' carries the leak
/// of every outlet and reads LOW — the room looks briskly renewed although the air actually exits
/// almost at the mixed-air age. tau_e carries the SAME leak: age/tau_e reads 1.0 wherever the zone
/// is as old as the exhaust and 0 at the supply diffusers, without tracers or any extra solve.
/// </summary>
public static class IndoorParaviewScript
{
	const string Template = @"# --- GalreDor: indoor scene ------------------------------------------------------
# Any host API this script reaches for and misses lands in _galredor_indoor_gaps instead of a
# silent no-op; fields the CASE lacks land in _galredor_indoor_missing (not a ParaView problem).
_galredor_indoor_gaps = []
_galredor_indoor_missing = []
_galredor_indoor = {'screenshots': [], 'tracers': {}}
GALREDOR_PLAN_HEIGHT = @@PLAN@@
GALREDOR_TRACERS = @@TRACERS@@
GALREDOR_SHOTS = @@SHOTS@@
GALREDOR_SUMMARY = @@SUMMARY@@
GALREDOR_RES = @@RES@@
GALREDOR_SIZE = [@@W@@, @@H@@]

reader = OpenFOAMReader(registrationName='indoor', FileName=@@FOAM@@)
if @@DECOMPOSED@@:
    try:
        reader.CaseType = 'Decomposed Case'
    except Exception as _e:
        _galredor_indoor_gaps.append('CaseType (%s)' % _e)
galredor_select_regions(reader, ['internalMesh'])
if hasattr(reader, 'Createcelltopointfiltereddata'):
    reader.Createcelltopointfiltereddata = 1   # point data: smooth slices, contourable tracers
else:
    _galredor_indoor_gaps.append('Createcelltopointfiltereddata')
reader.UpdatePipeline()
_galredor_scene = GetAnimationScene()
_galredor_shown = galredor_go_to_time(_galredor_scene)
if _galredor_shown is not None:
    reader.UpdatePipeline(_galredor_shown)
_galredor_indoor['time'] = _galredor_shown

def galredor_assoc(src, name):
    '''POINTS / CELLS / None — where `name` lives on `src`.'''
    _i = src.GetDataInformation()
    if _i.GetPointDataInformation().GetArrayInformation(name) is not None:
        return 'POINTS'
    if _i.GetCellDataInformation().GetArrayInformation(name) is not None:
        return 'CELLS'
    return None

def galredor_range(src, name):
    _a = galredor_assoc(src, name)
    if _a is None:
        return None
    _i = src.GetDataInformation()
    _ai = (_i.GetPointDataInformation() if _a == 'POINTS' else _i.GetCellDataInformation()).GetArrayInformation(name)
    return list(_ai.GetComponentRange(0))

_galredor_has = {}
for _f in ['U', 'T', 'age', 'k'] + list(GALREDOR_TRACERS):
    _galredor_has[_f] = galredor_assoc(reader, _f) is not None
    if not _galredor_has[_f] and _f in ('T', 'age') + tuple(GALREDOR_TRACERS):
        _galredor_indoor_missing.append(_f)
_galredor_indoor['has'] = _galredor_has

def galredor_exhaust_age(foam_path):
    '''The flux-weighted exhaust age tau_e the case wrote beside the .foam (postProcessing/exhaustAge:
    the last row of the newest start-time slice that has one), or None — also None when that row is not
    a positive age (the row written at time 0, before any age was solved).'''
    import os, glob
    _root = os.path.join(os.path.dirname(foam_path), 'postProcessing', 'exhaustAge')
    _slices = []
    for _d in glob.glob(os.path.join(_root, '*')):
        try:
            _slices.append((float(os.path.basename(_d)), _d))
        except ValueError:
            pass
    for _t, _d in sorted(_slices, reverse=True):
        for _f in sorted(glob.glob(os.path.join(_d, '*.dat')), key=os.path.getmtime, reverse=True):
            _last = None
            with open(_f) as _fh:
                for _line in _fh:
                    if _line.strip() and not _line.lstrip().startswith('#'):
                        _last = _line
            if _last is None:
                continue
            try:
                _v = float(_last.split()[-1])
            except ValueError:
                continue
            return _v if _v > 0 else None
    return None

_b = reader.GetDataInformation().GetBounds()
_galredor_indoor['bounds'] = list(_b)
_cx, _cy = (_b[0] + _b[1]) / 2.0, (_b[2] + _b[3]) / 2.0
_z0, _z1 = _b[4], _b[5]
# Plan height above the FLOOR, kept inside the room (a 1.1 m plan in a 1 m-high model is the top).
_zp = min(_z0 + GALREDOR_PLAN_HEIGHT, _z1 - 1e-3 * max(_z1 - _z0, 1e-9))
_galredor_indoor['plan_z'] = _zp

def galredor_calc(src, name, field, formula):
    '''A derived array, on the association `field` lives on (None if it cannot be built).'''
    _a = galredor_assoc(src, field)
    if _a is None:
        return None
    try:
        _c = Calculator(registrationName=name, Input=src)
        _c.AttributeType = 'Point Data' if _a == 'POINTS' else 'Cell Data'
        _c.ResultArrayName = name
        _c.Function = formula
        _c.UpdatePipeline(_galredor_shown) if _galredor_shown is not None else _c.UpdatePipeline()
        return _c
    except Exception as _e:
        _galredor_indoor_gaps.append('Calculator %s (%s)' % (name, _e))
        return None

def galredor_slice(src, name, origin, normal):
    try:
        _s = Slice(registrationName=name, Input=src)
        _s.SliceType = 'Plane'
        _s.SliceType.Origin = list(origin)
        _s.SliceType.Normal = list(normal)
        _s.UpdatePipeline()
        return _s
    except Exception as _e:
        _galredor_indoor_gaps.append('Slice %s (%s)' % (name, _e))
        return None

def galredor_color(display, view, src, name, title, preset):
    _a = galredor_assoc(src, name)
    if _a is None:
        return False
    try:
        ColorBy(display, (_a, name))
        _lut = GetColorTransferFunction(name)
        # Preset names moved between releases ('Viridis (matplotlib)' in 5.x is 'Viridis' in 6.1,
        # measured): try each spelling, and record a gap only when none of them exists.
        _names = preset if isinstance(preset, (list, tuple)) else [preset]
        _applied = False
        for _p in _names:
            try:
                if _lut.ApplyPreset(_p, True) is not False:
                    _applied = True
                    break
            except Exception:
                pass
        if not _applied:
            _galredor_indoor_gaps.append('ApplyPreset %s' % ' / '.join(_names))
        display.RescaleTransferFunctionToDataRange(True, False)
        _bar = GetScalarBar(_lut, view)
        _bar.Title = title
        _bar.ComponentTitle = ''
        _bar.TitleColor = [0.0, 0.0, 0.0]
        _bar.LabelColor = [0.0, 0.0, 0.0]
        _bar.Visibility = 1
        return True
    except Exception as _e:
        _galredor_indoor_gaps.append('colour %s (%s)' % (name, _e))
        return False

def galredor_npoints(src):
    try:
        return int(src.GetDataInformation().GetNumberOfPoints())
    except Exception:
        return 0

def galredor_style(view):
    view.Background = [1.0, 1.0, 1.0]
    try:
        view.UseColorPaletteForBackground = 0
    except Exception:
        pass
    view.OrientationAxesVisibility = 1

def galredor_ghost(view):
    '''The room itself, as a faint shell for orientation.'''
    try:
        _o = Show(reader, view)
        _o.Representation = 'Outline'
        _o.AmbientColor = [0.3, 0.3, 0.35]
        _o.DiffuseColor = [0.3, 0.3, 0.35]
        try:
            _o.ColorArrayName = ['POINTS', '']
        except Exception:
            pass
    except Exception as _e:
        _galredor_indoor_gaps.append('outline (%s)' % _e)

# --- view 1: temperature, plan + section ----------------------------------------
renderT = GetActiveViewOrCreate('RenderView')
galredor_style(renderT)
galredor_ghost(renderT)
_tc = galredor_calc(reader, 'T_C', 'T', 'T-273.15') if _galredor_has.get('T') else None
_plan_t = _sec_t = None
if _tc is not None:
    _plan_t = galredor_slice(_tc, 'T plan', [_cx, _cy, _zp], [0.0, 0.0, 1.0])
    _sec_t = galredor_slice(_tc, 'T section', [_cx, _cy, (_z0 + _z1) / 2.0], [0.0, 1.0, 0.0])
    for _s in (_plan_t, _sec_t):
        if _s is not None:
            galredor_color(Show(_s, renderT), renderT, _s, 'T_C', 'T [°C]', 'Cool to Warm (Extended)')
    _galredor_indoor['t_range'] = galredor_range(_tc, 'T_C')
elif _galredor_has.get('U'):
    # Isothermal case: the same two cuts, coloured by speed, so the view is never empty.
    _plan_t = galredor_slice(reader, 'U plan', [_cx, _cy, _zp], [0.0, 0.0, 1.0])
    _sec_t = galredor_slice(reader, 'U section', [_cx, _cy, (_z0 + _z1) / 2.0], [0.0, 1.0, 0.0])
    for _s in (_plan_t, _sec_t):
        if _s is not None:
            _d = Show(_s, renderT)
            try:
                ColorBy(_d, (galredor_assoc(_s, 'U'), 'U', 'Magnitude'))
                _d.RescaleTransferFunctionToDataRange(True, False)
                GetScalarBar(GetColorTransferFunction('U'), renderT).Visibility = 1
            except Exception as _e:
                _galredor_indoor_gaps.append('colour U (%s)' % _e)
_galredor_indoor['plan_points'] = galredor_npoints(_plan_t) if _plan_t is not None else 0
_galredor_indoor['section_points'] = galredor_npoints(_sec_t) if _sec_t is not None else 0
renderT.ResetCamera()

# --- view 2: age of air + tracer iso-surfaces ------------------------------------
try:
    renderA = CreateView('RenderView')
    galredor_style(renderA)
except Exception as _e:
    _galredor_indoor_gaps.append('CreateView RenderView (%s)' % _e)
    renderA = renderT
galredor_ghost(renderA)
_age_min = galredor_calc(reader, 'age_min', 'age', 'age/60') if _galredor_has.get('age') else None
# age / tau_e when the case wrote its exhaust age: the absolute age reads low by the supply leak,
# tau_e carries the same leak, and the ratio cancels it (see the class remarks).
_tau_e = galredor_exhaust_age(@@FOAM@@) if _age_min is not None else None
_galredor_indoor['exhaust_age'] = _tau_e
_age_norm = galredor_calc(_age_min, 'age_norm', 'age', 'age/%r' % _tau_e) if _tau_e is not None else None
if _age_norm is not None:
    _age_src, _age_name = _age_norm, 'age_norm'
    _age_title = 'Age / τe [-]  (1 = as old as mixed air, <1 fresher)'
    _galredor_indoor['age_reference'] = 'exhaust'
    _galredor_indoor['age_norm_range'] = galredor_range(_age_norm, 'age_norm')
else:
    _age_src, _age_name = _age_min, 'age_min'
    _age_title = 'Age of air [min]  (absolute: low by the supply leak - no exhaustAge)'
    _galredor_indoor['age_reference'] = 'absolute' if _age_min is not None else None
_galredor_indoor['age_title'] = _age_title if _age_src is not None else None
if _age_src is not None:
    _plan_a = galredor_slice(_age_src, 'Age plan', [_cx, _cy, _zp], [0.0, 0.0, 1.0])
    if _plan_a is not None:
        galredor_color(Show(_plan_a, renderA), renderA, _plan_a, _age_name, _age_title, ['Viridis', 'Viridis (matplotlib)'])
        _galredor_indoor['age_plan_points'] = galredor_npoints(_plan_a)
    _galredor_indoor['age_range_min'] = galredor_range(_age_min, 'age_min')
_palette = [[0.85, 0.37, 0.01], [0.46, 0.44, 0.70], [0.11, 0.62, 0.47]]
for _n, _f in enumerate(GALREDOR_TRACERS):
    if not _galredor_has.get(_f):
        continue
    _r = galredor_range(reader, _f)
    if _r is None or not (_r[1] > _r[0]):
        _galredor_indoor['tracers'][_f] = {'level': None, 'points': 0, 'range': _r}
        continue
    # Half of the room maximum: where the plume is, not where the background is.
    _level = _r[0] + 0.5 * (_r[1] - _r[0])
    try:
        _c = Contour(registrationName='%s iso' % _f, Input=reader)
        _c.ContourBy = ['POINTS', _f]
        _c.Isosurfaces = [_level]
        _c.UpdatePipeline()
        _d = Show(_c, renderA)
        try:
            _d.ColorArrayName = ['POINTS', '']
        except Exception:
            pass
        _d.DiffuseColor = _palette[_n % len(_palette)]
        _d.AmbientColor = _palette[_n % len(_palette)]
        _d.Opacity = 0.45
        _galredor_indoor['tracers'][_f] = {'level': _level, 'points': galredor_npoints(_c), 'range': _r}
    except Exception as _e:
        _galredor_indoor_gaps.append('Contour %s (%s)' % (_f, _e))
renderA.ResetCamera()

# --- view 3: temperature (or speed) against height -------------------------------
_prof_src = _tc if _tc is not None else None
_prof_name = 'T_C'
if _prof_src is None and _galredor_has.get('U'):
    _prof_src = galredor_calc(reader, 'U_mag', 'U', 'mag(U)')
    _prof_name = 'U_mag'
chart = None
if _prof_src is not None:
    try:
        _pol = PlotOverLine(registrationName='Stratification', Input=_prof_src)
        _p1, _p2 = [_cx, _cy, _z0], [_cx, _cy, _z1]
        if hasattr(_pol, 'Point1'):
            _pol.Point1 = _p1
            _pol.Point2 = _p2
        elif hasattr(_pol, 'Source'):
            _pol.Source.Point1 = _p1
            _pol.Source.Point2 = _p2
        else:
            _galredor_indoor_gaps.append('PlotOverLine Point1/Point2')
        if hasattr(_pol, 'Resolution'):
            _pol.Resolution = GALREDOR_RES
        elif hasattr(_pol, 'Source') and hasattr(_pol.Source, 'Resolution'):
            _pol.Source.Resolution = GALREDOR_RES
        _pol.UpdatePipeline()
        try:
            chart = CreateView('XYChartView')
            _cd = Show(_pol, chart)
            _cd.UseIndexForXAxis = 0
            _cd.XArrayName = 'arc_length'
            _cd.SeriesVisibility = [_prof_name]
            chart.LeftAxisTitle = 'T [°C]' if _prof_name == 'T_C' else '|U| [m/s]'
            chart.BottomAxisTitle = 'height above floor [m]'
            chart.ChartTitle = 'Stratification at the room centre'
        except Exception as _e:
            _galredor_indoor_gaps.append('XYChartView (%s)' % _e)
        # The numbers behind the line, for the summary (and the E2E).
        try:
            from paraview import servermanager as _sm
            _data = _sm.Fetch(_pol)
            if _data.IsA('vtkCompositeDataSet'):
                _it = _data.NewIterator()
                _it.InitTraversal()
                _leaf = None
                while not _it.IsDoneWithTraversal():
                    _cand = _it.GetCurrentDataObject()
                    if _cand is not None and _cand.GetNumberOfPoints() > 0:
                        _leaf = _cand
                        break
                    _it.GoToNextItem()
                _data = _leaf
            _zs, _vs = [], []
            if _data is not None:
                _arr = _data.GetPointData().GetArray(_prof_name)
                _mask = _data.GetPointData().GetArray('vtkValidPointMask')
                for _i in range(_data.GetNumberOfPoints()):
                    if _arr is None or (_mask is not None and _mask.GetValue(_i) == 0):
                        continue
                    _zs.append(_data.GetPoint(_i)[2])
                    _vs.append(_arr.GetValue(_i))
            _galredor_indoor['profile'] = {'field': _prof_name, 'z': _zs, 'values': _vs}
        except Exception as _e:
            _galredor_indoor_gaps.append('Fetch profile (%s)' % _e)
    except Exception as _e:
        _galredor_indoor_gaps.append('PlotOverLine (%s)' % _e)

# --- layout: temperature left, age top-right, chart bottom-right -----------------
try:
    _layout = GetLayout(renderT)
    if _layout is None:
        _layout = CreateLayout('GalreDor Indoor')
        AssignViewToLayout(view=renderT, layout=_layout, hint=0)
    if renderA is not renderT:
        _layout.SplitHorizontal(0, 0.5)
        AssignViewToLayout(view=renderA, layout=_layout, hint=2)
        if chart is not None:
            _layout.SplitVertical(2, 0.5)
            AssignViewToLayout(view=chart, layout=_layout, hint=6)
    try:
        _layout.SetSize(GALREDOR_SIZE[0], GALREDOR_SIZE[1])
    except Exception:
        pass
except Exception as _e:
    _galredor_indoor_gaps.append('layout (%s)' % _e)

SetActiveView(renderT)
Render(renderT)

if GALREDOR_SHOTS is not None:
    for _name, _v in (('temperature', renderT), ('age', renderA), ('stratification', chart)):
        if _v is None or (_name == 'age' and _v is renderT):
            continue
        _path = '%s_%s.png' % (GALREDOR_SHOTS, _name)
        try:
            SaveScreenshot(_path, _v, ImageResolution=[GALREDOR_SIZE[0] // 2, GALREDOR_SIZE[1] // 2])
            _galredor_indoor['screenshots'].append(_path)
        except Exception as _e:
            _galredor_indoor_gaps.append('SaveScreenshot %s (%s)' % (_name, _e))

_galredor_indoor['gaps'] = (list(_galredor_indoor_gaps) + list(_galredor_region_gaps) + list(_galredor_time_gaps)
                         + list(_galredor_silencer_gaps))
_galredor_indoor['missing'] = list(_galredor_indoor_missing)
if GALREDOR_SUMMARY is not None:
    with open(GALREDOR_SUMMARY, 'w') as _fh:
        json.dump(_galredor_indoor, _fh)
# --- end GalreDor indoor scene -----------------------------------------------------";

	public static string Build(string foamPath, string messageLogPath, IndoorParaviewOptions? options = null)
	{
		options ??= new IndoorParaviewOptions();

		var sb = new StringBuilder();
		sb.AppendLine("from paraview.simple import *");
		sb.AppendLine("import json");
		ParaviewScriptFragments.AppendVtkWarningSilencer(sb, messageLogPath);
		ParaviewScriptFragments.AppendRegionSelector(sb);
		ParaviewScriptFragments.AppendTimeSelection(sb, options.ShownTime);
		sb.AppendLine();

		var body = Template
			.Replace("@@FOAM@@", Py(foamPath))
			.Replace("@@DECOMPOSED@@", options.Decomposed ? "True" : "False")
			.Replace("@@PLAN@@", options.PlanHeight.ToString("R", CultureInfo.InvariantCulture))
			.Replace("@@TRACERS@@", "[" + string.Join(", ", (options.TracerFields ?? Array.Empty<string>()).Select(Py)) + "]")
			.Replace("@@SHOTS@@", options.ScreenshotPrefix == null ? "None" : Py(options.ScreenshotPrefix))
			.Replace("@@SUMMARY@@", options.SummaryJsonPath == null ? "None" : Py(options.SummaryJsonPath))
			.Replace("@@RES@@", Math.Max(2, options.ProfileResolution).ToString(CultureInfo.InvariantCulture))
			.Replace("@@W@@", options.Width.ToString(CultureInfo.InvariantCulture))
			.Replace("@@H@@", options.Height.ToString(CultureInfo.InvariantCulture));

		sb.Append(body);
		return sb.ToString().Replace("\r\n", "\n");
	}

	internal static string Py(string? s) => "'" + (s ?? "").Replace("\\", "/").Replace("'", "\\'") + "'";
}
