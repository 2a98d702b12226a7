/*
 * Turns Overpass JSON elements into closed polygon rings in metres, projected around a
 * caller-given anchor. Read takes a way as one ring and, for a relation, its outer members:
 * members that close on their own become rings directly, while open ones are joined end to end by
 * Stitch, cut into loops by SplitAtRepeatedVertices, and each piece is kept only if ToRing accepts
 * it. ToRing is the single gate for every ring. Points are matched exactly when stitching and
 * splitting, but closure is judged in metres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GalsaNex;

/// <summary>
/// OSM area geometry as lat/lon rings in metres around an anchor: a closed way is one
/// ring; a multipolygon's outer members stitch into as many rings as the ways allow, and a
/// fragment that stitching cannot close is kept as an open chain whose repeated vertices
/// are split into simple rings.
/// </summary>
public static class OsmAreaRings
{
    /// <summary>
    /// Metres; used both for the end-to-end closure test and as the CloseDistinct tolerance.
    /// </summary>
    private const double ClosureTolerance = 1;
    private const double MinArea = 1;

    /// <summary>
    /// Outer rings of a Overpass element's area geometry, projected to metres around the
    /// anchor. Unusable members of a multipolygon relation are dropped rather than
    /// failing the whole land cover.
    /// </summary>
    public static List<List<(double X, double Y)>> Read(JToken element, double anchorLat, double anchorLon)
    {
        var rings = new List<List<(double X, double Y)>>();
        var type = (string)element["type"];
        if (type == "way")
        {
            // A way whose geometry is malformed or does not close yields no ring, so the returned
            // list is empty.
            var ring = ReadCoords(element["geometry"]) is { } coords ? ToRing(coords, anchorLat, anchorLon) : null;
            if (ring != null)
            {
                rings.Add(ring);
            }

            return rings;
        }

        if (type != "relation" || element["members"] is not JArray members)
        {
            return rings;
        }

        var chains = new List<List<(double Lat, double Lon)>>();
        foreach (var member in members)
        {
            if ((string)member["role"] != "outer")
            {
                continue;
            }

            if (ReadCoords(member["geometry"]) is not { } coords)
            {
                continue;
            }

            var ring = ToRing(coords, anchorLat, anchorLon);
            if (ring != null)
            {
                rings.Add(ring);
            }
            else if (coords.Count >= 2 && !IsClosedWithinTolerance(coords, anchorLat, anchorLon))
            {
                // Only members open by more than the tolerance are stitched; one that closes
                // within tolerance but fails ToRing, such as a three-point loop, is dropped.
                chains.Add(coords);
            }
        }

        foreach (var chain in Stitch(chains))
        {
            // Chains that stitching could not close still arrive here; ToRing discards any piece
            // whose ends lie more than ClosureTolerance apart.
            foreach (var piece in SplitAtRepeatedVertices(chain))
            {
                var ring = ToRing(piece, anchorLat, anchorLon);
                if (ring != null)
                {
                    rings.Add(ring);
                }
            }
        }

        return rings;
    }

    /// <summary>Joins chains whose ends touch (exactly, as OSM requires of shared way nodes) into closed sequences.</summary>
    internal static List<List<(double Lat, double Lon)>> Stitch(IReadOnlyList<IReadOnlyList<(double Lat, double Lon)>> segments)
    {
        var pending = new List<IReadOnlyList<(double Lat, double Lon)>>();
        foreach (var segment in segments)
        {
            // Drops segments under two points and any segment equal to one already kept, forwards
            // or reversed, so a way listed twice is not stitched against itself.
            if (segment != null && segment.Count >= 2 && !pending.Any(kept => SameSegment(kept, segment)))
            {
                pending.Add(segment);
            }
        }

        var result = new List<List<(double Lat, double Lon)>>();
        while (pending.Count > 0)
        {
            var chain = new List<(double Lat, double Lon)>(pending[0]);
            pending.RemoveAt(0);
            var extendedForward = false;
            // Grows until the first and last points coincide; the Count guard keeps a two-point
            // chain with equal ends extending rather than counting as closed.
            while (chain.Count <= 2 || chain[0] != chain[^1])
            {
                var end = chain[^1];
                // Example: chain p,q with pending [r,q] and [r,p] appends r from the reversed
                // [r,q], then p from [r,p], giving the closed p,q,r,p.
                var next = pending.FindIndex(s => s[0] == end || s[^1] == end);
                if (next < 0)
                {
                    if (extendedForward)
                    {
                        break;
                    }

                    // With nothing attached at the end, the chain is reversed once so its other
                    // end can grow; a second dead end stops the search and the open chain is still
                    // returned.
                    chain.Reverse();
                    extendedForward = true;
                    continue;
                }

                var segment = pending[next];
                pending.RemoveAt(next);
                if (segment[0] == end)
                {
                    for (var i = 1; i < segment.Count; i++)
                    {
                        chain.Add(segment[i]);
                    }
                }
                else
                {
                    for (var i = segment.Count - 2; i >= 0; i--)
                    {
                        chain.Add(segment[i]);
                    }
                }
            }

            result.Add(chain);
        }

        return result;
    }

    private static bool SameSegment(IReadOnlyList<(double Lat, double Lon)> a, IReadOnlyList<(double Lat, double Lon)> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        var sameOrder = true;
        for (var i = 0; i < a.Count && sameOrder; i++)
        {
            sameOrder = a[i] == b[i];
        }

        if (sameOrder)
        {
            return true;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[b.Count - 1 - i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Splits a chain at every repeated vertex into the loops between the repeats;
    /// the remaining repeat-free span is kept as a final chain.
    /// </summary>
    internal static List<List<(double Lat, double Lon)>> SplitAtRepeatedVertices(IReadOnlyList<(double Lat, double Lon)> chain)
    {
        var result = new List<List<(double Lat, double Lon)>>();
        var stack = new List<(double Lat, double Lon)>(chain.Count);
        var positions = new Dictionary<(double Lat, double Lon), int>();
        foreach (var coordinate in chain)
        {
            // Example: a,b,c,b,d,a yields the loop b,c,b and leaves a,b on the stack, then yields
            // a,b,d,a and leaves only a, too short to keep; ToRing later rejects the three-point
            // loop.
            if (positions.TryGetValue(coordinate, out var first))
            {
                var loop = stack.GetRange(first, stack.Count - first);
                loop.Add(coordinate);
                result.Add(loop);
                // Forgets the vertices cut from the stack so they can start new loops later; the
                // repeated vertex stays as the join point.
                for (var i = first + 1; i < stack.Count; i++)
                {
                    positions.Remove(stack[i]);
                }

                stack.RemoveRange(first + 1, stack.Count - first - 1);
            }
            else
            {
                positions[coordinate] = stack.Count;
                stack.Add(coordinate);
            }
        }

        if (stack.Count >= 2)
        {
            result.Add(stack);
        }

        return result;
    }

    private static List<(double Lat, double Lon)> ReadCoords(JToken geometry)
    {
        if (geometry is not JArray array)
        {
            return null;
        }

        var coords = new List<(double, double)>(array.Count);
        foreach (var node in array)
        {
            // A node that is not an object or lacks lat or lon rejects the whole geometry, not
            // just that node.
            if (node is not JObject)
            {
                return null;
            }

            var lat = node.Value<double?>("lat");
            var lon = node.Value<double?>("lon");
            if (lat == null || lon == null)
            {
                return null;
            }

            coords.Add((lat.Value, lon.Value));
        }

        return coords;
    }

    private static bool IsClosedWithinTolerance(List<(double Lat, double Lon)> coords, double anchorLat, double anchorLon)
    {
        var first = LandCoverRoughness.ProjectToMeters(coords[0].Lat, coords[0].Lon, anchorLat, anchorLon);
        var last = LandCoverRoughness.ProjectToMeters(coords[^1].Lat, coords[^1].Lon, anchorLat, anchorLon);
        return Distance(first, last) <= ClosureTolerance;
    }

    private static List<(double X, double Y)> ToRing(IReadOnlyList<(double Lat, double Lon)> coords, double anchorLat, double anchorLon)
    {
        // Four points is the least a triangle plus its repeated closing point can have.
        if (coords.Count < 4)
        {
            return null;
        }

        var projected = new List<(double X, double Y)>(coords.Count);
        foreach (var (lat, lon) in coords)
        {
            projected.Add(LandCoverRoughness.ProjectToMeters(lat, lon, anchorLat, anchorLon));
        }
        if (Distance(projected[0], projected[^1]) > ClosureTolerance)
        {
            return null;
        }

        // Drops the closing point, which duplicates the first within tolerance, before
        // CloseDistinct; a closed way of five nodes passes on four vertices.
        projected.RemoveAt(projected.Count - 1);
        return LandCoverRoughness.CloseDistinct(projected, ClosureTolerance);
    }

    private static double Distance((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
