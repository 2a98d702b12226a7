using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaNex
{
	/// <summary>
	/// The outcome of fitting the inlet of one case to the ground of its mesh. Degradation is
	/// reportable: a case without a mesh yet is not an error (the uniform <c>zGround</c> keeps
	/// applying); it is a statement about what the inlet will do. <see cref="Patches"/> is 0 when
	/// nothing was written.
	/// </summary>
	public sealed record InletGroundFieldReport (string CaseName, string Mesh, int Patches, int Faces, double MinGround, double MaxGround, double MinClearance, string? Problem)
	{
		/// <summary>True when the per-face <c>zGround</c> was written.</summary>
		public bool Applied => Problem == null;

		/// <summary>One line for the console or the log, complete whichever way it went.</summary>
		public string Describe () => Applied
			? string.Format (CultureInfo.InvariantCulture,
				"{0}: zGround per inlet face from {1} — {2} faces on {3} patch(es), ground {4:0.0} … {5:0.0} m, lowest face centre {6:0.00} m above its own ground.",
				CaseName, Mesh, Faces, Patches, MinGround, MaxGround, MinClearance)
			: CaseName + ": per-face zGround NOT written — " + Problem + "; the inlet uses its single zGround.";
	}

	/// <summary>
	/// The per-inlet-face ground of a case — the floor under each boundary face, read from the mesh
	/// of the case the inlet belongs to.
	///
	/// The result is written as <c>zGround.&lt;patch&gt;</c> in the case's <c>0/</c>
	/// (a <c>nonuniform List&lt;scalar&gt;</c>, one height per face, in face order), and the ABL
	/// inlet entries (<see cref="AblInletTypes"/>) pull it in through <c>#includeIfPresent</c> as
	/// the last key of their entry. Without the file the uniform <c>ABLConditions/zGround</c>
	/// applies.
	/// </summary>
	public static class InletGroundField
	{
		/// <summary>
		/// The per-face file's prefix: <c>0/zGround.&lt;patch&gt;</c>, and the per-patch include is
		/// one <c>#includeIfPresent "zGround.&lt;patch&gt;"</c>.
		/// </summary>
		public const string FilePrefix = "zGround.";

		/// <summary>The per-patch include key.</summary>
		public const string IncludeKey = "#includeIfPresent";

		/// <summary><c>zGround.&lt;patch&gt;</c>.</summary>
		public static string FileName (string patch) => FilePrefix + patch;

		/// <summary>The value of the include line, with the quotes OpenFOAM's reader wants.</summary>
		public static string IncludeValue (string patch) => "\"" + FileName (patch) + "\"";

		/// <summary>
		/// Adds <c>#includeIfPresent "zGround.&lt;patch&gt;"</c> as the LAST key of every ABL inlet
		/// entry (<see cref="AblInletTypes"/>) in the <c>0/</c> velocity and turbulence fields, so
		/// OpenFOAM includes the per-face file when it has been written and falls back to the
		/// uniform <c>ABLConditions/zGround</c> when not. Non-ABL patches are untouched. Returns the
		/// names of the ABL inlet patches of <c>U</c>.
		/// </summary>
		public static IReadOnlyList<string> RequestPerFace (Case caseInstance)
		{
			// Only the patch names found in U are returned; k and epsilon entries get the include
			// too but add no names, so a patch that is ABL in k alone is edited yet not reported.
			var patches = new List<string> ();
			foreach (var name in FittableFields) {
				FileContainer? container = null;
				Foamonary? folder = null;
				int version = 0;
				// A field that is absent or has no boundaryField is skipped rather than failing,
				// so a case missing k or epsilon still gets its U entries rewritten.
				if (!caseInstance.TryGetFileContainer (new Address (TopFolder.Zero, name), out container, out version, false)
					|| container?.Foamonary == null
					|| !container.Foamonary.TryGetFoamonary ("boundaryField", out folder) || folder == null)
					continue;
				// Keys are copied with ToList because the loop replaces entries of the same
				// dictionary it walks.
				foreach (var patch in folder.content.Keys.ToList ())
					if (folder.content[patch] is Foamonary inlet && IsAblInlet (inlet)) {
						// The entry is replaced rather than edited in place so the include ends up
						// last; re-running removes the old include first, so repeated calls leave
						// exactly one.
						folder.content[patch] = WithIncludeLast (inlet, patch);
						if (name == "U")
							patches.Add (patch);
					}
			}

			return patches;
		}

		/// <summary>
		/// Reads back which ABL inlet patches of <c>0/U</c> ask for the per-face file. The
		/// <c>#includeIfPresent</c> value has to be the writer's own, compared byte for byte.
		/// </summary>
		public static IReadOnlyList<string> RequestedPatches (Case caseInstance)
		{
			var patches = new List<string> ();
			// Only U decides what a case asks for; an include found in k or epsilon alone does not
			// count.
			if (!caseInstance.TryGetFileContainer (new Address (TopFolder.Zero, "U"), out var container, out _, false)
				|| container.Foamonary == null
				|| !container.Foamonary.TryGetFoamonary ("boundaryField", out var boundaryField) || boundaryField == null)
				return patches;
			// The comparison is ordinal and on the trimmed text, so a hand-edited include with
			// other quoting or a different file name is not treated as a request.
			foreach (var pair in boundaryField.content)
				if (pair.Value is Foamonary inlet && IsAblInlet (inlet)
					&& inlet.TryGetText (IncludeKey, out var include)
					&& string.Equals (include?.Trim (), IncludeValue (pair.Key), StringComparison.Ordinal))
					patches.Add (pair.Key);
			return patches;
		}

		/// <summary>An ABL inlet entry — what carries the include.</summary>
		private static bool IsAblInlet (Foamonary patch) =>
			patch.TryGetText ("type", out var type) && AblInletTypes.Contains (type?.Trim ());

		/// <summary>
		/// The patch entry with <c>#includeIfPresent "zGround.&lt;patch&gt;"</c> as its last key.
		/// </summary>
		private static Foamonary WithIncludeLast (Foamonary patch, string name)
		{
			// The rebuilt entry keeps the concrete type of the original, so a Foamist stays a
			// Foamist.
			var rebuilt = patch is Foamist ? new Foamist () : new Foamonary ();
			foreach (var pair in patch.content)
				if (pair.Key != IncludeKey)
					rebuilt.content[pair.Key] = pair.Value;
			// Assigned after the copy loop, which skipped any earlier include, so the include is
			// always the last key.
			rebuilt.content[IncludeKey] = IncludeValue (name);
			return rebuilt;
		}

		/// <summary>A wall and not the building: the surface the flow can rest on.</summary>
		public static bool IsFloorPatch (MeshPatch patch) =>
			string.Equals (patch.Type, FloorType, StringComparison.Ordinal) &&
			!string.Equals (patch.Name, "building", StringComparison.Ordinal);

		/// <summary>
		/// Reads back the per-face file of a patch, or null when it is absent, not readable, or
		/// its value count does not match the declared length.
		/// </summary>
		public static double[]? ReadBack (string caseDir, string patch)
		{
			var file = Path.Combine (caseDir, "0", FileName (patch));
			if (!File.Exists (file))
				return null;
			// Comments and similar noise are stripped first so the regex sees only the list entry.
			var body = string.Join ("\n", Util.CleanLinesForParsing (File.ReadAllLines (file)));
			var match = ListEntry.Match (body);
			// The regex requires a count followed by a parenthesised list; a file written in any
			// other shape reads back as null.
			if (!match.Success || !long.TryParse (match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count))
				return null;
			var values = new List<double> ();
			// A single unparseable token rejects the whole file instead of returning a shorter
			// list.
			foreach (var token in match.Groups[2].Value.Split (new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
				if (double.TryParse (token, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
					values.Add (value);
				else
					return null;
			// A count that disagrees with the number of values, e.g. declared 12 with 11 read,
			// gives null.
			return values.Count == count ? values.ToArray () : null;
		}

		/// <summary>
		/// Computes the per-face ground of the given inlet patches from the mesh in
		/// <paramref name="meshCaseDir"/>; <paramref name="isFloor"/> selects the floor patches
		/// (<see cref="IsFloorPatch"/> by default). Null when there is no mesh yet.
		/// </summary>
		public static IReadOnlyList<InletGroundPatch>? Compute (string meshCaseDir, IReadOnlyCollection<string> patches,
			Func<MeshPatch, bool>? isFloor = null)
		{
			// With no selector given, floors are the wall patches other than "building".
			isFloor ??= IsFloorPatch;
			var wanted = new HashSet<string> (patches, StringComparer.Ordinal);
			// Only the requested inlets and the floor patches are read from the mesh, which keeps
			// large meshes cheap to load.
			var mesh = PolyMeshReader.ReadPatches (
				meshCaseDir, p => wanted.Contains (p.Name) || isFloor (p), "");
			if (mesh == null)
				return null;
			// A requested inlet absent from the mesh means the case and mesh disagree, and that is
			// thrown rather than skipped.
			var missing = wanted.Where (n => !mesh.Patches.ContainsKey (n)).ToList ();
			if (missing.Count > 0)
				throw new InvalidDataException (
					"the mesh has no patch " + string.Join (", ", missing) +
					" — the case and the mesh do not belong together.");

			// One ground for all the patches at once: the bottom edges of every requested inlet
			// are collected together.
			var floorPoints = new HashSet<int> ();
			// Floor points are collected from every floor patch together, so an inlet edge counts
			// as bottom when both its ends lie on any floor.
			foreach (var floor in mesh.Patches.Values.Where (pf => isFloor (pf.Patch)))
				foreach (var face in floor.Faces)
					foreach (var element in face)
						floorPoints.Add (element);
			var inlets = patches.Select (n => mesh.Patches[n]).ToList ();
			// Bottom edges from all requested inlets go into one pool, so a face can be grounded
			// by an edge of a neighbouring inlet patch.
			var bottom = BottomEdges (inlets.SelectMany (pf => pf.Faces), floorPoints)
				.Select (e => (mesh.Point (e.A), mesh.Point (e.B))).ToList ();
			if (bottom.Count == 0)
				throw new InvalidDataException ("no inlet face meets a floor patch — the inlet has no ground under it to follow.");
			var result = new List<InletGroundPatch> ();
			foreach (var patch in inlets) {
				var centres = patch.Faces.Select (mesh.FaceCentre).ToList ();
				// For each face, the lowest floor point among its own vertices, or NaN when it
				// touches no floor; GroundUnder falls back to this.
				var touching = patch.Faces.Select (face => {
					var z = double.NaN;
					foreach (var element in face)
						if (floorPoints.Contains (element))
							z = double.IsNaN (z) ? mesh.Point (element).Z : Math.Min (z, mesh.Point (element).Z);
					return z;
				}).ToList ();
				var ground = GroundUnder (centres, bottom, out var clearance, touching);
				// A single face without ground fails the whole computation, so no file is written
				// with NaN in it.
				var lost = ground.Count (double.IsNaN);
				if (lost > 0)
					throw new InvalidDataException (
						$"{lost} of {ground.Length} faces of {patch.Patch.Name} have no floor below their centre — " +
						"the floor patches were not recognised under this inlet.");
				result.Add (new InletGroundPatch (patch.Patch.Name, ground, clearance));
			}

			return result;
		}

		/// <summary>
		/// The edges of the given faces whose start and end both are floor points, each edge once
		/// whatever its direction.
		/// </summary>
		public static List<(int A, int B)> BottomEdges (IEnumerable<int[]> faces, IReadOnlySet<int> floorPoints)
		{
			// Edges are keyed with the smaller index first, so (3,7) and (7,3) count once; the
			// first direction seen is the one kept.
			var seen = new HashSet<(int, int)> ();
			var edges = new List<(int, int)> ();
			foreach (var face in faces)
				for (var i = 0; i < face.Length; i++) {
					var a = face[i];
					// The modulo closes the polygon: the last vertex pairs with the first.
					var b = face[(i + 1) % face.Length];
					if (!floorPoints.Contains (a) || !floorPoints.Contains (b))
						continue;
					if (seen.Add (a < b ? (a, b) : (b, a)))
						edges.Add ((a, b));
				}

			return edges;
		}

		/// <summary>
		/// The height of the ground under each centre: among the bottom edges nearest to the
		/// centre in plan (within a tolerance relative to the extent of the coordinates), the
		/// highest reading at or below the centre. An edge whose plan projection is a point counts
		/// with its whole height range. A centre with no such reading falls back to the lowest
		/// floor point of its own face (<paramref name="touchingFloor"/>) when that lies at or below
		/// it; otherwise its ground is NaN. <paramref name="minClearance"/> is the smallest height
		/// of a centre above its ground, NaN when there is none.
		/// </summary>
		public static double[] GroundUnder (IReadOnlyList<Vec3> centres, IReadOnlyList<(Vec3 A, Vec3 B)> bottom,
			out double minClearance, IReadOnlyList<double>? touchingFloor = null)
		{
			// The near-tie band scales with the magnitude of the coordinates, never below 1e-9.
			var tolerance = 1e-9 * bottom
				.Select (e => Math.Max (
					Math.Max (Math.Abs (e.A.X), Math.Abs (e.A.Y)),
					Math.Max (Math.Abs (e.B.X), Math.Abs (e.B.Y))))
				.Append (1d).Max ();
			// Worked example of the tolerance: coordinates up to 500000 give a band of 5e-4; any
			// smaller extent still gives at least 1e-9.
			var ground = new double[centres.Count];
			minClearance = double.PositiveInfinity;
			for (var c = 0; c < centres.Count; c++) {
				var centre = centres[c];
				var nearest = double.PositiveInfinity;
				foreach (var (p, q) in bottom)
					nearest = Math.Min (nearest, PlanDistance (centre, p, q, out _));
				// Negative infinity loses to any finite height.
				var height = double.NegativeInfinity;
				foreach (var (p, q) in bottom) {
					// Every edge within the tolerance of the nearest distance competes, so faces
					// over a shared vertex or at a clamped end see all adjacent edges.
					if (PlanDistance (centre, p, q, out var t) > nearest + tolerance)
						continue;
					double lo, hi;
					if (t.HasValue) {
						// With a parameter, the height is the linear interpolation along the edge,
						// e.g. t = 0.25 between z 10 and 14 gives 11.
						lo = hi = p.Z + t.Value * (q.Z - p.Z);
					} else {
						// An edge that is vertical in plan spans a height range and is not a
						// single reading.
						lo = Math.Min (p.Z, q.Z);
						hi = Math.Max (p.Z, q.Z);
					}
					// The whole edge below the centre gives its top; otherwise only its bottom if
					// that still lies at or below; an edge wholly above the centre is ignored.
					if (hi <= centre.Z)
						height = Math.Max (height, hi);
					else if (lo <= centre.Z)
						height = Math.Max (height, lo);
				}

				// The touching-floor fallback applies only when no edge reading qualified, and
				// only when it does not lie above the centre.
				if (double.IsNegativeInfinity (height) && touchingFloor != null && c < touchingFloor.Count
					&& !double.IsNaN (touchingFloor[c]) && touchingFloor[c] <= centre.Z)
					height = touchingFloor[c];
				if (double.IsNegativeInfinity (height)) {
					ground[c] = double.NaN;
				} else {
					ground[c] = height;
					minClearance = Math.Min (minClearance, centre.Z - height);
				}
			}

			// NaN rather than infinity when no centre got a ground, so reports print NaN instead
			// of a sentinel.
			if (double.IsPositiveInfinity (minClearance))
				minClearance = double.NaN;
			return ground;
		}

		// The distance from a point to a segment measured in the plane. The parameter along the
		// segment is returned in t; a segment whose plan projection is a point has none.
		private static double PlanDistance (Vec3 c, Vec3 a, Vec3 b, out double? t)
		{
			var dx = b.X - a.X;
			var dy = b.Y - a.Y;
			var len2 = dx * dx + dy * dy;
			// Segments shorter than 1e-12 in plan are treated as points, which avoids dividing by
			// a near-zero length.
			if (len2 < 1e-24) {
				t = null;
				return Math.Sqrt ((c.X - a.X) * (c.X - a.X) + (c.Y - a.Y) * (c.Y - a.Y));
			}

			// The projection parameter is clamped to the segment, so beyond its ends the distance
			// is to the nearer endpoint.
			var tt = Math.Clamp (((c.X - a.X) * dx + (c.Y - a.Y) * dy) / len2, 0, 1);
			t = tt;
			var rx = a.X + tt * dx - c.X;
			var ry = a.Y + tt * dy - c.Y;
			return Math.Sqrt (rx * rx + ry * ry);
		}

		/// <summary>
		/// Renders the per-face ground file of a patch: one height per face, in round-trip
		/// notation, behind a header saying where it was read from.
		/// </summary>
		public static string Format (InletGroundPatch patch, string source)
		{
			var text = new StringBuilder ();
			text.Append ("zGround nonuniform List<scalar> ")
				.Append (patch.ZGround.Length.ToString (CultureInfo.InvariantCulture))
				.Append ('\n')
				.Append ("(\n");
			// "R" round-trips every double, so the heights read back exactly.
			foreach (var value in patch.ZGround)
				text.Append (value.ToString ("R", CultureInfo.InvariantCulture)).Append ('\n');
			text.Append (");\n");
			return GalreDorHeader.Prepend (text.ToString (), new[] {
				"zGround per face of patch " + patch.Patch + ": the ground under each face centre, read from " + source + ".",
				"Written from the mesh before every solve and deleted at every re-mesh; without this file the",
				"uniform zGround of ABLConditions applies (#includeIfPresent in 0/U, 0/k and 0/epsilon)." });
		}

		/// <summary>
		/// Removes every <c>0/zGround.&lt;patch&gt;</c> — the per-face override files. Returns how
		/// many were removed; nothing to do without a case. Files that cannot be removed are
		/// skipped.
		/// </summary>
		public static int Delete (string caseDir)
		{
			// A null caseDir becomes a relative "0" folder, which normally does not exist, giving
			// 0.
			var zero = Path.Combine (caseDir ?? string.Empty, "0");
			if (!Directory.Exists (zero))
				return 0;
			var removed = 0;
			// Any file starting with "zGround." is removed, including ones no inlet asks for.
			foreach (var file in Directory.EnumerateFiles (zero, FilePrefix + "*")) {
				try {
					File.Delete (file);
					removed++;
				} catch (IOException) {
				} catch (UnauthorizedAccessException) {
				}
			}

			return removed;
		}

		/// <summary>Writes the per-face ground files of the given patches into the case's <c>0/</c>.</summary>
		public static void Write (string caseDir, IEnumerable<InletGroundPatch> patches, string source)
		{
			var zero = Path.Combine (caseDir, "0");
			Directory.CreateDirectory (zero);
			foreach (var patch in patches)
				File.WriteAllText (Path.Combine (zero, FileName (patch.Patch)), Format (patch, source));
		}

		/// <summary>
		/// Fits the inlet of every case whose <c>#includeIfPresent</c> lines ask for it. Every case
		/// first loses its leftover per-face files; the cases that share a mesh are computed from
		/// one read of it, and each asking case gets the files of its own patches.
		/// <see cref="InletGroundFieldReport"/> says for each asking case what was written and
		/// where from.
		/// </summary>
		public static IReadOnlyList<InletGroundFieldReport> Apply (IEnumerable<(Case Case, string MeshCaseDir)> cases)
		{
			var reports = new List<InletGroundFieldReport> ();
			// Cases are grouped by the full path of the mesh, so differently written paths to the
			// same mesh share one read.
			foreach (var group in cases.GroupBy (c => Path.GetFullPath (c.MeshCaseDir))) {
				var mesh = Path.GetFileName (group.Key.TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) + "/constant/polyMesh";
				var followers = new List<(Case Case, IReadOnlyList<string> Patches)> ();
				foreach (var (caseInstance, _) in group) {
					// Old files are removed even from cases that ask for nothing, so a stale
					// override never outlives a re-mesh or a dropped request.
					Delete (caseInstance.CaseDir);

					var needed = RequestedPatches (caseInstance);
					if (needed.Count > 0)
						followers.Add ((caseInstance, needed));
				}

				if (followers.Count == 0)
					continue;
				IReadOnlyList<InletGroundPatch>? ground = null;
				string? unreadable = null;
				try {
					// The union of all followers' patches is computed once; Distinct stops a patch
					// shared by two cases being computed twice.
					ground = Compute (group.Key, followers.SelectMany (r => r.Patches).Distinct ().ToList (), null);
					// A missing mesh becomes a reported problem, not an exception, leaving the
					// uniform zGround in force.
					unreadable = ground == null ? Path.GetFileName (group.Key) + " has no mesh yet — Mesh first" : null;
				} catch (Exception error) /* a readback problem is reported, not thrown */ {
					unreadable = mesh + " could not be read (" + error.Message + ")";
				}

				foreach (var (caseInstance, patches) in followers)
					if (unreadable != null) {
						reports.Add (new InletGroundFieldReport (caseInstance.Name, mesh, 0, 0,
							double.NaN, double.NaN, double.NaN, unreadable));
					} else {
						// Each case receives only the patches it asked for itself, even though
						// more were computed.
						var mine = ground!.Where (p => patches.Contains (p.Patch)).ToList ();
						try {
							Write (caseInstance.CaseDir, mine, mesh);
						} catch (Exception error) when (error is IOException ||
							error is UnauthorizedAccessException) {
							// A partial write is rolled back so the case never runs with only some
							// inlet patches overridden.
							Delete (caseInstance.CaseDir);
							reports.Add (new InletGroundFieldReport (caseInstance.Name, mesh, 0, 0,
								double.NaN, double.NaN, double.NaN,
								"the per-face files could not be written (" + error.Message + ")"));
							continue;
						}

						reports.Add (new InletGroundFieldReport (caseInstance.Name, mesh,
							mine.Count, mine.Sum (p => p.ZGround.Length),
							mine.Min (p => p.MinGround), mine.Max (p => p.MaxGround),
							mine.Min (p => p.MinClearance), Problem: null));
					}
			}

			return reports;
		}

		/// <summary>Parses a written ground file back into its count and values.</summary>
		private static readonly Regex ListEntry = new Regex (
			@"zGround\s+nonuniform\s+List<scalar>\s+(\d+)\s*\(([^)]*)\)",
			RegexOptions.Compiled);

		/// <summary>The boundary types that carry <c>#includeIfPresent "zGround.&lt;patch&gt;"</c> in their entry.</summary>
		public static readonly IReadOnlyList<string> AblInletTypes = new[] {
			"atmBoundaryLayerInletVelocity", "atmBoundaryLayerInletK", "atmBoundaryLayerInletEpsilon" };

		private static readonly string[] FittableFields = new[] { "U", "k", "epsilon" };

		// The boundary type of a floor patch.
		private const string FloorType = "wall";
	}
}
