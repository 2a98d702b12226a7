/*
 * Counts how many hours each point is in sun by casting shadow rays from the point toward a set of
 * sun directions through a ShadowBvh. Elevation and azimuth series in degrees become unit sun
 * vectors, which Solve weights, merges where they share a quantized direction, and traces in
 * parallel over point ranges via ParallelPoints.Run. SolveMask keeps a lit flag per point and
 * direction instead of summing hours. SolveWithCanopy also scales each unblocked ray by the
 * transmission of the canopy layers active at that sample's local time. With normals, origins are
 * pushed out along the normal and back-facing directions are skipped untraced.
 */
using GalsaNex;

namespace Radiance;

public static class SunHoursSolver
{
    /// <summary>
    /// Builds a unit vector toward the sun for each index in [startHour, endHour), with x =
    /// cos(el)·sin(az), y = cos(el)·cos(az), z = sin(el), so azimuth turns from +Y toward +X.
    /// Example: elevation 30, azimuth 90 gives (0.866, 0, 0.5).
    /// </summary>
    public static List<SunVector> SunVectorsFromWeather(
        IReadOnlyList<double> solarElevationDeg,
        IReadOnlyList<double> solarAzimuthDeg,
        int startHour = 0,
        int endHour = 8760)
    {
        if (solarElevationDeg == null)
            throw new ArgumentNullException("solarElevationDeg");
        if (solarAzimuthDeg == null)
            throw new ArgumentNullException("solarAzimuthDeg");
        int first = Math.Max(0, startHour);
        // The range is clipped to the shorter of the two series. If startHour is at or past that
        // end, the loop never runs, and Math.Max keeps the list capacity from going negative.
        int last = Math.Min(Math.Min(solarElevationDeg.Count, solarAzimuthDeg.Count), endHour);
        List<SunVector> list = new List<SunVector>(Math.Max(0, last - first));
        for (int i = first; i < last; i++)
        {
            double elevation = solarElevationDeg[i];
            // Hours with the sun on or below the horizon add no vector, so the list can be shorter
            // than the range and its positions no longer line up with hour indices.
            if (!(elevation <= 0.0))
            {
                double elevationRad = elevation * Math.PI / 180.0;
                double azimuthRad = solarAzimuthDeg[i] * Math.PI / 180.0;
                double cosElevation = Math.Cos(elevationRad);
                list.Add(new SunVector(cosElevation * Math.Sin(azimuthRad), cosElevation * Math.Cos(azimuthRad), Math.Sin(elevationRad)));
            }
        }
        return list;
    }

    /// <summary>
    /// Gives each non-zero vector the same weight, hoursPerStep, and drops zero vectors, then hands
    /// off to the weighted overload. Example: four vectors, one of them zero, with hoursPerStep 0.5
    /// give three directions of 0.5 h each.
    /// </summary>
    public static SunHoursResult Solve(ShadowBvh bvh, IReadOnlyList<Vec3> points, IReadOnlyList<SunVector> sunVectors, IReadOnlyList<Vec3> normals = null, double offset = 0.01, double hoursPerStep = 1.0, CancellationToken ct = default(CancellationToken))
    {
        if (sunVectors == null)
        {
            throw new ArgumentNullException("sunVectors");
        }
        List<Vec3> directions = new List<Vec3>(sunVectors.Count);
        List<double> weights = new List<double>(sunVectors.Count);
        foreach (SunVector sunVector in sunVectors)
        {
            if (!sunVector.IsZero)
            {
                directions.Add(new Vec3(sunVector.X, sunVector.Y, sunVector.Z));
                weights.Add(hoursPerStep);
            }
        }
        return Solve(bvh, points, directions, weights, normals, offset, ct);
    }

    public static SunHoursResult Solve(ShadowBvh bvh, IReadOnlyList<Vec3> points, IReadOnlyList<Vec3> sunDirections, IReadOnlyList<double> hoursPer, IReadOnlyList<Vec3> normals = null, double offset = 0.01, CancellationToken ct = default(CancellationToken))
    {
        if (bvh == null)
        {
            throw new ArgumentNullException("bvh");
        }
        if (points == null)
        {
            throw new ArgumentNullException("points");
        }
        if (sunDirections == null)
        {
            throw new ArgumentNullException("sunDirections");
        }
        if (hoursPer == null)
        {
            throw new ArgumentNullException("hoursPer");
        }
        if (hoursPer.Count != sunDirections.Count)
        {
            throw new ArgumentException("one weight per sun direction", "hoursPer");
        }
        if (normals != null && normals.Count != points.Count)
        {
            throw new ArgumentException("one normal per point, or none", "normals");
        }
        // Directions that round to the same unit vector are traced once, and their weights are
        // added to the first occurrence. Example: (0,0,2) weighted 1 and (0,0,1) weighted 0.5 both
        // become (0,0,1) with key (0,0,1000000), leaving one direction weighted 1.5. All-zero
        // directions are skipped.
        Dictionary<(long, long, long), int> seen = new Dictionary<(long, long, long), int>();
        List<Vec3> unique = new List<Vec3>();
        List<double> uniqueHours = new List<double>();
        for (int i = 0; i < sunDirections.Count; i++)
        {
            Vec3 dir = sunDirections[i];
            if (!(dir.X == 0.0) || !(dir.Y == 0.0) || !(dir.Z == 0.0))
            {
                Vec3 unit = dir.Unitized();
                var key = (Quantize(unit.X), Quantize(unit.Y), Quantize(unit.Z));
                if (seen.TryGetValue(key, out var index))
                {
                    uniqueHours[index] += hoursPer[i];
                    continue;
                }
                seen[key] = unique.Count;
                unique.Add(unit);
                uniqueHours.Add(hoursPer[i]);
            }
        }
        // This counts every input, including dropped zero vectors, so MergedDuplicateDirections
        // below also counts those zero inputs.
        int inputCount = sunDirections.Count;
        double[] hours = new double[points.Count];
        double[] fraction = new double[points.Count];
        // The denominator for SunlitFraction sums every merged weight, including directions a
        // point's normal later culls. A fraction is therefore a share of all sun time, not of the
        // time the sun faces the point.
        double totalHours = uniqueHours.Sum();
        long raysTraced = 0L;
        // With no usable directions or no points, the result holds zero-filled arrays, one per
        // point, and nothing is traced.
        if (unique.Count == 0 || points.Count == 0)
        {
            return new SunHoursResult
            {
                SunlitHours = hours,
                SunlitFraction = fraction,
                DaylightHours = 0,
                MergedDuplicateDirections = 0,
                RaysTraced = 0L
            };
        }
        // Arrays and SunRay objects are built once per direction and only read by every worker
        // thread.
        Vec3[] dirArray = new Vec3[unique.Count];
        double[] weightArray = new double[unique.Count];
        ShadowBvh.SunRay[] sunRays = new ShadowBvh.SunRay[unique.Count];
        for (int j = 0; j < unique.Count; j++)
        {
            dirArray[j] = unique[j];
            weightArray[j] = uniqueHours[j];
            sunRays[j] = new ShadowBvh.SunRay(unique[j]);
        }
        bool hasNormals = normals != null;
        // Each range writes only its own indices of hours and fraction, so the arrays are shared
        // without locking. The lambda returns how many rays it traced in its range.
        raysTraced = ParallelPoints.Run(points.Count, (int from, int to) =>
        {
            long traced = 0L;
            for (int k = from; k < to; k++)
            {
                Vec3 point = points[k];
                Vec3 normal = (hasNormals ? normals[k].Unitized() : default(Vec3));
                // Starting the ray offset units along the normal keeps it from hitting the surface
                // it starts on. Without normals the point itself is the origin and no direction is
                // culled.
                Vec3 origin = (hasNormals ? new Vec3(point.X + normal.X * offset, point.Y + normal.Y * offset, point.Z + normal.Z * offset) : point);
                double sunlit = 0.0;
                for (int l = 0; l < dirArray.Length; l++)
                {
                    // Directions at or behind the surface plane, including grazing ones with dot
                    // 0, add nothing and are not counted as traced.
                    if (hasNormals && Vec3.Dot(normal, dirArray[l]) <= 0.0)
                    {
                        continue;
                    }
                    traced++;
                    if (!bvh.IsOccluded(origin, in sunRays[l], 0.0001))
                    {
                        sunlit += weightArray[l];
                    }
                }
                hours[k] = sunlit;
                // Example: 3 sunlit hours out of a 12 h total gives 0.25.
                fraction[k] = ((totalHours > 0.0) ? (sunlit / totalHours) : 0.0);
            }
            return traced;
        }, ct);
        // DaylightHours is the number of distinct directions, not a sum of weights. With
        // hoursPerStep 0.5 the two differ by a factor of two.
        return new SunHoursResult
        {
            SunlitHours = hours,
            SunlitFraction = fraction,
            DaylightHours = unique.Count,
            MergedDuplicateDirections = inputCount - unique.Count,
            RaysTraced = raysTraced
        };
    }

    /// <summary>
    /// Unlike Solve, directions are neither merged nor weighted, so mask column k always matches
    /// input index k.
    /// </summary>
    public static ShadowMask SolveMask(ShadowBvh bvh, IReadOnlyList<Vec3> points, IReadOnlyList<Vec3> sunDirections, IReadOnlyList<Vec3> normals = null, double offset = 0.01, CancellationToken ct = default(CancellationToken))
    {
        if (bvh == null)
        {
            throw new ArgumentNullException("bvh");
        }
        if (points == null)
        {
            throw new ArgumentNullException("points");
        }
        if (sunDirections == null)
        {
            throw new ArgumentNullException("sunDirections");
        }
        if (normals != null && normals.Count != points.Count)
        {
            throw new ArgumentException("one normal per point, or none", "normals");
        }
        ShadowMask mask = new ShadowMask(points.Count, sunDirections.Count);
        if (points.Count == 0 || sunDirections.Count == 0)
        {
            return mask;
        }
        Vec3[] dirArray = new Vec3[sunDirections.Count];
        ShadowBvh.SunRay[] sunRays = new ShadowBvh.SunRay[sunDirections.Count];
        // Zero directions keep traceable false, so their column stays unlit for every point
        // without being traced.
        bool[] traceable = new bool[sunDirections.Count];
        for (int i = 0; i < sunDirections.Count; i++)
        {
            Vec3 dir = sunDirections[i];
            if (!(dir.X == 0.0) || !(dir.Y == 0.0) || !(dir.Z == 0.0))
            {
                dirArray[i] = dir.Unitized();
                sunRays[i] = new ShadowBvh.SunRay(dirArray[i]);
                traceable[i] = true;
            }
        }
        bool hasNormals = normals != null;
        mask.RaysTraced = ParallelPoints.Run(points.Count, (int from, int to) =>
        {
            long traced = 0L;
            for (int j = from; j < to; j++)
            {
                Vec3 point = points[j];
                Vec3 normal = (hasNormals ? normals[j].Unitized() : default(Vec3));
                Vec3 origin = (hasNormals ? new Vec3(point.X + normal.X * offset, point.Y + normal.Y * offset, point.Z + normal.Z * offset) : point);
                for (int k = 0; k < dirArray.Length; k++)
                {
                    if (traceable[k] && (!hasNormals || !(Vec3.Dot(normal, dirArray[k]) <= 0.0)))
                    {
                        traced++;
                        if (!bvh.IsOccluded(origin, in sunRays[k], 0.0001))
                        {
                            mask.SetLit(j, k);
                        }
                    }
                }
            }
            return traced;
        }, ct);
        return mask;
    }

    public static SunHoursResult SolveWithCanopy(ShadowBvh opaque, IReadOnlyList<CanopyLayer> canopies, IReadOnlyList<Vec3> points, IReadOnlyList<SunSample> samples, IReadOnlyList<Vec3> normals = null, double offset = 0.01, CancellationToken ct = default(CancellationToken))
    {
        if (opaque == null)
        {
            throw new ArgumentNullException("opaque");
        }
        if (points == null)
        {
            throw new ArgumentNullException("points");
        }
        if (samples == null)
        {
            throw new ArgumentNullException("samples");
        }
        if (normals != null && normals.Count != points.Count)
        {
            throw new ArgumentException("one normal per point, or none", "normals");
        }
        IReadOnlyList<CanopyLayer> layers = canopies ?? Array.Empty<CanopyLayer>();
        // The canopy path runs only if some layer both lets light through partially and has
        // triangles. Otherwise the samples go through the opaque Solve, which also merges
        // duplicates and drops zero directions.
        bool anyCanopy = false;
        for (int i = 0; i < layers.Count; i++)
        {
            if (layers[i].Transmittance < 1.0 && layers[i].Bvh.TriangleCount > 0)
            {
                anyCanopy = true;
                break;
            }
        }
        if (!anyCanopy)
        {
            return Solve(opaque, points, Project(samples, (SunSample s) => s.Direction), Project(samples, (SunSample s) => s.Hours), normals, offset, ct);
        }
        int count = samples.Count;
        Vec3[] dirs = new Vec3[count];
        double[] weights = new double[count];
        ShadowBvh.SunRay[] rays = new ShadowBvh.SunRay[count];
        // For each sample, this keeps the layers that are partially transmitting, non-empty and in
        // leaf at the sample's local time. Computing this once per sample keeps the per-point loop
        // to the relevant layers.
        CanopyLayer[][] active = new CanopyLayer[count][];
        List<CanopyLayer> candidates = new List<CanopyLayer>();
        for (int j = 0; j < count; j++)
        {
            Vec3 direction = samples[j].Direction;
            dirs[j] = direction.Unitized();
            weights[j] = samples[j].Hours;
            rays[j] = new ShadowBvh.SunRay(dirs[j]);
            candidates.Clear();
            for (int k = 0; k < layers.Count; k++)
            {
                if (layers[k].Transmittance < 1.0 && layers[k].Bvh.TriangleCount > 0 && layers[k].InLeaf(samples[j].Local))
                {
                    candidates.Add(layers[k]);
                }
            }
            active[j] = candidates.ToArray();
        }
        double[] hours = new double[points.Count];
        double[] fraction = new double[points.Count];
        // The total sums every sample's hours without merging, so repeated directions count
        // separately here.
        double totalHours = 0.0;
        for (int l = 0; l < count; l++)
        {
            totalHours += weights[l];
        }
        bool hasNormals = normals != null;
        long raysTraced = ParallelPoints.Run(points.Count, (int from, int to) =>
        {
            long traced = 0L;
            for (int m = from; m < to; m++)
            {
                Vec3 point = points[m];
                Vec3 normal = (hasNormals ? normals[m].Unitized() : default(Vec3));
                Vec3 origin = (hasNormals ? new Vec3(point.X + normal.X * offset, point.Y + normal.Y * offset, point.Z + normal.Z * offset) : point);
                double sunlit = 0.0;
                for (int n = 0; n < count; n++)
                {
                    if (!hasNormals || !(Vec3.Dot(normal, dirs[n]) <= 0.0))
                    {
                        traced++;
                        if (!opaque.IsOccluded(origin, in rays[n], offset))
                        {
                            double transmitted = 1.0;
                            CanopyLayer[] layersHit = active[n];
                            // Transmissions multiply across layers. Example: layers passing 0.5
                            // and 0.4 leave 0.2, so a 1 h sample adds 0.2 h. The loop stops early
                            // once nothing passes, and each layer queried counts as one traced
                            // ray.
                            foreach (CanopyLayer canopyLayer in layersHit)
                            {
                                if (transmitted <= 0.0)
                                {
                                    break;
                                }
                                traced++;
                                transmitted *= canopyLayer.Transmission(origin, in rays[n], offset);
                            }
                            sunlit += weights[n] * transmitted;
                        }
                    }
                }
                hours[m] = sunlit;
                fraction[m] = ((totalHours > 0.0) ? (sunlit / totalHours) : 0.0);
            }
            return traced;
        }, ct);
        // Samples are never merged here, so MergedDuplicateDirections is 0 and DaylightHours is
        // the full sample count.
        return new SunHoursResult
        {
            SunlitHours = hours,
            SunlitFraction = fraction,
            DaylightHours = count,
            MergedDuplicateDirections = 0,
            RaysTraced = raysTraced
        };
    }

    /// <summary>
    /// Pulls one field out of each sample into an array, in sample order, so the opaque Solve
    /// overload can take directions and hours as parallel lists.
    /// </summary>
    private static T[] Project<T>(IReadOnlyList<SunSample> samples, Func<SunSample, T> pick)
    {
        T[] result = new T[samples.Count];
        for (int i = 0; i < samples.Count; i++)
        {
            result[i] = pick(samples[i]);
        }
        return result;
    }

    /// <summary>
    /// Snaps a component to a 1e-6 grid for the merge key. Example: 0.7071068 becomes 707107, so
    /// components closer than about 5e-7 usually share a key.
    /// </summary>
    private static long Quantize(double v)
    {
        return (long)Math.Round(v * 1000000.0);
    }

    /// <summary>
    /// Flattens the mesh into nine doubles per face: x, y, z of its first three vertex indices in
    /// order. Example: face 2, vertex 1 fills positions 21 to 23.
    /// </summary>
    public static double[] TrianglesFrom(STLMesh mesh)
    {
        if (mesh == null)
        {
            throw new ArgumentNullException("mesh");
        }
        double[] triangles = new double[mesh.Faces.Count * 9];
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            int[] face = mesh.Faces[i];
            for (int j = 0; j < 3; j++)
            {
                double[] vertex = mesh.Vertices[face[j]];
                triangles[i * 9 + j * 3] = vertex[0];
                triangles[i * 9 + j * 3 + 1] = vertex[1];
                triangles[i * 9 + j * 3 + 2] = vertex[2];
            }
        }
        return triangles;
    }
}
