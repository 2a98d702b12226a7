using System.Globalization;

namespace GalsaNex;

/// <summary>
/// Age of air function object, together with the exhaust age function object that
/// averages age over an outlet patch and a constraint that caps the age field.
/// </summary>
public static class AgeOfAirFunctionObject {
	/// <summary>
	/// Field name used in the laplacian scheme key of the age equation.
	/// </summary>
	public const string SchemesField = "aoa";

	public const string FieldName = "age";

	/// <summary>
	/// Upper limit of the age field, [s].
	/// </summary>
	public const int AgeMaxSeconds = 10000;

	/// <summary>
	/// Name of the exhaust age function object; also the name of the postProcessing
	/// subfolder it writes to.
	/// </summary>
	public const string ExhaustAgeFunctionName = "exhaustAge";

	/// <summary>Where the exhaust age function object writes, relative to the case dir.</summary>
	public const string ExhaustAgePostProcessingPath = "postProcessing/" + ExhaustAgeFunctionName;

	/// <summary>
	/// Compressible solvers diffuse with muEff and incompressible ones with nuEff. This key must
	/// match the laplacian entry written to fvSchemes for the age field.
	/// </summary>
	public static string LaplacianSchemeKey(bool compressible) =>
		$"laplacian({(compressible ? "muEff" : "nuEff")},{SchemesField})";

	/// <summary>
	/// Builds the Age of Air function object.
	/// </summary>
	/// <param name="diffusion">Whether the age field is diffused ("on") or only carried by the flow ("off").</param>
	public static Foamonary BuildFunctionObject(bool diffusion = true, int nCorr = 5, double tolerance = 1e-5) {
		var dict = new Foamonary();
		dict.AddValue("type", FieldName);
		// The literal is written with its parentheses and quotes because the dictionary value is
		// the raw solver text.
		dict.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
		dict.AddValue("diffusion", diffusion ? "on" : "off");
		dict.AddValue("schemesField", SchemesField);
		// Invariant culture keeps the decimal point a dot; a comma would break parsing by the
		// solver.
		dict.AddValue("nCorr", nCorr.ToString(CultureInfo.InvariantCulture));
		dict.AddValue("tolerance", tolerance.ToString(CultureInfo.InvariantCulture));
		dict.AddValue("writeControl", "writeTime");
		return dict;
	}

	/// <summary>
	/// The exhaust age: the phi-weighted average of `age` over a patch.
	/// </summary>
	/// <param name="patch">Surface to probe; defaults to "outlet".</param>
	public static Foamonary BuildExhaustAgeFunctionObject(string patch = "outlet") =>
		ExhaustFunctionObjects.BuildExhaustAverage(FieldName, patch, "phi");

	/// <summary>
	/// Reads the last written exhaust age. Only a value greater than zero counts.
	/// </summary>
	public static bool TryReadExhaustAge(string caseDir, out double exhaustAgeS) {
		exhaustAgeS = double.NaN;
		// The assignment inside the condition runs only when the read succeeds and the value is
		// positive. Otherwise exhaustAgeS stays NaN and the method returns false.
		return ExhaustFunctionObjects.TryReadLast(caseDir, ExhaustAgeFunctionName, out var warmupEnd, out _)
			&& warmupEnd > 0d && (exhaustAgeS = warmupEnd) > 0d;
	}

	/// <summary>
	/// A limitMag constraint that caps the age field at AgeMaxSeconds.
	/// </summary>
	public static Foamonary BuildLimitAgeConstraint() {
		var dict = new Foamonary();
		dict.AddValue("type", "limitMag");
		dict.AddValue("select", "all");
		dict.AddValue("field", FieldName);
		// AgeMaxSeconds is an int, so the default ToString cannot produce a culture-dependent
		// decimal separator.
		dict.AddValue("max", AgeMaxSeconds.ToString());
		return dict;
	}
}
