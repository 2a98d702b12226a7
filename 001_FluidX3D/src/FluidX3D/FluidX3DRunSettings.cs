using System.Collections.Generic;

namespace FluidX3D
{
    // Repeat of FluidX3D.Core's FluidX3DAblSettings (002_FluidX3D/src/FluidX3DAbl.cs, the fuller
    // copy with GridSpacing), kept out of the build.
#if FLUIDX3D_ABL_SETTINGS_REPEAT
    /// <summary>
    /// Defaults describe a 300 x 200 x 100 domain with 5 wind speed at reference height 10 and
    /// roughness length 0.1, run for 360 simulated seconds.
    /// </summary>
    public sealed class FluidX3DAblSettings
    {
        public double Uref { get; set; } = 5.0;
        public double Zref { get; set; } = 10.0;
        public double Z0 { get; set; } = 0.1;
        public double FlowDirectionX { get; set; } = 0.0;
        public double FlowDirectionY { get; set; } = 1.0;
        public double SimSeconds { get; set; } = 360.0;
        /// <summary>
        /// At the defaults, a 10 second interval over 360 seconds gives 36 exports.
        /// </summary>
        public double ExportIntervalSeconds { get; set; } = 10.0;
        public int MemoryMb { get; set; } = 500;
        public bool Interactive { get; set; }
        public double DomainLx { get; set; } = 300.0;
        public double DomainLy { get; set; } = 200.0;
        public double DomainLz { get; set; } = 100.0;
        /// <summary>
        /// Get-only, so callers add files to this same list instead of replacing it.
        /// </summary>
        public List<string> BuildingStlFiles { get; } = new List<string>();
    }
#endif

    /// <summary>
    /// Output of the FluidX3D Run Settings component: the solver controls a FluidX3D case is
    /// written with.
    /// </summary>
    public sealed class FluidX3DRunSettings
    {
        /// <summary>GPU memory budget (MB) the lattice is sized to, or capped at with a fixed spacing.</summary>
        public int MemoryMb { get; set; } = 500;

        /// <summary>True when MemoryMb was detected from this machine's GPU; MemorySource says how.</summary>
        public bool MemoryAuto { get; set; }
        public string MemorySource { get; set; } = "";

        /// <summary>Lattice spacing (m); 0 sizes the lattice to the memory budget.</summary>
        public double GridSpacing { get; set; }
        public double SimSeconds { get; set; } = 360.0;
        public double ExportIntervalSeconds { get; set; } = 10.0;

        /// <summary>Ground plane Z (model units): the bottom of the domain.</summary>
        public double GroundZ { get; set; }

        /// <summary>FluidX3D source folder override; empty = EDDY_FLUIDX3D_SOURCE, then the default install.</summary>
        public string SourceDirectory { get; set; } = "";
        public bool Interactive { get; set; }
    }

    public sealed class FluidX3DAblPrepareResult
    {
        public string CaseRoot { get; set; }
        public string SetupPath { get; set; }
        public string DefinesPath { get; set; }
        public string ExportDirectory { get; set; }
        public string ScriptsDirectory { get; set; }
        public string CommandScriptPath { get; set; }
        public string BatchScriptPath { get; set; }
        public string LaunchScriptPath { get; set; }
        public string ReadmePath { get; set; }
    }
}
