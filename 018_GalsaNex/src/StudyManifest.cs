/*
 * Writes a study's description as indented JSON to galredor-study.json in the study folder and
 * reads it back. Save serializes with camelCase names and leaves out null properties. TryLoad
 * deserializes case-insensitively and returns null for a missing file or for JSON, IO and access
 * errors. The Manifest* classes are plain settable data nested inside the manifest, and
 * ClimateInfo and ComfortSummary are init-only data of the same kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaNex
{
    /// <summary>
    /// The index a study exports so the study folder is self-describing: a fresh process can open it as a study
    /// without replaying the calls that created it. Every structured field lives here, in one place.
    /// SchemaVersion guards forward compatibility; a missing or unreadable manifest loads as null.
    /// </summary>
    public sealed class StudyManifest
    {
        public const string FileName = "galredor-study.json";

        /// <summary>
        /// A file without schemaVersion keeps this initializer value, so it reads as version 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string Name { get; set; }
        public string Engine { get; set; }
        public string GalreDorVersion { get; set; }
        public string CreatedUtc { get; set; }
        public ManifestDomain Domain { get; set; }
        public double? MaxBuildingHeightM { get; set; }
        public ManifestBlockage Blockage { get; set; }
        public ManifestReynolds Reynolds { get; set; }
        public List<ManifestDirection> Directions { get; set; }
        public ManifestAbl Abl { get; set; }
        public string TurbulenceModel { get; set; }
        public int? NumericsLevel { get; set; }
        public string NumericsWeights { get; set; }
        public bool? WarmupEnabled { get; set; }

        public int? PorousTreeCount { get; set; }
        public WindConditions WindConditions { get; set; }
        public double? PedestrianHeightM { get; set; }
        public double? ContextHalfWidthM { get; set; }

        /// <summary>
        /// Save and TryLoad share these options, so camelCase names such as maxBuildingHeightM
        /// match on reading, and case-insensitive matching also accepts PascalCase keys. Nulls are
        /// dropped on write and come back as null because the properties default to null.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public static void Save(string studyDir, StudyManifest manifest)
        {
            // A blank folder or a null manifest makes Save do nothing, without an error. Otherwise
            // the folder is created if needed and any existing manifest file is overwritten.
            if (string.IsNullOrWhiteSpace(studyDir) || manifest == null) return;
            Directory.CreateDirectory(studyDir);
            File.WriteAllText(Path.Combine(studyDir, FileName), JsonSerializer.Serialize(manifest, Options));
        }

        /// <summary>Returns null when no manifest is present OR it cannot be read (missing file, malformed JSON, IO error).</summary>
        public static StudyManifest TryLoad(string studyDir)
        {
            if (string.IsNullOrWhiteSpace(studyDir)) return null;
            var path = Path.Combine(studyDir, FileName);
            if (!File.Exists(path)) return null;
            // Exceptions other than JSON, IO and access errors are not caught and reach the
            // caller.
            try
            {
                return JsonSerializer.Deserialize<StudyManifest>(File.ReadAllText(path), Options);
            }
            catch (Exception e) when (e is JsonException || e is IOException || e is UnauthorizedAccessException) { return null; }
        }
    }

    public sealed class ManifestDomain
    {
        public string Shape { get; set; }
        public double? SizeXm { get; set; }
        public double? SizeYm { get; set; }
        public double? SizeZm { get; set; }
        public double? RadiusM { get; set; }
        public double? HeightM { get; set; }
        public double? CellSizeM { get; set; }
    }

    public sealed class ManifestBlockage
    {
        /// <summary>
        /// Non-nullable values are always written, as 0 or false when unset, because only nulls are
        /// left out.
        /// </summary>
        public double Frontal { get; set; }
        public double Lateral { get; set; }
        public double Vertical { get; set; }
        public bool Compliant { get; set; }
        public string Scope { get; set; }
    }

    public sealed class ManifestReynolds
    {
        public double Min { get; set; }
        public double BuildingHeightM { get; set; }
        public double SpeedAtHeight { get; set; }
    }

    public sealed class ManifestDirection
    {
        public double? Degrees { get; set; }
        public string CaseName { get; set; }
        public double? Uref { get; set; }
        public double? Z0 { get; set; }
        public double? ZGround { get; set; }
    }

    public sealed class ManifestAbl
    {
        public double? Uref { get; set; }
        public double? Zref { get; set; }
        public double? Z0 { get; set; }
        public double? ZGround { get; set; }
    }

    public sealed class ClimateInfo
    {
        public string EpwPath { get; init; }
        public string Station { get; init; }
        public double? Latitude { get; init; }
        public double? Longitude { get; init; }
    }

    public sealed class ComfortSummary
    {
        public string Metric { get; init; }
        public int ProbeCount { get; init; }
        public double? MeanSpeed { get; init; }
        public double? MaxSpeed { get; init; }
        public IReadOnlyList<(string Label, double Value)> ClassShares { get; init; }
    }
}
