namespace GalsaNex;

/// <summary>
/// A space row in the ASHRAE Standard 241 table of minimum equivalent clean airflow per person.
/// </summary>
/// <param name="Group">Table group heading (e.g. "Commercial/Retail").</param>
/// <param name="Name">Space name (e.g. "Office").</param>
/// <param name="CfmPerPerson">Minimum flow per person, in cfm.</param>
/// <param name="LpsPerPerson">Minimum flow per person, in L/s.</param>
public sealed record Ashrae241Space(
	string Group,
	string Name,
	double CfmPerPerson,
	double LpsPerPerson
)
{
	/// <summary>Friendly combined label, e.g. "Commercial/Retail · Office".</summary>
	public string Label => $"{Group} · {Name}";
}

/// <summary>
/// Result of checking an achieved equivalent clean airflow against the required minimum of a space.
/// </summary>
/// <param name="Space">Evaluated space.</param>
/// <param name="Occupants">Maximum occupancy.</param>
/// <param name="GroupVocalization">True when group vocalization doubles the requirement.</param>
/// <param name="RequiredLps">ECr = LpsPerPerson × N (doubled for group vocalization).</param>
/// <param name="AchievedLps">Achieved equivalent clean airflow ECa.</param>
/// <param name="MarginLps">AchievedLps − RequiredLps (negative = shortfall).</param>
/// <param name="Passes">True when AchievedLps ≥ RequiredLps.</param>
public sealed record Ashrae241Check(
	Ashrae241Space Space,
	int           Occupants,
	bool          GroupVocalization,
	double        RequiredLps,
	double        AchievedLps,
	double        MarginLps,
	bool          Passes
);

/// <summary>
/// ASHRAE Standard 241 equivalent clean airflow: the required flow per occupant from the table of
/// spaces, ECr = N × LpsPerPerson, and the achieved flow
/// ECa = zone air fraction × (OA + multizone cleaning) + in-room cleaning + natural ventilation;
/// a space passes when ECa ≥ ECr.
/// </summary>
public static class Ashrae241
{
	/// <summary>
	/// Table of spaces with their minimum equivalent clean airflow per person.
	/// </summary>
	public static IReadOnlyList<Ashrae241Space> Table51 { get; } =
	[
		new("Correctional Facilities",                       "Cell",                  30, 15),
		new("Correctional Facilities",                       "Dayroom",               40, 20),
		new("Commercial/Retail",                             "Food and beverage facilities", 60, 30),
		new("Commercial/Retail",                             "Gym",                   80, 40),
		new("Commercial/Retail",                             "Office",                30, 15),
		new("Commercial/Retail",                             "Retail",                40, 20),
		new("Commercial/Retail",                             "Transportation waiting",60, 30),
		new("Educational Facilities",                        "Classroom",             40, 20),
		new("Educational Facilities",                        "Lecture hall",          50, 25),
		new("Industrial",                                    "Manufacturing",         50, 25),
		new("Industrial",                                    "Sorting, packing, light assembly", 20, 10),
		new("Industrial",                                    "Warehouse",             20, 10),
		new("Health Care",                                   "Exam room",             40, 20),
		new("Health Care",                                   "Group treatment area",  70, 35),
		new("Health Care",                                   "Patient room",          70, 35),
		new("Health Care",                                   "Resident room",         50, 25),
		new("Health Care",                                   "Waiting room",          90, 45),
		new("Public Assembly/Sports and Entertainment",      "Auditorium",            50, 25),
		new("Public Assembly/Sports and Entertainment",      "Place of religious worship", 50, 25),
		new("Public Assembly/Sports and Entertainment",      "Museum",                60, 30),
		new("Public Assembly/Sports and Entertainment",      "Convention",            60, 30),
		new("Public Assembly/Sports and Entertainment",      "Spectator area",        50, 25),
		new("Public Assembly/Sports and Entertainment",      "Lobbies",               50, 25),
		new("Residential",                                   "Common space",          50, 25),
		new("Residential",                                   "Dwelling unit",         30, 15)
	];

	/// <summary>Office row of the table.</summary>
	public static Ashrae241Space Office => Table51.First(s => s.Name == "Office");

	/// <summary>
	/// Resolves a table row by <see cref="Ashrae241Space.Label"/> ("Group · Name"), name, or row index.
	/// Returns false when no space matches.
	/// </summary>
	public static bool TryFind(string key, out Ashrae241Space? space)
	{
		space = null;
		if (string.IsNullOrWhiteSpace(key)) return false;
		var k = key.Trim();
		// Label match is tried before name match, so a key that reads as a label never falls
		// through to a name; each lookup returns the first matching row in table order.
		space = Table51.FirstOrDefault(s =>
				string.Equals(s.Label, k, StringComparison.OrdinalIgnoreCase)) ??
			Table51.FirstOrDefault(s =>
				string.Equals(s.Name, k, StringComparison.OrdinalIgnoreCase));
		// The index fallback runs only when no label or name matched, so a space whose name is a
		// number would win over the row at that index. Indices are zero-based and out-of-range
		// values return false.
		if (space is null && int.TryParse(k, out var idx) && idx >= 0 && idx < Table51.Count)
			space = Table51[idx];
		return space is not null;
	}

	/// <summary>
	/// ECr: flow per occupant × occupancy. Group vocalization doubles it.
	/// </summary>
	public static double RequiredEcaLps(Ashrae241Space space, int occupants, bool groupVocalization = false)
	{
		// Zero occupants is allowed and gives a requirement of 0 L/s, which any non-negative
		// achieved flow passes.
		if (space is null) throw new ArgumentNullException(nameof(space));
		if (occupants < 0) throw new ArgumentException("Occupants cannot be negative.", nameof(occupants));
		// Example: Office at 15 L/s per person with 10 occupants gives 150 L/s, or 300 L/s with
		// group vocalization.
		return space.LpsPerPerson * occupants * (groupVocalization ? 2.0 : 1.0);
	}

	/// <summary>
	/// Air cleaner contribution: cleaned airflow times reduction efficiency (in %).
	/// </summary>
	public static double AirCleanerEcaLps(double recirculatedLps, double reductionEfficiencyPct)
	{
		if (recirculatedLps < 0) throw new ArgumentException("Recirculated flow cannot be negative.", nameof(recirculatedLps));
		// Efficiency is a percentage, not a fraction: 80 means 80 %, so 50 L/s at 80 gives 40 L/s.
		if (reductionEfficiencyPct is < 0 or > 100)
			throw new ArgumentException("Reduction efficiency must be 0-100 %.", nameof(reductionEfficiencyPct));
		return recirculatedLps * reductionEfficiencyPct / 100.0;
	}

	/// <summary>
	/// ECa: zone air fraction × (OA + multizone cleaning) + in-room cleaning + natural ventilation.
	/// </summary>
	public static double AchievedEcaLps(
		double outdoorAirLps,
		double zoneAirFraction        = 1.0,
		double multizoneCleaningLps   = 0.0,
		double inRoomCleaningLps      = 0.0,
		double naturalVentilationLps  = 0.0
	)
	{
		// The negated test also rejects NaN, since every comparison with NaN is false, and
		// infinity is rejected explicitly.
		foreach (var (v, n) in new (double v, string n)[]
							   {
								   (outdoorAirLps, "outdoor air"), (multizoneCleaningLps, "multizone cleaning"),
								   (inRoomCleaningLps, "in-room cleaning"), (naturalVentilationLps, "natural ventilation")
							   })
			if (!(v >= 0 && !double.IsInfinity(v)))
				throw new ArgumentException($"The {n} flow must be ≥ 0 L/s (got {v}).");
		// The range pattern alone lets NaN through, because both comparisons are false for NaN;
		// the explicit IsNaN check closes that gap.
		if (zoneAirFraction is < 0 or > 1 || double.IsNaN(zoneAirFraction))
			throw new ArgumentException("Zone air fraction must be 0-1.", nameof(zoneAirFraction));
		// Only outdoor air and multizone cleaning are scaled by the zone air fraction; in-room
		// cleaning and natural ventilation count in full. Example: fraction 0.8, OA 100, multizone
		// 50, in-room 20, natural 10 gives 0.8 × 150 + 30 = 150 L/s.
		return zoneAirFraction * (outdoorAirLps + multizoneCleaningLps) +
			inRoomCleaningLps + naturalVentilationLps;
	}

	/// <summary>
	/// Checks an occupied space: computes ECr, compares it with the achieved flow ECa,
	/// and reports the margin.
	/// </summary>
	public static Ashrae241Check Check(Ashrae241Space space, int occupants, double achievedLps, bool groupVocalization = false)
	{
		// Achieved flow is not validated here, so a negative or NaN value is compared as given;
		// with NaN both the margin and the pass flag come out NaN and false.
		var req = RequiredEcaLps(space, occupants, groupVocalization);
		return new Ashrae241Check(space, occupants, groupVocalization, req, achievedLps, achievedLps - req,
			achievedLps >= req);
	}
}
