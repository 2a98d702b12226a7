/*
 * Opens existing outdoor wind studies and builds new per-direction solver cases. OutdoorCaseRef
 * reads a study folder, lists its case_* direction folders and finds the mesh folder. It then
 * passes probe and streamline requests to OutdoorCase, together with the engine recorded in the
 * study manifest. OutdoorDirectionCase builds one solver case per wind direction in a fixed order:
 * drop the meshing dictionaries, add tree porosity and the velocity limiter, write the ABL
 * overrides and the initial velocity, rotate a manual inlet profile, then add pollutant scalars,
 * ground roughness and the facade Cp function object. The overrides are copied into the ABL
 * parameters before the initial velocity and the Cp reference speed are computed from them.
 */
using GalsaNex;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Outdoor
{
    /// <summary>
    /// Study handle over an existing output folder: its mesh directory plus one sub-folder per
    /// wind direction, exposed to probing and streamline tools.
    /// </summary>
    public class OutdoorCaseRef : IProbeTarget, IEngineConfiguredCase, IStreamlineTarget
    {
        public OutdoorCaseRef(string studyDir)
        {
            StudyDir = studyDir;

            // The key selector returns the path unchanged, so the case_* folders are sorted by
            // their full path strings; a missing study folder gives an empty list.
            var isSubCase = (string d) => d;
            DirectionCaseDirs = Directory.Exists(studyDir)
                ? Directory.GetDirectories(studyDir, "case_*").OrderBy(isSubCase).ToList()
                : new List<string>();
            // A box study meshes each direction in its own mesh_DDD folder, a cylinder study in one
            // "mesh": the first direction case's mesh, found as MeshLink finds it.
            MeshDir = DirectionCaseDirs.Select(d => GalsaNex.Deploy.MeshLink.FindMeshDir(d)).FirstOrDefault(m => m != null)
                ?? Path.Combine(studyDir, "mesh");
        }
        public string StudyDir { get; }
        public string MeshDir { get; }
        public List<string> DirectionCaseDirs { get; }
        
        /// <summary>
        /// A study is usable only when the mesh folder exists on disk and at least one direction
        /// case was found.
        /// </summary>
        public bool IsValid => Directory.Exists(MeshDir) && DirectionCaseDirs.Count > 0;
        /// <summary>
        /// The engine is resolved again on every access, so each probe or streamline call reads the
        /// manifest afresh.
        /// </summary>
        public OpenFoamEngine Engine => ResolveEngine();
        public override string ToString()
        {
            return $@"OutdoorCaseRef: {StudyDir} ({DirectionCaseDirs.Count} direction case(s))";
        }

        #region IProbeTarget

        /// <summary>
        /// The probe interface sees the same direction list; each label is a case folder's name,
        /// and the single empty region marks a single-region case.
        /// </summary>
        public IReadOnlyList<string> CaseDirs => DirectionCaseDirs;
        public IReadOnlyList<string> SubResultLabels => DirectionCaseDirs.Select(Path.GetFileName).ToList();
        public IReadOnlyList<string> AvailableRegions => new[] { "" };
        /// <summary>
        /// Forwards the probe to OutdoorCase with this study's folder and the engine taken from its
        /// manifest.
        /// </summary>
        public string RunProbe(string caseDir, string region, string probeName,
            IReadOnlyList<double[]> points, IReadOnlyList<string> fields,
            InterpolationScheme scheme, string time)
            => OutdoorCase.RunProbeOnCase(StudyDir, caseDir, region, probeName, points, fields, scheme, Engine, time);

        #endregion

        #region Streamlines

        /// <summary>
        /// Same forwarding as RunProbe, for streamline generation.
        /// </summary>
        public string RunStreamlines(string caseDir, string region, string name, Foamonary dict, string time)
            => OutdoorCase.RunStreamlinesOnCase(StudyDir, caseDir, region, name, dict, Engine, time);

        #endregion
        private OpenFoamEngine ResolveEngine()
        {
            // A missing manifest, a null engine text or text that names no OpenFoamEngine value
            // (matched case-insensitively) all fall back to OutdoorCase.DefaultEngine.
            var saved = StudyManifest.TryLoad(StudyDir)?.Engine;
            return Enum.TryParse(saved, true, out OpenFoamEngine engine)
                ? engine
                : OutdoorCase.DefaultEngine;
        }
    }
    /// <summary>
    /// Solver case for one wind direction, named from the direction in degrees, or from 0 when none
    /// is given.
    /// </summary>
    public class OutdoorDirectionCase : Case
    {
        /// <summary>
        /// These dictionaries are dropped from the system folder only; files with the same names in
        /// other folders are kept.
        /// </summary>
        private static readonly string[] MeshingOnlyFiles =
        {
            "blockMeshDict", "snappyHexMeshDict", "surfaceFeaturesDict"
        };
        public OutdoorDirectionCase(
            string studyDir,
            double? directionDegrees,
            Setting setting,
            IReadOnlyList<OutdoorTree> porousTrees = null,
            double? windSpeed = null,
            double maxBuildingHeight = 0.0,
            IReadOnlyList<GroundRoughnessPatch> groundRoughness = null,
            IReadOnlyList<PollutantSourceSpec> pollutantSources = null,
            double? roughnessLength = null)
            : base(OutdoorCase.DirectionCaseName(directionDegrees ?? 0.0), studyDir)
        {
            DirectionDegrees = directionDegrees;

            // The setting's extras are adopted before the file filtering and the additions that
            // follow.
            Extras.Adopt(setting?.Extras);
            FilterToSolverFiles();
            if (porousTrees != null && porousTrees.Count > 0)
                AddTreePorositySources(porousTrees);
            AddVelocityLimiter();

            // If the setting addresses constant/momentumTransport at all, the existing
            // simulationType, RAS and LES keys are cleared from that file.
            if (setting is not null && setting.Entries.Any(e =>
                    e.Address.TopFolder == TopFolder.constant && e.Address.FileName == "momentumTransport")
                && TryGetFileContainer(
                    new Address(TopFolder.constant, "momentumTransport"), out FileContainer mtFc, out _))
            {
                mtFc.Foamonary.Remove("simulationType");
                mtFc.Foamonary.Remove("RAS");
                mtFc.Foamonary.Remove("LES");
            }

            var setup = new OutdoorSetup(this, ModLogs);
            // Supplies the default wind direction and ABL parameters, which the overrides below
            // replace.
            var ws = setup.CalculateWindSetup(setting, null);
            var dir = ws.WindDirection;

            var entries = new List<Entry>();
            if (directionDegrees.HasValue)
            {
                // A given direction replaces the default one; flowDir is written as a vector with
                // six decimals.
                dir = OutdoorSetup.DirectionDegreesToFlowVector(directionDegrees.Value);
                entries.Add(new Entry(
                    new Address(TopFolder.Zero, "ABLConditions"),
                    new EntryKey("flowDir"),
                    FoamFormat.Inv($"({dir.X:F6} {dir.Y:F6} {dir.Z:F6})")
                ));
            }
            if (windSpeed.HasValue)
            {
                // Uref is also copied into the ABL parameters, so the initial velocity and the Cp
                // reference speed use the override.
                ws.ABLParameters.Uref = windSpeed.Value;
                entries.Add(new Entry(
                    new Address(TopFolder.Zero, "ABLConditions"),
                    new EntryKey("Uref"),
                    windSpeed.Value
                ));
            }
            // Only a positive roughness length is applied; zero or a negative value keeps the
            // template's z0.
            if (roughnessLength.HasValue && roughnessLength.Value > 0.0)
            {
                ws.ABLParameters.z0 = roughnessLength.Value;
                entries.Add(new Entry(
                    new Address(TopFolder.Zero, "ABLConditions"),
                    new EntryKey("z0"),
                    FoamFormat.Inv($"uniform {roughnessLength.Value:G9}")
                ));
            }
            // record the manual flow direction so the facade Cp can project onto it
            FlowDir = dir;

            // uniform flowVelocity = U(hRef) * dir
            var initialVelocity = setup.CalculateInitialVelocity(dir, ws.ABLParameters);
            // Written with three decimals as the uniform initial velocity.
            entries.Add(new Entry(
                new Address(TopFolder.Zero, "initialConditions"),
                new EntryKey("flowVelocity"),
                FoamFormat.Inv($"({initialVelocity.X:F3} {initialVelocity.Y:F3} {initialVelocity.Z:F3})")
            ));

            // Entries are applied in the order they were added, and each result is appended to
            // ModLogs.
            foreach (var entry in entries)
            {
                ModLogs.AppendLine(entry.Modify(this));
            }

            // The inlet table is rotated only when the direction was given explicitly.
            if (directionDegrees.HasValue) 
                RotateManualInflowVelocityProfile(dir);

            // passive tracers / concentration (species-transport)
            PollutantScalars.Apply(this, pollutantSources, ModLogs);
            GroundRoughness.ApplyBoundaryConditions(this, groundRoughness, ModLogs);

            // pressure coefficient functionObject for the facades
            WritePressureCoefficient(setting, dir, ws.ABLParameters, maxBuildingHeight);
        }

        /// <summary>
        /// Does nothing unless system/controlDict exists and holds a cpCoefficient key. That key is
        /// removed and replaced by a pressureCoefficients function, plus a separate system/Cp copy.
        /// </summary>
        private void WritePressureCoefficient(
            Setting setting, Vector3d flowDir, ABLParameters abl, double maxBuildingHeight)
        {
            if (!TryGetFileContainer(
                    new Address(TopFolder.system, "controlDict"), out FileContainer controlDict, out _))
                return;
            if (!controlDict.Foamonary.TryGetText("cpCoefficient", out string cpKey))
                return;
            controlDict.Foamonary.Remove("cpCoefficient");

            // A missing or unparsable writeInterval gives 100, and values below 1 are raised to 1,
            // so "0" becomes 1.
            int writeInterval = controlDict.Foamonary.TryGetText("writeInterval", out var wiText)
                                && int.TryParse(wiText, out int wi) ? Math.Max(1, wi) : 100;

            // reference height: the building height when known, otherwise ABL.Zref.
            double refHeight = maxBuildingHeight > 1e-6 ? maxBuildingHeight : abl.Zref;
            // For example, with maxBuildingHeight 0 the reference height is Zref, and the
            // reference speed is evaluated there from Uref, Zref and z0.
            double refSpeed = PressureCoefficient.VelocityAtHeight(
                abl.Uref, abl.Zref, abl.z0, refHeight);

            // projection axis = flow direction;
            var dir = flowDir;
            // Vector3d is a struct, so unitizing this copy leaves FlowDir unchanged.
            dir.Unitize();
            var cp = PressureCoefficient.Build((dir.X, dir.Y, dir.Z), refSpeed, writeInterval);

            // Adds the Cp function object under functions/pressureCoefficients in controlDict.
            new Entry(
                new Address(TopFolder.system, "controlDict"),
                new EntryKey("functions", "pressureCoefficients"),
                cp
            ).Modify(this);

            // tag the controlDict with the facade Cp citation
            controlDict.AddNote(GalreDorCitations.Note(GalreDorCitations.FacadeCp));
            
            // also keep a standalone system/Cp dict for reference
            var cpFile = new DictionaryContainer(new Address(TopFolder.system, "Cp"),
                PressureCoefficient.Build((dir.X, dir.Y, dir.Z), refSpeed, writeInterval));
            // The standalone dictionary gets its own Build result and the same citation note.
            cpFile.AddNote(GalreDorCitations.Note(GalreDorCitations.FacadeCp));
            AddFileContainer(cpFile);

            // Logs the reference height, the speed there and the dynamic pressure derived from it.
            ModLogs.AppendLine($"Pressure coefficient FO: U@{refHeight:F1}m = {refSpeed:F2} m/s, " +
                               $"q = {PressureCoefficient.DynamicPressure(refSpeed):F1} Pa");
        }

        /// <summary>
        /// ParaView opens the case through a file named after the case with a .foam extension.
        /// </summary>
        protected override string ParaviewFileName => Name + ".foam";
        public double? DirectionDegrees { get; }
        public Vector3d FlowDir { get; }
        /// <summary>
        /// Defaults to "mesh" and can be reassigned by callers.
        /// </summary>
        public string MeshCaseName { get; set; } = "mesh";
        public StringBuilder ModLogs { get; } = new StringBuilder();



        /// <summary>
        /// A fixed relative folder path, the same for every direction case.
        /// </summary>
        public override string GetRegionDirectoryPath() => "SimpleWindAnalysis/CASE";

        private void FilterToSolverFiles()
        {
            // Keeps every file outside system, and keeps system files whose names are not in
            // MeshingOnlyFiles.
            _fileContainers = _fileContainers
                .Where(fc => fc.Address.TopFolder != TopFolder.system
                             || !MeshingOnlyFiles.Contains(fc.Address.FileName))
                .ToList();
        }
        /// <summary>
        /// Tree i gets a porosity force on cell zone Tree_i, so the mesh must provide zones Tree_0
        /// to Tree_(n-1) in the list's order.
        /// </summary>
        private void AddTreePorositySources(IReadOnlyList<OutdoorTree> porousTrees)
        {
            var dict = FvModels.NewDict();
            for (int i = 0; i < porousTrees.Count; i++)
                FvModels.AddPorosityForce(
                    dict,
                    name: $"treePorosity_{i}",
                    cellZone: $"Tree_{i}",
                    d: porousTrees[i].D,
                    f: porousTrees[i].F);

            // All trees share one constant/fvModels file, which carries a citation note.
            var container = FvModels.Container(dict);
            container.AddNote(GalreDorCitations.Note(GalreDorCitations.DecoupledToolkit));
            AddFileContainer(container);
            ModLogs.AppendLine($"Added constant/fvModels with {porousTrees.Count} tree porosity force(s)");
        }
        private void AddVelocityLimiter()
        {
            VelocityLimiter.Apply(this, ModLogs);
        }
        /// <summary>
        /// Writes zGround into 0/ABLConditions as a uniform value with up to nine significant
        /// digits and logs the result.
        /// </summary>
        internal void SetGroundHeight(double zGround)
        {
            ModLogs.AppendLine(new Entry(
                new Address(TopFolder.Zero, "ABLConditions"),
                new EntryKey("zGround"),
                FoamFormat.Inv($"uniform {zGround:G9}")
            ).Modify(this));
        }
        /// <summary>
        /// Rewrites the inlet profile table for the given flow direction.
        /// </summary>
        private void RotateManualInflowVelocityProfile(Vector3d flowDir)
        {
            // Returns quietly if 0/U has no inlet boundary of type fixedProfile with a non-empty
            // profile.
            if (!TryGetFileContainer(
                    new Address(TopFolder.Zero, "U"), out FileContainer uFile, out _, false))
                return;
            if (!uFile.Foamonary.TryGetFoamonary("boundaryField", out var bf) || bf == null)
                return;
            if (!bf.TryGetFoamonary("inlet", out var inlet) || inlet == null)
                return;
            if (!inlet.TryGetText("type", out string type) || type?.Trim() != "fixedProfile")
                return;
            if (!inlet.TryGetText("profile", out string profile) || string.IsNullOrEmpty(profile))
                return;

            // The rotated table replaces boundaryField/inlet/profile, and the change is logged.
            var rotated = ManualInflowProfile.RotateVelocityTable(profile, flowDir);
            ModLogs.AppendLine(
                new Entry(
                    new Address(TopFolder.Zero, "U"),
                    new EntryKey("boundaryField", "inlet", "profile"),
                    rotated
                ).Modify(this));
        }
    }
}
