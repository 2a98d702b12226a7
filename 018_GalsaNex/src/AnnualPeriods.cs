using System;

namespace GalsaNex;

/// <summary>
/// Seasonal and monthly aggregation of annual hourly studies. The period selects
/// which of the 8760 joined annual hours a metric averages over.
/// </summary>
public enum AnnualPeriod {
	/// <summary>
	/// Members are ordered to match Labels index by index. TryResolve and Label cast between the
	/// two, so a new member needs a label at the same position.
	/// </summary>
	Year, Winter, Spring, Summer, Autumn,
	January, February, March, April, May, June, July, August, September, October, November, December,
}

public static class AnnualPeriods {
	/// <summary>Hours in one joined, non-leap year.</summary>
	public const int HoursPerYear = 8760;

	/// <summary>Display labels in enum order — Year first, it is the safe fallback.</summary>
	public static readonly string[] Labels = {
		"Year",
		"Winter (Dec-Feb)", "Spring (Mar-May)", "Summer (Jun-Aug)", "Autumn (Sep-Nov)",
		"January", "February", "March", "April", "May", "June",
		"July", "August", "September", "October", "November", "December",
	};

	/// <summary>Accepts label, enum name or ordinal (0-16), case-insensitively.</summary>
	public static bool TryResolve(string text, out AnnualPeriod period) {
		period = AnnualPeriod.Year;
		var t = text?.Trim();
		if (string.IsNullOrEmpty(t)) return false;
		for (int k = 0; k < Labels.Length; k++) {
			if (string.Equals(Labels[k], t, StringComparison.OrdinalIgnoreCase)) { period = (AnnualPeriod)k; return true; }
		}
		// Enum.TryParse also accepts numeric strings such as "99"; IsDefined rejects those that
		// name no member.
		if (Enum.TryParse(t, ignoreCase: true, out period) && Enum.IsDefined(typeof(AnnualPeriod), period)) return true;
		if (int.TryParse(t, out var k2) && k2 >= 0 && k2 < Labels.Length) { period = (AnnualPeriod)k2; return true; }
		period = AnnualPeriod.Year;
		return false;
	}

	public static string Label(AnnualPeriod period) {
		int k = (int)period;
		return k >= 0 && k < Labels.Length ? Labels[k] : period.ToString();
	}

	/// <summary>The calendar months the period covers (1-12).</summary>
	public static System.Collections.Generic.IReadOnlyList<int> Months(AnnualPeriod period) => period switch {
		AnnualPeriod.Winter => new[] { 1, 2, 12 },
		AnnualPeriod.Spring => new[] { 3, 4, 5 },
		AnnualPeriod.Summer => new[] { 6, 7, 8 },
		AnnualPeriod.Autumn => new[] { 9, 10, 11 },
		AnnualPeriod.Year => new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 },
		_ => new[] { (int)period - (int)AnnualPeriod.January + 1 },
	};

	private static readonly int[] DaysInMonth = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };

	// Immutable per period — computed once, shared read-only.
	private static readonly int[][] IndexCache = new int[Labels.Length][];

	/// <summary>0-based hour indices of the joined annual array the period covers
	/// (Year = all 8760). Shared/read-only — never mutate the returned array.</summary>
	public static int[] HourIndices(AnnualPeriod period) {
		int key = (int)period;
		// Out-of-range values fall back to Year. The unsigned cast also catches negative values.
		if ((uint)key >= IndexCache.Length) key = 0;
		// Concurrent first calls may each build the array, but the results are identical, so
		// whichever one is stored does not matter.
		return IndexCache[key] ??= BuildHourIndices((AnnualPeriod)key);
	}

	/// <summary>Hour count of the period; Year = 8760.</summary>
	public static int HourCount(AnnualPeriod period) {
		if (period == AnnualPeriod.Year) return HoursPerYear;
		int n = 0;
		// For example, Winter gives (31 + 28 + 31) × 24 = 2160 hours.
		foreach (var m in Months(period)) n += DaysInMonth[m - 1] * 24;
		return n;
	}

	private static int[] BuildHourIndices(AnnualPeriod period) {
		var months = new System.Collections.Generic.HashSet<int>(Months(period));
		var indices = new int[HourCount(period)];
		int w = 0, hour = 0;
		for (int m = 1; m <= 12; m++) {
			int monthHours = DaysInMonth[m - 1] * 24;
			// Indices come out in ascending calendar order, so Winter gives the January-February
			// hours first and then December's.
			if (months.Contains(m)) for (int k = 0; k < monthHours; k++) indices[w++] = hour + k;
			hour += monthHours;
		}
		return indices;
	}
}
