using System;

namespace GalsaNex;

/// <summary>
/// Shared atmospheric boundary layer log-law profile — Ustar from a reference speed,
/// then k, epsilon and U as functions of height.
/// </summary>
public static class AtmBoundaryLayerProfile {
	/// <summary>Von Karman constant.</summary>
	public const double Kappa = 0.41;
	/// <summary>C_mu — to calculate, e.g., k(y) for the atmospheric boundary layer.</summary>
	public const double Cmu = 0.09;
	/// <summary>Fixed turbulence seed values.</summary>
	public const double TemplateTurbulentKE = 0.015;
	/// <summary>
	/// Used as fixed seed values, not derived from the profile functions below.
	/// </summary>
	public const double TemplateTurbulentEpsilon = 0.135;

	/// <summary>
	/// Friction velocity from a log-law wind speed:
	/// Ustar = kappa * Uref / ln((Zref + z0) / z0).
	/// Degenerate inputs (Uref ≤ 0, Zref ≤ 0, z0 ≤ 0, ln = 0) give NaN.
	/// </summary>
	/// <param name="uref">Reference wind speed at zref, [m/s].</param>
	/// <param name="zref">Reference height, [m].</param>
	/// <param name="z0">Roughness length, [m].</param>
	public static double FrictionVelocity(double uref, double zref, double z0) {
		// For example, Uref 10 at Zref 10 with z0 0.1 gives ln(101) ≈ 4.615, so Ustar ≈ 0.41 × 10
		// / 4.615 ≈ 0.888 m/s.
		if (uref <= 0 || zref <= 0 || z0 <= 0) return double.NaN;
		double lnTerm = Math.Log((zref + z0) / z0);
		// Unreachable once the checks above pass, because (zref + z0) / z0 > 1 whenever both are
		// positive.
		if (Math.Abs(lnTerm) <= 0) return double.NaN;
		return Kappa * uref / lnTerm;
	}

	/// <summary>
	/// k = Ustar^2 / sqrt(C_mu); NaN propagates.
	/// </summary>
	public static double TurbulentKineticEnergy(double uref, double zref, double z0) {
		double ustar = FrictionVelocity(uref, zref, z0);
		// With Ustar 0.888 this gives 0.789 / 0.3 ≈ 2.63 m²/s². The value does not depend on
		// height.
		if (!double.IsNaN(ustar)) return ustar * ustar / Math.Sqrt(Cmu);
		return double.NaN;
	}

	/// <summary>
	/// ε at a height = Ustar^3 / (kappa * (z - zground + z0)).
	/// </summary>
	public static double TurbulentDissipation(double uref, double zref, double z0, double z, double zGround = 0) {
		double ustar = FrictionVelocity(uref, zref, z0);
		if (double.IsNaN(ustar)) return double.NaN;
		double denom = z - zGround + z0;
		// The negated test also rejects a NaN denominator.
		if (!(denom > 0)) return double.NaN;
		return ustar * ustar * ustar / (Kappa * denom);
	}

	/// <summary>
	/// Speed magnitude U at a height = (ustar / kappa) * ln(max(z - zground + z0, z0) / z0)
	/// — the log-law magnitude only.
	/// </summary>
	public static double Speed(double uref, double zref, double z0, double z, double zGround = 0) {
		double ustar = FrictionVelocity(uref, zref, z0);
		if (double.IsNaN(ustar)) return double.NaN;
		// Heights at or below the ground are clamped to z0, so ln(1) gives a speed of 0 there
		// rather than NaN. At z = Zref with zGround 0 the result returns Uref exactly.
		return (ustar / Kappa) * Math.Log(Math.Max(z - zGround + z0, z0) / z0);
	}
}
