using System;

namespace Radiance;

/// <summary>
/// How broadband shortwave irradiance becomes photosynthetic photon flux, and from there a daily light integral.
///
/// One number carries the chain: photons per joule of shortwave = PAR fraction × photon efficacy.
/// </summary>
public sealed class ParConversion {
	public ParConversion (double parFraction, double micromolesPerJoule, string? name = null) {
		// A fraction of exactly 0 is rejected along with negatives, so a conversion always yields
		// a positive factor.
		if (parFraction <= 0 || parFraction > 1)
			throw new ArgumentOutOfRangeException (nameof (parFraction), "PAR fraction is 0-1");
		if (micromolesPerJoule <= 0)
			throw new ArgumentOutOfRangeException (nameof (micromolesPerJoule), "must be positive");

		ParFraction = parFraction;
		MicromolesPerJoule = micromolesPerJoule;
		// A blank or null name is stored as "custom", so Name is never null.
		Name = string.IsNullOrWhiteSpace (name) ? "custom" : name;
	}

	/// <summary>Fraction of shortwave energy inside the PAR band.</summary>
	public double ParFraction {
		get;
	}

	/// <summary>µmol of photons per joule inside the PAR band.</summary>
	public double MicromolesPerJoule {
		get;
	}

	public string Name {
		get;
	}

	/// <summary>µmol of photons per joule of shortwave: the two factors as one.</summary>
	public double MicromolesPerJouleOfShortwave => ParFraction * MicromolesPerJoule;

	/// <summary>Mol of photons per Wh of shortwave.</summary>
	public double MolesPerWattHour => MicromolesPerJouleOfShortwave * 3600.0 / 1e6;

	/// <summary>PPFD (µmol/m²/s) from a shortwave irradiance in W/m².</summary>
	public double PpfdFromShortwave (double shortwaveWattsPerSquareMetre) => shortwaveWattsPerSquareMetre * MicromolesPerJouleOfShortwave;

	/// <summary>
	/// The Logan &amp; Faust convention, the default: 45% of shortwave in the PAR band at 4.48 µmol/J.
	/// </summary>
	public static readonly ParConversion LoganFaust = new (0.45, 4.48, "Logan & Faust (US DLI maps)");

	public static readonly ParConversion Ecological = new (0.50, 4.6, "ecological default");

	/// <summary>The selectable presets, in order.</summary>
	public static readonly ParConversion[] Presets = { LoganFaust, Ecological };

	/// <summary>Resolve an override token: a preset name or its prefix, or failing that a preset index.</summary>
	public static ParConversion? TryResolve (string? token) {
		if (string.IsNullOrWhiteSpace (token))
			return null;

		// An exact name match comes first, then a prefix, then an index: "1" resolves to
		// Ecological, and an index out of range returns null.
		string t = token.Trim ();
		foreach (var p in Presets)
			if (string.Equals (p.Name, t, StringComparison.OrdinalIgnoreCase))
				return p;

		if (t.StartsWith ("Logan", StringComparison.OrdinalIgnoreCase))
			return LoganFaust;
		if (t.StartsWith ("Ecolog", StringComparison.OrdinalIgnoreCase))
			return Ecological;
		if (int.TryParse (t, out int index) && index >= 0 && index < Presets.Length)
			return Presets[index];

		return null;
	}

	public override string ToString ()
		=> $"{Name}: {ParFraction:0.###} PAR fraction x {MicromolesPerJoule:0.##} µmol/J " +
			$"= {MolesPerWattHour:0.#####} mol/Wh";
}
