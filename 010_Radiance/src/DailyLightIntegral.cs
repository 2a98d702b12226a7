using System;
using System.Collections.Generic;
using System.Threading;
using GalsaNex;

namespace Radiance;

/// <summary>
/// Daily light integral: the mol/m²/d of photosynthetic photons that a surface collects, per month and as a whole-year mean.
///
/// Each sun sample contributes three terms, accumulated per month:
///
///   beam    • directNormal[h] × hours × cos θ, counted only where the sun is not occluded;
///   diffuse • diffuseHorizontal[h] × hours × sky view fraction × the sky share of the surface's tilt;
///   ground  • global horizontal × ground reflectance × the ground share of the surface's tilt.
///
/// The energy sum is converted to photons through <see cref="ParConversion"/>. Hours without weather contribute nothing and are counted in
/// <see cref="DliResult.SamplesWithoutWeather"/>. Points are independent and are swept in parallel.
/// </summary>
public static class DailyLightIntegral {
	/// <summary>Ground PAR reflectance used when the caller gives none.</summary>
	public const double DefaultGroundParReflectance = 0.05;

	/// <summary>
	/// Inputs are checked up front; weather lists are indexed by hour of year, and per-point lists
	/// must match points one to one or be null.
	/// </summary>
	public static DliResult Solve (
		ShadowBvh bvh,
		IReadOnlyList<Vec3> points,
		IReadOnlyList<SunSample> samples,
		IReadOnlyList<double> directNormal,
		IReadOnlyList<double> diffuseHorizontal,
		IReadOnlyList<double>? skyViewFraction = null,
		IReadOnlyList<Vec3>? normals = null,
		ParConversion? conversion = null,
		double groundParReflectance = DefaultGroundParReflectance,
		double offset = 0.01,
		CancellationToken ct = default) {

		if (bvh is null)
			throw new ArgumentNullException (nameof (bvh));
		if (points is null)
			throw new ArgumentNullException (nameof (points));
		if (samples is null)
			throw new ArgumentNullException (nameof (samples));
		if (directNormal is null)
			throw new ArgumentNullException (nameof (directNormal));
		if (diffuseHorizontal is null)
			throw new ArgumentNullException (nameof (diffuseHorizontal));
		if (normals is not null && normals.Count != points.Count)
			throw new ArgumentException ("one normal per point, or none", nameof (normals));
		if (skyViewFraction is not null && skyViewFraction.Count != points.Count)
			throw new ArgumentException ("one sky view fraction per point, or none", nameof (skyViewFraction));
		if (groundParReflectance is < 0 or > 1)
			throw new ArgumentOutOfRangeException (nameof (groundParReflectance), "a reflectance is 0-1");

		conversion ??= ParConversion.LoganFaust;

		int points_count = points.Count;
		int sample_count = samples.Count;

		// Pre-pass: everything that does not vary with the point.
		GalsaNex.Vec3[] sundir = new GalsaNex.Vec3[sample_count];
		double[] beamWh = new double[sample_count];   // Wh/m² on the plane of the beam (0 where that hour has no weather)
		double[] diffuseWh = new double[sample_count];   // Wh/m² of sky reaching a horizontal
		int[] monthOf = new int[sample_count];
		int unresolved = 0;

		// Days are counted per month as the distinct days of year that have weather.
		HashSet<int>[] distinctDays = new HashSet<int>[12];
		for (int m = 0; m < 12; m++)
			distinctDays[m] = new HashSet<int> ();

		for (int i = 0; i < sample_count; i++) {
			SunSample s = samples[i];
			sundir[i] = s.Direction;

			// Zero-based month index, 0 to 11, used for every per-month array.
			int month = s.Local.Month - 1;
			monthOf[i] = month;

			int h = SolarIrradiation.HourOfYear (s.Local);
			if (h < 0 || h >= directNormal.Count || h >= diffuseHorizontal.Count) {
				// Weather missing or short: that hour contributes nothing, and the count says how many it was.
				unresolved++;
				continue;
			}

			// A day counts only once it has at least one sample with weather, so a day made
			// entirely of unresolved hours is not in any divisor.
			distinctDays[month].Add (s.Local.DayOfYear);

			// Energy, not power: a sample stands in for s.Hours hours.
			beamWh[i] = directNormal[h] * s.Hours;
			diffuseWh[i] = diffuseHorizontal[h] * s.Hours; // the sky reaching a horizontal; the per-point SVF is applied in the sweep below
		}

		int[] daysPerMonth = new int[12];
		int dayCount = 0;
		for (int m = 0; m < 12; m++) {
			daysPerMonth[m] = distinctDays[m].Count;
			dayCount += daysPerMonth[m];
		}

		// Per-month horizontal totals for the diffuse and ground-reflected terms, Wh/m²/month; each is scaled by a per-point factor in the sweep.
		double[] diffuseByMonth = new double[12];
		double[] globalHorizByMonth = new double[12];
		for (int i = 0; i < sample_count; i++) {
			int m = monthOf[i];
			diffuseByMonth[m] += diffuseWh[i];
			// The horizontal global term rebuilds beam on a horizontal from DNI × sin(altitude); a
			// sun below the horizon adds nothing, and hours without weather add 0 because beamWh
			// and diffuseWh stay 0.
			globalHorizByMonth[m] += diffuseWh[i] + beamWh[i] * Math.Max (0, sundir[i].Z);
		}

		bool hasNormals = normals is not null;

		// One sun ray per sample, built once and shared by every point it is tested against.
		ShadowBvh.SunRay[] sunrays = new ShadowBvh.SunRay[sample_count];
		for (int i = 0; i < sample_count; i++)
			sunrays[i] = new ShadowBvh.SunRay (sundir[i]);

		double molesPerWh = conversion.MolesPerWattHour;

		double[][] monthly = new double[12][];
		for (int m = 0; m < 12; m++)
			monthly[m] = daysPerMonth[m] > 0 ? new double[points_count] : Array.Empty<double> ();
		double[] mean = new double[points_count];

		// Each chunk of points writes its own rows of the outputs and returns the number of rays it traced.
		long rays = ParallelPoints.Run (points_count, (from, to) => {
			// One buffer per chunk, cleared per point, so threads never share accumulators.
			double[] lightByMonth = new double[12];
			long rayCount = 0;

			for (int p = from; p < to; p++) {
				Array.Clear (lightByMonth, 0, 12);

				Vec3 apex = points[p];
				// Normals are unitized here so cos and the tilt factor stay within -1 to 1
				// whatever length the caller gave.
				Vec3 normal = hasNormals ? normals![p].Unitized () : new Vec3 (0, 0, 1);
				// The ray starts a short way off the surface along its normal so the point's own
				// triangle does not occlude it.
				Vec3 origin = new Vec3 (
					apex.X + normal.X * offset,
					apex.Y + normal.Y * offset,
					apex.Z + normal.Z * offset);

				// Direct beam, tested sample by sample.
				for (int i = 0; i < sample_count; i++) {
					double beam = beamWh[i];
					// Zero beam energy, from missing weather or zero DNI, skips the ray test and
					// is not counted in RaysTraced.
					if (beam <= 0)
						continue;

					double cos = Vec3.Dot (normal, sundir[i]);
					if (cos <= 0)
						continue; // the surface faces away from the sun

					// Counted before the test so RaysTraced includes blocked rays as well as clear
					// ones.
					rayCount++;
					if (bvh.IsOccluded (origin, in sunrays[i], 0.0001))
						continue;

					lightByMonth[monthOf[i]] += beam * cos;
				}

				// Sky: the point's sky view fraction and the share of the dome its tilt faces; the rest of the tilt faces the ground.
				double svf = skyViewFraction is not null ? Clamp01 (skyViewFraction[p]) : 1;
				// Isotropic tilt factor: a horizontal face (Z = 1) sees the whole sky dome, a
				// vertical one (Z = 0) half, a downward one (Z = -1) none; the remainder 1 -
				// visSky goes to the ground term.
				double visSky = (1 + Clamp (normal.Z, -1, 1)) * 0.5;

				double unitsSum = 0;
				for (int m = 0; m < 12; m++) {
					if (daysPerMonth[m] == 0)
						continue;

					double sky = diffuseByMonth[m] * svf * visSky;
					double ground = globalHorizByMonth[m] * groundParReflectance * (1 - visSky);

					// Each month is divided by the number of days it actually represents.
					double units = (lightByMonth[m] + sky + ground) * molesPerWh;
					unitsSum += units;
					// A month holding 30 represented days and 600 mol/m² in all gives 20 mol/m²/d,
					// even when the weather covers only part of the calendar month.
					monthly[m][p] = units / daysPerMonth[m];
				}

				// The year mean divides by all represented days, so it is the day-weighted mean of
				// the monthly values; with no weather at all every point reads 0.
				mean[p] = dayCount > 0 ? unitsSum / dayCount : 0;
			}

			return rayCount;
		}, ct);

		return new DliResult {
			Points = points,
			Mean = mean,
			Monthly = monthly,
			DaysPerMonth = daysPerMonth,
			DayCount = dayCount,
			Conversion = conversion,
			GroundParReflectance = groundParReflectance,
			TriangleCount = bvh.TriangleCount,
			RaysTraced = rays,
			SamplesWithoutWeather = unresolved,
		};
	}

	static double Clamp01 (double v)
		=> v < 0 ? 0 : (v > 1 ? 1 : v);

	static double Clamp (double v, double lo, double hi)
		=> v < lo ? lo : (v > hi ? hi : v);
}

/// <summary>
/// The record the DLI sweep returns. Monthly grid layout and units are stated on the properties themselves.
/// </summary>
public sealed class DliResult {
	/// <summary>
	/// The points the sweep was asked about, in the request's order.
	/// </summary>
	public IReadOnlyList<Vec3> Points {
		get; init;
	} = Array.Empty<Vec3> ();

	/// <summary>
	/// Whole-year mean daily light integral at each point, mol/m²/d in <see cref="Conversion"/>'s units; 0 when no day is represented.
	/// </summary>
	public double[] Mean {
		get; init;
	} = Array.Empty<double> ();

	/// <summary>
	/// Mean daily light integral per month, mol/m²/d in <see cref="Conversion"/>'s units, laid out as [month][point]: month is 0-based (January is 0),
	/// point follows the request's order, and a month with no represented days holds an empty array. Each month is divided by the number of days
	/// actually represented; the year's mean is the day-weighted mean of these values.
	/// </summary>
	public double[][] Monthly {
		get; init;
	} = Array.Empty<double[]> ();

	/// <summary>
	/// Number of represented days in each month, indexed by month (0-based). <see cref="Monthly"/>[m] holds data only while this is non-zero.
	/// </summary>
	public int[] DaysPerMonth {
		get; init;
	} = new int[12];

	/// <summary>
	/// Distinct represented days over the whole year.
	/// </summary>
	public int DayCount {
		get; init;
	}

	/// <summary>The radiation-to-PAR convention used, so the number carries its scaling.</summary>
	public ParConversion Conversion {
		get; init;
	} = ParConversion.LoganFaust;

	/// <summary>Ground PAR reflectance used for the reflected term.</summary>
	public double GroundParReflectance {
		get; init;
	}

	public string WeatherName {
		get; init;
	} = "";

	/// <summary>Months (0-based) with at least one represented day, for a caller summarising or labelling the result.</summary>
	public int[] CoveredMonths () {
		var covered = new List<int> (12);
		for (int m = 0; m < 12; m++)
			if (DaysPerMonth[m] > 0)
				covered.Add (m);
		return covered.ToArray ();
	}

	public int TriangleCount {
		get; init;
	}

	public long RaysTraced {
		get; init;
	}

	public int SamplesWithoutWeather {
		get; init;
	}

	public int PointCount => Points.Count;
}
