namespace GalsaNex;

/// <summary>
/// An ASHRAE Standard 55 comfort band: a label and an operative-temperature range.
/// </summary>
public readonly record struct ComfortBand(string Label, double Low, double High);

/// <summary>
/// Hours evaluated against a band (<see cref="Low"/> to <see cref="High"/>), the hours inside it
/// and their percentage.
/// </summary>
public readonly record struct BandResult(
	string Label,
	double Low,
	double High,
	int    HoursEvaluated,
	int    HoursInBand,
	double PercentInBand);

/// <summary>
/// ASHRAE Standard 55 comfort region on the psychrometric chart: for a clothing insulation, the
/// operative-temperature range over which PMV lies within ±<see cref="PmvLimit"/>, traced over
/// humidity ratios from dry air up to <see cref="MaxHumidityRatio"/>. Metabolic rate is
/// <see cref="Met"/>, clothing <see cref="WinterClo"/> / <see cref="SummerClo"/>, and air speed
/// <see cref="AirSpeed"/>; operative temperature equals air and radiant temperature.
/// </summary>
public static class AshraeComfortZone
{
	/// <summary>Office metabolic rate, in met.</summary>
	public const double Met = 1.1;

	/// <summary>Mean air speed: still air, 0.10 m/s.</summary>
	public const double AirSpeed = 0.1;

	/// <summary>Clothing insulation for the winter bar, in clo.</summary>
	public const double WinterClo = 1.0;

	/// <summary>Clothing insulation for the summer bar, in clo.</summary>
	public const double SummerClo = 0.5;

	/// <summary>The PMV comfort limit applied to each bar.</summary>
	public const double PmvLimit = 0.5;

	/// <summary>Upper humidity ratio (kg/kg) up to which the region is traced.</summary>
	public const double MaxHumidityRatio = 0.012;

	/// <summary>
	/// Outline of the comfort region for one clothing insulation as (dry-bulb °C, humidity ratio)
	/// points, sampled at <paramref name="steps"/> + 1 humidity ratios from 0 to
	/// <see cref="MaxHumidityRatio"/>. Humidity ratios without a valid band are skipped; an empty
	/// list is returned when none is valid.
	/// </summary>
	public static IReadOnlyList<(double Dbt, double HumidityRatio)> Outline(double clothingClo,
		double                                                              pressurePa = 101325.0,
		int                                                                 steps = 6)
	{
		var low = new List<(double Dbt, double HumidityRatio)>();
		var high = new List<(double Dbt, double HumidityRatio)>();
		for (var step = 0; step <= steps; step++)
		{
			// With the default 6 steps this samples 0, 0.002, 0.004, … 0.012 kg/kg. Steps of 0
			// divides 0 by 0, giving a NaN humidity ratio.
			var w = MaxHumidityRatio * step / steps;
			var (lo, hi) = Band(clothingClo, w, pressurePa);
			// Drops humidity ratios where either edge was not bracketed on the solver span or the
			// band is empty, so both lists always stay the same length and aligned.
			if (double.IsNaN(lo) || double.IsNaN(hi) || hi <= lo) continue;
			low.Add((lo, w));
			high.Add((hi, w));
		}

		if (low.Count == 0) return [];
		// Trace the low isotherm from dry to wet, then the high isotherm back from wet to dry.
		var chart = new List<(double, double)>(low.Count + high.Count);
		chart.AddRange(low);
		// Reversing the high edge makes the points run around the region as one closed outline
		// rather than zig-zagging between edges.
		for (var i = high.Count - 1; i >= 0; i--)
			chart.Add(high[i]);
		return chart;
	}

	/// <summary>
	/// Operative-temperature band (°C) over which PMV lies in [−<see cref="PmvLimit"/>,
	/// +<see cref="PmvLimit"/>] for one clothing insulation at a humidity ratio and pressure.
	/// Each edge is solved by bisection of PMV(T) over [10, 35] °C and is NaN when the limit is
	/// not reached on that span.
	/// </summary>
	public static (double Low, double High) Band(double clothingClo, double humidityRatio,
		double                                       pressurePa = 101325.0)
	{
		double Pmv(double tempC)
		{
			var pVap = VapourPressure(tempC, humidityRatio, pressurePa);
			return FangerPmv.EvaluateWithVapourPressure(Met, 0.0, clothingClo, tempC, tempC, AirSpeed, pVap).Pmv;
		}

		// PMV rises with temperature, so the −limit crossing is the cool edge and the +limit
		// crossing the warm edge. Air and radiant temperature are both set to the trial
		// temperature.
		var low = Solve(Pmv, -PmvLimit, 10.0, 35.0);
		var high = Solve(Pmv, PmvLimit, 10.0, 35.0);
		return (low, high);
	}

	/// <summary>
	/// Root of <paramref name="pmv"/>(T) = <paramref name="target"/> by bisection on
	/// [<paramref name="lowTemp"/>, <paramref name="highTemp"/>]; NaN when the root is not bracketed.
	/// </summary>
	private static double Solve(Func<double, double> pmv, double target, double lowTemp, double highTemp)
	{
		var f0 = pmv(lowTemp) - target;
		var f1 = pmv(highTemp) - target;
		// A product above zero means both ends are on the same side of the target, so there is no
		// sign change to bisect.
		if (double.IsNaN(f0) || double.IsNaN(f1) || f0 * f1 > 0.0) return double.NaN;
		for (var i = 0; i < 60; i++)
		{
			var mid = 0.5 * (lowTemp + highTemp);
			var fm = pmv(mid) - target;
			// Stops once PMV is within 1e-6 of the target or the bracket is narrower than 1e-4 °C;
			// 60 halvings of a 25 °C span fall well below that width anyway.
			if (Math.Abs(fm) < 1e-6 || highTemp - lowTemp < 1e-4) return mid;
			if (f0 * fm <= 0.0)
				highTemp = mid;
			else
			{
				// Only the lower end's residual is kept, because the next sign test compares
				// against f0 alone.
				lowTemp = mid;
				f0 = fm;
			}
		}

		return 0.5 * (lowTemp + highTemp);
	}

	/// <summary>Water-vapour partial pressure (Pa) from humidity ratio and pressure.</summary>
	private static double VapourPressure(double tempC, double humidityRatio, double pressurePa)
	{
		// Dry or negative humidity ratios are clamped to zero vapour pressure instead of producing
		// a negative value.
		if (humidityRatio <= 0.0) return 0.0;
		// Partial pressure p·W/(0.621945 + W); example at 101325 Pa and W = 0.01 gives about 1603
		// Pa. Temperature does not enter.
		return pressurePa * humidityRatio / (0.621945 + humidityRatio);
	}
}
