using GalsaNex;

namespace Outdoor
{
    /// <summary>
    /// The study's own state: its name and folder, the mesh and direction cases it drives, the engine that
    /// runs them, the extras every case adopts, and what the last write applied.
    /// </summary>
    public partial class OutdoorCase
    {
        public OutdoorCase(string name, string workDir, List<OutdoorMeshCase> meshCases, List<OutdoorDirectionCase> directionCases)
        {
            // Both flow into StudyDir (Path.Combine), so they are checked as a Case checks its own.
            Util.ValidateIdentifier(name);
            if (!string.IsNullOrEmpty(workDir)) Util.ValidatePath(workDir);
            if (meshCases == null || meshCases.Count == 0) throw new ArgumentException("A study needs at least one mesh case.", nameof(meshCases));
            Name = name;
            WorkDir = workDir;
            MeshCases = meshCases;
            DirectionCases = directionCases ?? new List<OutdoorDirectionCase>();
        }

        public string Name { get; }
        public string WorkDir { get; }
        public List<OutdoorMeshCase> MeshCases { get; }
        public List<OutdoorDirectionCase> DirectionCases { get; }

        /// <summary>The engine the study's runs, scripts and probes go through.</summary>
        public OpenFoamEngine Engine { get; set; } = DefaultEngine;

        public UserCaseExtras Extras { get; } = new();

        /// <summary>The wind conditions the study was set up from, carried into its manifest.</summary>
        public WindConditions? WindConditions { get; set; }

        /// <summary>The ground height each ABL inlet took from the terrain.</summary>
        public List<InletGround> InletGrounds { get; set; } = new();

        private readonly Dictionary<string, MeshQualityPlan> _appliedPresets = new();
        private readonly List<InletGroundFieldReport> _appliedInletGroundFields = new();
    }
}
