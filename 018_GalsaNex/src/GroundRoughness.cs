using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaNex
{
    /// <summary>
    /// One roughness zone: where it applies (a refinement surface), what roughness it carries
    /// (<c>z0</c>, in metres), and how finely the surface is meshed.
    /// </summary>
    /// <param name="surfaceName">The zone's own surface name, meshed as a separate STL.</param>
    /// <param name="z0">The atmospheric-boundary-layer roughness length at this surface.</param>
    /// <param name="refinementLevel">
    /// The refinement level the zone surface is meshed to, or <see cref="InheritLevel"/> (−1) to
    /// follow the ground surface's own level entry.
    /// </param>
    public class GroundRoughnessPatch
    {
        /// <summary>Pass as <c>refinementLevel</c> to follow the ground surface's own
        /// <c>level</c> entry in snappyHexMesh's refinement surfaces.</summary>
        public const int InheritLevel = -1;

        public GroundRoughnessPatch(string surfaceName, double z0, int refinementLevel = 2)
        {
            if (string.IsNullOrWhiteSpace(surfaceName))
            {
                throw new ArgumentException("Ground roughness patch needs a surface name.", nameof(surfaceName));
            }
            // NaN passes this check, since every comparison with NaN is false.
            if (z0 <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(z0),
                    "Roughness length z0 must be positive (the log-law diverges at z0 = 0).");
            }

            SurfaceName = surfaceName;
            // Canonical sign: -1 is the only "inherit" value.
            RefinementLevel = refinementLevel < 0 ? InheritLevel : refinementLevel;
            Z0 = z0;
        }

        /// <summary>The zone's surface name.</summary>
        public string SurfaceName { get; }

        /// <summary>The ABL ground roughness length z0, in metres.</summary>
        public double Z0 { get; }

        /// <summary>The roughness zone's own level, or <see cref="InheritLevel"/> to follow the
        /// ground surface's level entry.</summary>
        public int RefinementLevel { get; }

        /// <summary>The levels follow the ground surface's own entry.</summary>
        public bool InheritsGroundLevel => RefinementLevel < 0;

        public override string ToString() => $"{SurfaceName}: z0 = {Z0.ToString(CultureInfo.InvariantCulture)} m";
    }

    /// <summary>
    /// snappyHexMesh and boundary-field edits that swap the ground surface for roughness zone
    /// surfaces, each of which gets a <c>nutkAtmRoughWallFunction</c> boundary at its own
    /// roughness length z0.
    /// </summary>
    public static class GroundRoughness
    {
        /// <summary>Name prefix for every generated roughness patch.</summary>
        public const string SurfacePrefix = "rough_";

        /// <summary>
        /// These names must match the entry keys in the live snappyHexMeshDict and
        /// surfaceFeaturesDict.
        /// </summary>
        private const string GroundSurface = "ground";
        private const string GroundPerimSurface = "ground_perim";

        /// <summary>The level a zone that follows the ground falls back to when the ground's
        /// level entry is absent or unparseable.</summary>
        private const int FallbackZoneLevel = 2;

        /// <summary>
        /// Matches a ground <c>level</c> entry, e.g. <c>(3 3)</c>, capturing both numbers.
        /// </summary>
        private static readonly Regex LevelPair = new(@"^\s*\(\s*(-?\d+)\s+(-?\d+)\s*\)\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches one entry of snappyHexMesh's <c>(distance level)</c> feature lists, capturing
        /// the first token and the integer level.
        /// </summary>
        private static readonly Regex FeaturePair = new(@"\(\s*([^\s()]+)\s+(\d+)\s*\)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The parts of the live <c>snappyHexMeshDict</c> the zone edit reads.
        /// </summary>
        /// <param name="LevelText">The ground's refinement-surface <c>level</c> entry, normalised
        /// to <c>(lo hi)</c>, or null when it is absent or unparseable.</param>
        /// <param name="MaxLevel">The entry's high bound, or -1 when <paramref name="LevelText"/>
        /// is null.</param>
        /// <param name="Layers">The ground's <c>addLayersControls.layers</c> entry, or null when
        /// it has none.</param>
        private sealed record GroundControls(string? LevelText, int MaxLevel, Foamonary? Layers);

        /// <summary>
        /// Reads the ground's refinement-surface level and its prism-layer entry out of
        /// <paramref name="snappy"/>. The ground entry is looked up by name:
        /// <see cref="GroundSurface"/>, else <see cref="GroundPerimSurface"/>, else <c>terrain</c>.
        /// </summary>
        private static GroundControls ReadGroundControls(Foamonary snappy)
        {
            // The first of ground, ground_perim and terrain whose level parses wins; an
            // unparseable entry falls through to the next name.
            string? groundLevelText = null;
            int groundMaxLevel = -1;
            if (snappy.TryGetFoamonary("castellatedMeshControls", out Foamonary? castellated)
                && castellated != null
                && castellated.TryGetFoamonary("refinementSurfaces", out Foamonary? refinementSurfaces)
                && refinementSurfaces != null)
            {
                foreach (string surfaceName in new[] { GroundSurface, GroundPerimSurface, "terrain" })
                {
                    if (refinementSurfaces.TryGetFoamonary(surfaceName, out Foamonary? groundEntry)
                        && groundEntry != null && groundEntry.TryGetText("level", out string? levelText)
                        && levelText != null)
                    {
                        Match level = LevelPair.Match(levelText);
                        if (level.Success)
                        {
                            // The level is rewritten as "(lo hi)" so spacing in the dictionary
                            // does not carry into the zone entries.
                            groundLevelText = $"({level.Groups[1].Value} {level.Groups[2].Value})";
                            groundMaxLevel = int.Parse(level.Groups[2].Value,
                                System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        }
                    }
                }
            }
            // The layers lookup runs on its own, so the layers can come from a different ground
            // name than the level did.
            Foamonary? groundLayers = null;
            if (snappy.TryGetFoamonary("addLayersControls", out Foamonary? layersControls)
                && layersControls != null
                && layersControls.TryGetFoamonary("layers", out Foamonary? layers)
                && layers != null)
            {
                foreach (string surfaceName in new[] { GroundSurface, GroundPerimSurface, "terrain" })
                {
                    if (layers.TryGetFoamonary(surfaceName, out Foamonary? groundLayerEntry)
                        && groundLayerEntry != null)
                    {
                        groundLayers = groundLayerEntry;
                        break;
                    }
                }
            }
            return new GroundControls(groundLevelText, groundMaxLevel, groundLayers);
        }

        /// <summary>
        /// A zone's refinement-surface level text and the level its feature list is capped at:
        /// its own level when it has one, else the ground's entry, else
        /// <see cref="FallbackZoneLevel"/>.
        /// </summary>
        private static (string SurfaceLevel, int FeatureLevel) ResolveLevel(GroundRoughnessPatch patch, GroundControls ground)
        {
            // A zone with its own level uses it for both bounds, for example 3 gives "(3 3)" and
            // feature cap 3.
            if (!patch.InheritsGroundLevel)
            {
                return ($"({patch.RefinementLevel} {patch.RefinementLevel})", patch.RefinementLevel);
            }
            if (ground.LevelText == null)
            {
                return ($"({FallbackZoneLevel} {FallbackZoneLevel})", FallbackZoneLevel);
            }
            // A zone that inherits takes the ground's high bound as its feature cap, for example
            // "(2 4)" caps at 4.
            return (ground.LevelText, ground.MaxLevel);
        }

        /// <summary>
        /// A zone's feature <c>levels</c> list: the ground's own list with every level capped at
        /// <paramref name="zoneMaxLevel"/>, or a single <c>(0.3 level)</c> entry when the ground
        /// has no list to copy.
        /// </summary>
        internal static string ZoneFeatureLevels(string? groundLevels, int zoneMaxLevel)
        {
            // With no list to copy, the zone gets a single entry at 0.3 at the zone's level.
            if (string.IsNullOrWhiteSpace(groundLevels) || !FeaturePair.IsMatch(groundLevels))
            {
                return "((0.3 " + zoneMaxLevel.ToString(CultureInfo.InvariantCulture) + "))";
            }
            // Only the level in each pair is capped and the distance is kept; ground "((1 5) (3
            // 2))" with cap 4 becomes "((1 4) (3 2))".
            return FeaturePair.Replace(groundLevels, m =>
            {
                int level = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                return $"({m.Groups[1].Value} {Math.Min(level, zoneMaxLevel).ToString(CultureInfo.InvariantCulture)})";
            });
        }

        /// <summary>
        /// Deep copy of a dict container; a list stays a list.
        /// </summary>
        public static Foamonary DeepClone(Foamonary source)
        {
            // A list must stay a Foamist, or it would be written back as a dictionary.
            Foamonary copy = source is Foamist ? new Foamist() : new Foamonary();
            foreach (KeyValuePair<string, object> pair in source.content)
                copy.content[pair.Key] = pair.Value is Foamonary nested ? DeepClone(nested) : pair.Value;
            return copy;
        }

        /// <summary>
        /// Makes a zone surface name from a user-given name, and makes the name unique.
        ///
        /// <para>
        /// Letters and digits are kept, underscores, dashes and white space become underscores,
        /// everything else is dropped. An empty result becomes <c>zone{index}</c>, and a name that
        /// would start with a digit is prefixed with it. The result carries
        /// <see cref="SurfacePrefix"/> and, on a collision, a numeric suffix.
        /// </para>
        /// </summary>
        public static string MakeSurfaceName(string name, int index, ISet<string> used)
        {
            var sb = new StringBuilder();
            foreach (char c in (name ?? "").Trim())
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(c);
                else if (c == '_' || c == '-' || char.IsWhiteSpace(c))
                    sb.Append('_');
            }

            // Outer underscores are trimmed, so an input of "__" becomes empty and takes the
            // zone{index} name.
            string stem = sb.ToString().Trim('_');
            if (stem.Length == 0)
            {
                stem = $"zone{index}";
            }
            // For index 3, a name of "5 acres" becomes "zone3_5_acres".
            if (char.IsDigit(stem[0]))
            {
                stem = $"zone{index}_{stem}";
            }

            string candidate = SurfacePrefix + stem;
            int collision = 2;
            // The ISet both tracks names across calls and reserves this one; a second "park"
            // becomes "rough_park_2".
            while (!used.Add(candidate))
            {
                candidate = $"{SurfacePrefix}{stem}_{collision++}";
            }
            return candidate;
        }

        /// <summary>
        /// Swaps the ground surface (<see cref="GroundSurface"/>, and optionally
        /// <see cref="GroundPerimSurface"/>) for the zone surfaces in <paramref name="meshCase"/>'s
        /// <c>snappyHexMeshDict</c>: <c>geometry</c>, <c>castellatedMeshControls.refinementSurfaces</c>
        /// (level + wall patch), the <c>features</c> list and the prism-layer entries; and in
        /// <c>surfaceFeaturesDict</c>'s <c>surfaces</c> list.
        /// </summary>
        public static void ReplaceGroundSurface(Case meshCase,
            IReadOnlyList<GroundRoughnessPatch> patches, StringBuilder? log,
            bool keepGroundSurface = false, bool removeGroundPerimSurface = false)
        {
            // With no zones, nothing is edited and nothing is logged.
            if (patches == null || patches.Count == 0)
            {
                return;
            }

            if (!meshCase.TryGetFileContainer(new Address(TopFolder.system, "snappyHexMeshDict"),
                    out FileContainer snappy, out _) || snappy.Foamonary == null)
            {
                log?.AppendLine("WARNING: snappyHexMeshDict not found - ground roughness zones skipped");
                return;
            }

            // The ground is read before any edit, because its entries are removed below.
            GroundControls ground = ReadGroundControls(snappy.Foamonary);

            // Per-zone levels, resolved once and shared by the surface and feature entries.
            List<(string SurfaceLevel, int FeatureLevel)> zoneLevels = patches.Select(p => ResolveLevel(p, ground)).ToList();

            Foamonary? castellated;
            if (snappy.Foamonary.TryGetFoamonary("geometry", out Foamonary geometry) && geometry != null)
            {
                // The ground's geometry is removed unless it is kept on purpose, so it is not
                // meshed again under the zones.
                if (!keepGroundSurface)
                    geometry.Remove(GroundSurface);
                if (removeGroundPerimSurface)
                    geometry.Remove(GroundPerimSurface);
                foreach (GroundRoughnessPatch patch in patches)
                {
                    var geo = new Foamonary();
                    geo.AddValue("type", "triSurfaceMesh");
                    // The file name is quoted so the dictionary gets a string literal.
                    geo.AddValue("file", "\"" + patch.SurfaceName + ".stl\"");
                    geometry.AddFoamanary(patch.SurfaceName, geo);
                }
            }

            if (snappy.Foamonary.TryGetFoamonary("castellatedMeshControls", out castellated) && castellated != null)
            {
                if (castellated.TryGetFoamonary("refinementSurfaces", out Foamonary? surfaces) && surfaces != null)
                {
                    if (!keepGroundSurface)
                        surfaces.Remove(GroundSurface);
                    if (removeGroundPerimSurface)
                        surfaces.Remove(GroundPerimSurface);
                    for (int i = 0; i < patches.Count; i++)
                    {
                        var patchInfo = new Foamonary();
                        // Every zone is a wall patch, which the wall-function boundary in the
                        // field files needs.
                        patchInfo.AddValue("type", "wall");

                        var surfaceLevel = new Foamonary();
                        surfaceLevel.AddValue("level", zoneLevels[i].SurfaceLevel);
                        surfaceLevel.AddFoamanary("patchInfo", patchInfo);

                        surfaces.AddFoamanary(patches[i].SurfaceName, surfaceLevel);
                    }
                }

                // The features list is rebuilt in order: the ground's record is read for its
                // levels (and kept only with the ground surface), the perimeter's record is
                // dropped with its surface, everything else is copied, and one record per zone
                // is appended.
                if (castellated.TryGetFoamonary("features", out Foamonary? featureEntries)
                    && featureEntries != null && featureEntries is Foamist)
                {
                    var rebuilt = new Foamist();
                    string? groundFeatureList = null;
                    foreach (KeyValuePair<string, object> pair in featureEntries.content)
                    {
                        // The ground's feature record is found by its .eMesh file name, not by
                        // key, because list entries carry no name.
                        if ((pair.Value is Foamonary rec) && rec.TryGetText("file", out string? recFile) && recFile is not null
                            && recFile.Contains(GroundSurface + ".eMesh"))
                        {
                            // Its levels list is read before the record may be dropped, as the
                            // zones copy it.
                            rec.TryGetText("levels", out groundFeatureList);
                            if (keepGroundSurface)
                                rebuilt.AddFoamanary(rec);
                        }
                        else if (removeGroundPerimSurface && (pair.Value is Foamonary ringRec)
                                 && ringRec.TryGetText("file", out string? ringFile) && ringFile is not null
                                 && ringFile.Contains(GroundPerimSurface + ".eMesh"))
                        {
                            continue;
                        }
                        else if (pair.Value is Foamonary verbatim)
                        {
                            rebuilt.AddFoamanary(verbatim);
                        }
                        else if (pair.Value is string bare)
                        {
                            rebuilt.AddValue(bare);
                        }
                    }
                    for (int i = 0; i < patches.Count; i++)
                    {
                        var zone = new Foamonary();
                        zone.AddValue("file", "\"" + patches[i].SurfaceName + ".eMesh\"");
                        zone.AddValue("levels", ZoneFeatureLevels(groundFeatureList, zoneLevels[i].FeatureLevel));
                        rebuilt.AddFoamanary(zone);
                    }
                    // The rebuilt list replaces the old one under the same key.
                    castellated.AddFoamist("features", rebuilt);
                }
            }
            // Each zone is its own boundary patch, so each needs its own layers entry: a copy of
            // the ground's.
            int layeredPatches = 0;
            // Zones get layers only when the ground had an entry to copy, so the log can say why
            // there are none.
            if (ground.Layers != null
                && snappy.Foamonary.TryGetFoamonary("addLayersControls", out Foamonary? addLayers)
                && addLayers != null
                && addLayers.TryGetFoamonary("layers", out Foamonary? layerEntries)
                && layerEntries != null)
            {
                foreach (GroundRoughnessPatch patch in patches)
                {
                    // Each zone gets its own deep copy, so later edits to one zone's layers do not
                    // touch the others or the ground's.
                    layerEntries.AddFoamanary(patch.SurfaceName, DeepClone(ground.Layers));
                    layeredPatches++;
                }
            }

            // Register the new geometry in surfaceFeaturesDict too, one-for-one.
            if (meshCase.TryGetFileContainer(new Address(TopFolder.system, "surfaceFeaturesDict"),
                    out FileContainer featuresDict, out _) && featuresDict.Foamonary != null
                && featuresDict.Foamonary.TryGetFoamonary("surfaces", out Foamonary? surfaceStrings)
                && surfaceStrings is Foamist surfaceList)
            {
                var rebuilt = new Foamist();
                foreach (KeyValuePair<string, object> pair in surfaceList.content)
                {
                    if (pair.Value is string s)
                    {
                        // Matched by substring, so any entry containing "ground.stl" is dropped
                        // when the ground is not kept.
                        if (keepGroundSurface || !s.Contains("ground.stl"))
                        {
                            if (!removeGroundPerimSurface || !s.Contains("ground_perim.stl"))
                                rebuilt.AddValue(s);
                        }
                    }
                }
                foreach (GroundRoughnessPatch patch in patches)
                {
                    rebuilt.AddValue("\"" + patch.SurfaceName + ".stl\"");
                }
                featuresDict.Foamonary.AddFoamist("surfaces", rebuilt);
            }

            log?.AppendLine(keepGroundSurface ? $"Ground roughness: added {patches.Count} zone surface(s) on top of the kept " + $"'{GroundSurface}' terrain surface: " + string.Join(", ", patches.Select(p => p.ToString()))
                : $"Ground roughness: replaced snappy '{GroundSurface}' surface " + $"with {patches.Count} zone surface(s): " + string.Join(", ", patches.Select(p => p.ToString())));
            // The count of zones that inherit only adds detail to the log and does not change any
            // setting.
            int inherited = patches.Count(p => p.InheritsGroundLevel);

            log?.AppendLine("Ground roughness: zone levels " + string.Join(", ", zoneLevels.Select(l => l.SurfaceLevel).Distinct())
                + (inherited > 0 ? $" ({inherited} zone(s) follow the ground surface level {ground.LevelText ?? $"(fallback {FallbackZoneLevel})"})" : "")
                + (layeredPatches > 0 ? $"; {layeredPatches} zone(s) take the ground's prism-layer entry" : "; the ground has no prism-layer entry to share"));
        }

        /// <summary>
        /// Gives every roughness zone its own <c>boundaryField</c> patch in each field file of the
        /// <c>0</c> folder, cloned from the ground patch's entry; in <c>nut</c> the clone becomes a
        /// <c>nutkAtmRoughWallFunction</c> at the zone's <c>z0</c>.
        /// </summary>
        public static void ApplyBoundaryConditions(Case directionCase,
            IReadOnlyList<GroundRoughnessPatch> patches, StringBuilder? log)
        {
            if (patches == null || patches.Count == 0)
            {
                return;
            }

            int edited = 0;
            foreach (FileContainer container in directionCase.GetFileContainers())
            {
                // Only files under 0 that carry a ground boundary patch are edited; any other file
                // is left as it is.
                if (container.Address.TopFolder != TopFolder.Zero
                    || container.Foamonary == null
                    || !container.Foamonary.TryGetFoamonary("boundaryField", out Foamonary? boundary)
                    || boundary == null
                    || !boundary.TryGetFoamonary(GroundSurface, out Foamonary? ground)
                    || ground == null)
                {
                    continue;
                }

                foreach (GroundRoughnessPatch patch in patches)
                {
                    // Each zone clones the ground's entry, so every field except nut keeps the
                    // ground's own condition.
                    Foamonary zone = DeepClone(ground);
                    if (container.Address.FileName == "nut")
                    {
                        // #include and type are mutually exclusive.
                        zone.Remove("#include");

                        zone.AddValue("type", "nutkAtmRoughWallFunction");
                        // z0 is written in invariant culture, so a comma locale still gives a
                        // decimal point.
                        zone.AddValue("z0", "uniform " + patch.Z0.ToString(CultureInfo.InvariantCulture));

                        // The solver needs a value for the field even where the wall function
                        // computes its own.
                        if (!zone.ContainsKey("value"))
                        {
                            zone.AddValue("value", "uniform 0");
                        }
                    }

                    boundary.AddFoamanary(patch.SurfaceName, zone);
                }
                // Counts files, not patches, so the log shows how many field files got the zones.
                edited++;
            }

            log?.AppendLine($"Ground roughness: added {patches.Count} zone patch(es) to the " +
                $"boundaryField of {edited} field file(s)");
        }
    }
}
