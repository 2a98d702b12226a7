using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaNex;

/// <summary>One external airflow-network node — one building opening (or probe location).</summary>
public sealed class AfnNode {
	public AfnNode(string name, IReadOnlyList<double> cp, double height = 0.0, string surfaceName = null) {
		Name = name ?? "";
		// A null name becomes empty, and SanitizeIdfName later turns an empty name into "Node". Cp
		// has no such fallback, because each entry must line up with a wind direction.
		Cp = cp ?? throw new ArgumentNullException(nameof(cp));
		Height = height;
		SurfaceName = surfaceName;
	}
	/// <summary>Opening / node name.</summary>
	public string Name { get; }
	/// <summary>Cp per wind direction — one entry per direction in the study, in study order.</summary>
	public IReadOnlyList<double> Cp { get; }
	/// <summary>Probe height above ground, [m] — becomes "External Node Height".</summary>
	public double Height { get; }
	/// <summary>The AirflowNetwork:MultiZone:Surface name this node feeds, if any.</summary>
	public string SurfaceName { get; }
}

/// <summary>
/// Exports a wind study's Cp table as EnergyPlus AirflowNetwork wind pressure
/// coefficient objects, as IDF text to be merged into an existing AirflowNetwork model
/// (e.g. one built with Ladybug Tools).
///
/// The Cp values are CFD static-pressure coefficients normalized by the dynamic pressure
/// of the ABL wind speed at the tallest building's height. Values from different
/// engines should not be mixed in one export.
/// </summary>
public static class AirflowNetworkExport {
	/// <summary>AirflowNetwork:MultiZone:WindPressureCoefficientArray name used when none is given.</summary>
	public const string DefaultArrayName = "GalreDor_WPCArray";

	/// <summary>
	/// Builds the multi-line IDF text. Wind directions are meteorological wind-FROM
	/// degrees (clockwise from north), which is what E+ itself uses. Order does not
	/// matter — directions are sorted ascending for the array, with each Cp re-mapped.
	/// </summary>
	/// <param name="leakageComponent">Leakage component to emit surface blocks with. When null
	/// or blank, surfaces are emitted commented-out, with the filling instructions. When set,
	/// each node that named a SurfaceName gets a complete Surface object feeding that wall.</param>
	public static string BuildIdf(IReadOnlyList<double> directionsDeg, IReadOnlyList<AfnNode> nodes,
	                              string leakageComponent = null, string arrayName = DefaultArrayName) {
		if (directionsDeg == null || directionsDeg.Count == 0) {
			throw new ArgumentException("At least one wind direction is required.", nameof(directionsDeg));
		}
		if (directionsDeg.Count < 2) {
			// E+ requires >= 2 wind directions in a WindPressureCoefficientArray.
			throw new ArgumentException(
				"EnergyPlus requires at least TWO wind directions in a WindPressureCoefficientArray — " +
				"a single-direction wind study cannot drive an airflow network. " +
				"Re-run the study with 2+ directions (8 or 16 is typical).", nameof(directionsDeg));
		}
		if (directionsDeg.Count > 36) {
			throw new ArgumentException(
				$"{directionsDeg.Count} wind directions — the EnergyPlus WindPressureCoefficientArray " +
				"holds at most 36. Cluster the study to 36 or fewer directions.", nameof(directionsDeg));
		}
		if (nodes == null || nodes.Count == 0) {
			throw new ArgumentException("At least one node is required.", nameof(nodes));
		}
		// A blank array name falls back to the default, so the array object always has a name that
		// the values objects can reference.
		if (string.IsNullOrWhiteSpace(arrayName)) arrayName = DefaultArrayName;

		// Normalize, then order ascending — EnergyPlus requires strictly ascending directions.
		var dirs = new (double Deg, int Src)[directionsDeg.Count];
		for (int i = 0; i < directionsDeg.Count; i++) {
			// C# % keeps the sign of the dividend. For example, -90 % 360 is -90, and adding 360
			// gives 270, so every direction lands in [0, 360).
			double d = directionsDeg[i] % 360.0;
			if (d < 0) d += 360.0;
			// Src keeps the original index so each node's Cp can still be picked out after
			// sorting. For input [90, 0], the sorted list is [(0,1),(90,0)] and node values are
			// emitted as Cp[1], Cp[0].
			dirs[i] = (d, i);
		}
		Array.Sort(dirs, (a, b) => a.Deg.CompareTo(b.Deg));
		for (int i = 1; i < dirs.Length; i++) {
			// The 0.005 tolerance matches Deg's two-decimal output, so two directions that would
			// print identically are rejected. 360 normalizes to 0 and collides with an explicit 0.
			if (Math.Abs(dirs[i].Deg - dirs[i - 1].Deg) < 0.005) {
				// Fail here with the culprit named, rather than leaving EnergyPlus to
				// reject a non-ascending-distinct array at simulation time.
				throw new ArgumentException(
					$"Wind directions {Deg(dirs[i - 1].Deg)} and {Deg(dirs[i].Deg)} coincide after " +
					"normalization into [0, 360) — EnergyPlus requires strictly ascending, distinct " +
					"directions. Remove the duplicate from the wind study (0 and 360 are the same direction).");
			}
		}

		foreach (var n in nodes) {
			// Re-check defensively — cheap, and lets callers build nodes by hand.
			if (n.Cp.Count != directionsDeg.Count) {
				throw new ArgumentException($"Node '{n.Name}' carries {n.Cp.Count} Cp value(s) but there are {directionsDeg.Count} wind direction(s) — one Cp per direction is required.");
			}
			foreach (var v in n.Cp) {
				if (double.IsNaN(v) || double.IsInfinity(v)) {
					throw new ArgumentException($"Node '{n.Name}' carries a non-finite Cp value — a probe inside geometry or a failed read. Cull invalid probe points and re-probe.");
				}
			}
			if (double.IsNaN(n.Height) || double.IsInfinity(n.Height)) throw new ArgumentException($"Node '{n.Name}' has a non-finite height.");
		}

		// Sanitize once and dedupe: two distinct names may sanitize to the same text.
		// The array name joins the same pool so no object can collide with it.
		var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// The array name is registered first, so it keeps its exact sanitized text and any node or
		// curve name that matches it gets a numeric suffix instead.
		string arrayIdf = SanitizeIdfName(arrayName, used);

		var sb = new StringBuilder();
		sb.AppendLine($"! =========================================================================");
		sb.AppendLine($"! EnergyPlus AirflowNetwork wind pressure coefficients, exported by GalreDor.");
		sb.AppendLine($"! Paste/merge into an existing AirflowNetwork model (e.g. from Ladybug Tools).");
		sb.AppendLine($"!");
		sb.AppendLine($"! Wind directions are meteorological wind-FROM degrees, clockwise from north");
		sb.AppendLine($"! - the same convention EnergyPlus uses for the WPC array.");
		sb.AppendLine($"! Cp values are CFD-derived static pressure coefficients, normalized by the");
		sb.AppendLine($"! dynamic pressure of the ABL wind speed at the tallest building's height");
		sb.AppendLine($"! (OpenFOAM engine) - the FluidX3D engine uses a slightly different log-law;");
		sb.AppendLine($"! values from the two engines should not be mixed in one export.");
		sb.AppendLine($"! =========================================================================");
		sb.AppendLine();
		AppendSimulationControlComment(sb);

		var nodeNames = new string[nodes.Count];
		var curveNames = new string[nodes.Count];
		for (int k = 0; k < nodes.Count; k++) {
			// Collide-checked sanitation.
			nodeNames[k] = SanitizeIdfName(nodes[k].Name, used);
			// The curve name is built from the node's already deduplicated name and then
			// registered too. For example, a node literally named "A_WPCValues" cannot collide
			// with node "A"'s curve.
			curveNames[k] = SanitizeIdfName(nodeNames[k] + "_WPCValues", used);

			sb.AppendLine("AirflowNetwork:MultiZone:ExternalNode,");
			sb.AppendLine($"    {nodeNames[k]},{Pad(nodeNames[k])}!- Name");
			sb.AppendLine($"    {Num(nodes[k].Height)},{Pad(Num(nodes[k].Height))}!- External Node Height {{m}}");
			sb.AppendLine($"    {curveNames[k]};{Pad(curveNames[k])}!- Wind Pressure Coefficient Curve Name");
			sb.AppendLine();

			// Each node carries its own curve, referenced by the node itself.
			sb.AppendLine("AirflowNetwork:MultiZone:WindPressureCoefficientValues,");
			sb.AppendLine($"    {curveNames[k]},{Pad(curveNames[k])}!- Name");
			sb.AppendLine($"    {arrayIdf},{Pad(arrayIdf)}!- AirflowNetwork:MultiZone:WindPressureCoefficientArray Name");
			for (int j = 0; j < dirs.Length; j++) {
				// Values are written in ascending-direction order, so value j pairs with wind
				// direction j of the array emitted below.
				var val = Num(nodes[k].Cp[dirs[j].Src]);
				bool last = j == dirs.Length - 1;
				sb.AppendLine($"    {val}{(last ? ";" : ",")}{Pad(val)}!- Wind Pressure Coefficient Value {j + 1} ({Deg(dirs[j].Deg)} deg)");
			}
			sb.AppendLine();
		}

		sb.AppendLine("AirflowNetwork:MultiZone:WindPressureCoefficientArray,");
		sb.AppendLine($"    {arrayIdf},{Pad(arrayIdf)}!- Name");
		for (int j = 0; j < dirs.Length; j++) {
			var d = Deg(dirs[j].Deg);
			bool last = j == dirs.Length - 1;
			sb.AppendLine($"    {d}{(last ? ";" : ",")}{Pad(d)}!- Wind Direction {j + 1} {{deg}}");
		}
		sb.AppendLine();

		// Surface blocks must reference the exact deduplicated node names written above, not the
		// raw node names.
		AppendSurfaceBlocks(sb, nodes, nodeNames, leakageComponent);

		return sb.ToString();
	}

	/// <summary>
	/// Sanitizes a node/opening name for the IDF. A comma would misalign every
	/// following field; line breaks, semicolons and comment characters are folded
	/// too. An empty result falls back to "Node". A non-null used-set dedupes: two
	/// distinct names sanitizing to the same text get underscore-suffix numerals,
	/// so the blocks are each distinct EnergyPlus objects yet still referenceable.
	/// </summary>
	public static string SanitizeIdfName(string raw, ISet<string> used = null) {
		var sb = new StringBuilder();
		var trimmed = (raw ?? string.Empty).Trim();
		foreach (var ch in trimmed) {
			// Only these five characters are replaced. Every other character, including interior
			// spaces, is kept unchanged.
			sb.Append(ch is '\n' or '\r' or '!' or ',' or ';' ? '_' : ch);
		}
		var name = sb.Length == 0 ? "Node" : sb.ToString();
		if (used == null) return name;
		var candidate = name;
		// Suffixes start at 2. For example, "A", "A" and "A" become "A", "A_2" and "A_3". Because
		// the set ignores case, "a" after "A" also becomes "a_2".
		for (int k = 2; !used.Add(candidate); k++) candidate = $"{name}_{k}";
		return candidate;
	}

	private static void AppendSimulationControlComment(StringBuilder sb) {
		// EnergyPlus allows exactly ONE AirflowNetwork:SimulationControl per model, so this
		// stays a commented block; the relevant fields are set on the model's own object.
		sb.AppendLine($"! EnergyPlus allows exactly ONE AirflowNetwork:SimulationControl per model,");
		sb.AppendLine($"! and the model this is merged into already has it. Do NOT uncomment this");
		sb.AppendLine($"! block - instead set \"Wind Pressure Coefficient Type = Input\" on the");
		sb.AppendLine($"! model's existing object (the block below shows every field for reference).");
		sb.AppendLine($"!");
		sb.AppendLine($"! AirflowNetwork:SimulationControl,");
		sb.AppendLine($"!     GalreDor_AFN,                     !- Name");
		sb.AppendLine($"!     MultizoneWithoutDistribution,   !- AirflowNetwork Control");
		sb.AppendLine($"!     Input,                          !- Wind Pressure Coefficient Type");
		sb.AppendLine($"!     OpeningHeight,                  !- Height Selection for Local Wind Pressure Calculation");
		sb.AppendLine($"!     LowRise,                        !- Building Type");
		sb.AppendLine($"!     500,                            !- Maximum Number of Iterations");
		sb.AppendLine($"!     ZeroNodePressures,              !- Initialization Type");
		sb.AppendLine($"!     1.0E-4,                         !- Relative Airflow Convergence Tolerance");
		sb.AppendLine($"!     1.0E-6,                         !- Absolute Airflow Convergence Tolerance {{kg/s}}");
		sb.AppendLine($"!     -0.5,                           !- Convergence Acceleration Limit");
		sb.AppendLine($"!     0,                              !- Azimuth Angle of Long Axis of Building {{deg}}");
		sb.AppendLine($"!     1;                              !- Ratio of Building Width Along Short Axis to Width Along Long Axis");
		sb.AppendLine();
	}

	private static void AppendSurfaceBlocks(StringBuilder sb, IReadOnlyList<AfnNode> nodes,
	                                        IReadOnlyList<string> nodeNames, string leakageComponent) {
		bool emit = !string.IsNullOrWhiteSpace(leakageComponent);
		var inert = new List<int>();
		for (int k = 0; k < nodes.Count; k++) {
			// Without a leakage component no surface can be emitted live, so every node falls into
			// the commented list.
			if (string.IsNullOrWhiteSpace(nodes[k].SurfaceName) || !emit) {
				inert.Add(k);
				continue;
			}
			// A complete Surface object, sanitized like node names — an unsanitized
			// "," in a user-typed surface name would misalign every following field
			// of this live (uncommented) block.
			string surfaceIdf = SanitizeIdfName(nodes[k].SurfaceName);
			string leakageIdf = SanitizeIdfName(leakageComponent);
			sb.AppendLine("AirflowNetwork:MultiZone:Surface,");
			sb.AppendLine($"    {surfaceIdf},{Pad(surfaceIdf)}!- Surface Name");
			sb.AppendLine($"    {leakageIdf},{Pad(leakageIdf)}!- Leakage Component Name");
			sb.AppendLine($"    {nodeNames[k]},{Pad(nodeNames[k])}!- External Node Name");
			sb.AppendLine($"    1;{Pad("1")}!- Window/Door Opening Factor, or Crack Factor");
			sb.AppendLine();
		}
		if (inert.Count == 0) return;

		sb.AppendLine("! Assign each remaining external node to its AirflowNetwork:MultiZone:Surface");
		sb.AppendLine("! by setting that surface's \"External Node Name\" field. A full Surface object");
		sb.AppendLine("! needs the model's own leakage component name, which this export cannot");
		sb.AppendLine("! know - wire \"Surface Names\" and \"Leakage Component\" to emit them whole.");
		foreach (var k in inert) {
			var sn = string.IsNullOrWhiteSpace(nodes[k].SurfaceName) ? "<SURFACE_NAME>" : SanitizeIdfName(nodes[k].SurfaceName);
			sb.AppendLine("! AirflowNetwork:MultiZone:Surface,");
			sb.AppendLine($"!     {sn},{Pad(sn)}!- Surface Name");
			sb.AppendLine($"!     <LEAKAGE_COMPONENT>,            !- Leakage Component Name");
			sb.AppendLine($"!     {nodeNames[k]},{Pad(nodeNames[k])}!- External Node Name");
			sb.AppendLine($"!     1;                              !- Window/Door Opening Factor, or Crack Factor");
		}
		sb.AppendLine();
	}

	private static string Num(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
	private static string Deg(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
	// Right-align the comma / "!-" after each value, EnergyPlus-IDF style.
	private static string Pad(string field) => new string(' ', Math.Max(1, 32 - (4 + field.Length + 1)));
}
