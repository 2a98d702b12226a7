using System;
using System.Collections.Generic;
using System.Linq;
using GalsaNex;

namespace Radiance;

/// <summary>
/// Canopy optics per group of triangles, carried beside the shadow BVH rather than inside it.
///
/// A caller hands over groups of triangle positions with their optics; groups sharing the same optics are merged, and each distinct group gets
/// its own BVH. Leaf-out is resolved per day of year into a small set of distinct states.
/// </summary>
public sealed class CanopyTransmission {
	readonly ShadowBvh[] _bvh;
	readonly CanopyOptics[] _optics;

	// Leaf-out state index per day of year, and the in-leaf flag of each group in each distinct state.
	readonly int[] _dayState = new int[366];
	readonly bool[][] _stateInLeaf;

	public CanopyTransmission (IReadOnlyList<(IReadOnlyList<double> Points, CanopyOptics Optics)> groups, double latitude) {
		var distinct = new List<(List<double> Points, CanopyOptics Optics)> ();
		foreach ((IReadOnlyList<double> points, CanopyOptics optics) in groups) {
			if (optics is null || points is null || points.Count == 0)
				continue;

			// Groups merge only when they hold the same optics instance; equal settings in
			// separate instances stay separate groups.
			int at = distinct.FindIndex (m => m.Optics == optics);
			if (at < 0)
				distinct.Add ((new List<double> (points), optics));
			else
				distinct[at].Points.AddRange (points);
		}

		// States are keyed on a 64-bit mask, one bit per group.
		if (distinct.Count > 60)
			throw new ArgumentException ("More than 60 distinct canopy settings in one MRT model.");

		_bvh = distinct.Select (m => new ShadowBvh (m.Points)).ToArray ();
		_optics = distinct.Select (m => m.Optics).ToArray ();
		Latitude = latitude;

		var states = new List<long> ();
		var stateInLeaf = new List<bool[]> ();
		// States are built for days 1 to 365 only; StateOfDay clamps day 366 to 365 and day 0 or
		// less to 1.
		for (int doy = 1; doy <= 365; doy++) {
			long mask = 0;
			var inLeaf = new bool[_optics.Length];
			for (int i = 0; i < _optics.Length; i++) {
				inLeaf[i] = _optics[i].InLeaf (doy, latitude);
				if (inLeaf[i])
					mask |= 1L << i;
			}

			// A linear search is enough here because the number of distinct states stays small:
			// each day adds at most one.
			int state = states.IndexOf (mask);
			if (state < 0) {
				state = states.Count;
				states.Add (mask);
				stateInLeaf.Add (inLeaf);
			}
			_dayState[doy] = state;
		}
		// Slot 0 copies day 1 so a direct read of index 0 is defined.
		_dayState[0] = _dayState[1];
		_stateInLeaf = stateInLeaf.ToArray ();
	}

	public double Latitude { get; }

	/// <summary>The number of distinct canopy groups traced; 0 for a model with no canopy.</summary>
	public int GroupCount => _bvh.Length;

	/// <summary>
	/// The number of distinct leaf-out patterns occurring over the year at this latitude.
	/// </summary>
	public int StateCount => _stateInLeaf.Length;

	/// <summary>The optic attached to each group, in build order.</summary>
	public IReadOnlyList<CanopyOptics> Optics => _optics;

	/// <summary>Which leaf-out state a day falls in.</summary>
	public int StateOfDay (int dayOfYear) => _dayState[Math.Clamp (dayOfYear, 1, 365)];

	/// <summary>The leaf-out state a particular hour of the year belongs to.</summary>
	public int StateOfHour (int hourOfYear) => StateOfDay (hourOfYear / 24 + 1);

	public bool InLeaf (int state, int group) => _stateInLeaf[state][group];

	/// <summary>
	/// The travel through one group's canopy volume along a ray, from the sorted hit distances.
	///
	/// An odd count means the origin lies inside the volume, so the distance to the first hit counts; the remaining hits are paired as
	/// entry and exit.
	/// </summary>
	public static double PathLengthInside (List<double> distances) {
		// Sorts the caller's list in place.
		distances.Sort ();

		double depth = 0;
		int i = 0;

		// With hits 2, 5, 7 the count is odd, so the origin is inside: depth = 2 + (7 - 5) = 4. An
		// unmatched last hit in an even list cannot occur, because any leftover pairs off.
		if (distances.Count % 2 == 1) {
			depth += distances[0];
			i = 1;
		}

		for (; i + 1 < distances.Count; i += 2)
			depth += distances[i + 1] - distances[i];

		return depth;
	}

	/// <summary>
	/// How much direct shortwave survives each canopy group it must cross, for every leaf-out state.
	///
	/// Hits are counted per group and converted through that group's own transmission, and the factors multiply. The caller owns
	/// <paramref name="perState"/> and may pass a <paramref name="scratch"/> list to avoid an allocation per call.
	/// </summary>
	public bool Transmissions (Vec3 origin, Vec3 direction, Span<float> perState, List<double>? scratch = null) {
		// Every state starts fully transmitting, so groups the ray never hits leave the factor at
		// 1.
		perState.Fill (1f);

		var ray = new ShadowBvh.SunRay (direction);
		bool any = false;
		for (int g = 0; g < _bvh.Length; g++) {
			CanopyOptics o = _optics[g];

			// With a leaf area density the path length through the volume is needed as well as the hit count.
			int hits;
			double path = 0;
			if (o.LeafAreaDensity > 0) {
				// One scratch list is reused across groups in this call; path is computed only
				// when the group has a leaf area density.
				scratch ??= new ();
				scratch.Clear ();
				_bvh[g].CollectHitDistances (origin, in ray, scratch, 0.0001);
				hits = scratch.Count;
				if (hits > 0)
					path = PathLengthInside (scratch);
			} else
				hits = _bvh[g].CountHits (origin, in ray, 0.0001);

			if (hits == 0)
				continue;

			any = true;
			for (int s = 0; s < perState.Length; s++)
				perState[s] *= (float) o.Transmission (_stateInLeaf[s][g], hits, path);
		}
		// Returns whether any group was hit; when false, every entry of perState is 1.
		return any;
	}
}
