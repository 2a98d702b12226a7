/*
 * Holds the user-facing text of the plugin's components as static string fields, and runs no logic
 * beyond initializing them. Each component gets a static class with Name, NickName, Category,
 * SubCategory and Description. Nested Input and Output classes hold one triple per socket: a
 * display name, a short nick ending in Nick, and a tooltip ending in Desc. Most fields are const,
 * so their values are copied into every caller when it compiles, and a changed const reaches
 * another assembly only after that assembly is rebuilt. The few static readonly Description fields
 * join fixed text with the result of GalsaNex.GalreDorCitations.Method, and are built when the
 * class that declares them is initialized.
 */
namespace Outdoor
{
    /// <summary>
    /// Static, so it is never instantiated. A string is found only through its path,
    /// GH_Strings.&lt;Component&gt;.Input.&lt;Member&gt; or .Output.&lt;Member&gt;. Renaming a
    /// nested class or member therefore fails the build at every use instead of failing at run
    /// time. Every socket keeps the suffix scheme X, XNick, XDesc, so a new socket should add all
    /// three members together.
    /// </summary>
    public static class GH_Strings
    {
        /// <summary>
        /// Labels for the wind-rose clustering component. Description is static readonly rather
        /// than const because its initializer calls a method, which a const initializer may not do.
        /// The other four header fields are ordinary consts.
        /// </summary>
        public static class Cluster
        {
            public const string Name = "Wind Rose Cluster";
            public const string NickName = "WindCluster";
            public const string Category = "GalreDor";
            public const string SubCategory = "01 | Pre";
            /// <summary>
            /// The fixed sentence and the string returned by GalreDorCitations.Method, given two
            /// citation members, are joined with a space. A readonly field keeps its value for the
            /// life of the process, so the citation is read once, when this class initializes.
            /// Editing the citation members changes this tooltip without touching this line.
            /// </summary>
            public static readonly string Description = "Cluster annual wind conditions into a budget of representative directions using k-means over hourly wind vectors (speed x direction): frequent, strong conditions attract the budget, and each cluster reports an observed direction/speed pair plus its frequency. Without wired speeds, clusters directions alone (unit vectors). " + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.DecoupledToolkit, GalsaNex.GalreDorCitations.AnnualComfortMapping2019);

            /// <summary>
            /// Socket texts for the clustering inputs. The component's own Input and Output classes
            /// keep members with the same name apart; Speeds, for example, exists in both with
            /// different tooltips.
            /// </summary>
            public static class Input
            {
                /// <summary>
                /// The output Wind Directions reuses the nick Dirs. The two live in different
                /// nested classes, so the C# members do not clash, but the canvas shows the same
                /// short label on both sides of the component.
                /// </summary>
                public const string Directions = "Directions";
                public const string DirectionsNick = "Dirs";
                public const string DirectionsDesc = "Wind directions in degrees (e.g. hourly values from an EPW).";

                public const string Budget = "Budget";
                public const string BudgetNick = "Budget";
                /// <summary>
                /// Budget is an upper bound ("Maximum"). With a budget of 16 and fewer distinct
                /// wind conditions than that, the text leaves room for fewer clusters than asked
                /// for.
                /// </summary>
                public const string BudgetDesc = "Maximum number of representative directions (clusters), e.g. 8 or 16.";

                public const string Speeds = "Wind Speeds";
                public const string SpeedsNick = "U";
                /// <summary>
                /// The text fixes the vector rule. An hour at 8 m/s from some bearing gives a
                /// vector eight times as long as an hour at 1 m/s from the same bearing, so strong
                /// hours pull a centroid harder. An hour at 0.4 m/s is below the 0.5 m/s calm cut
                /// and adds nothing. Without this input every hour counts as a unit vector.
                /// </summary>
                public const string SpeedsDesc = "Hourly wind speeds (m/s) paired with Directions (optional). When wired, the clustering runs over wind VECTORS (speed x direction), so speed and frequency both shape the representative set; calm hours (< 0.5 m/s) are excluded.";

                public const string Variables = "Variables";
                public const string VariablesNick = "Vars";
                /// <summary>
                /// Outputs appear only for checked entries, so an output's socket position depends
                /// on which entries are ticked. Code that reads a result by position has to account
                /// for the current selection.
                /// </summary>
                public const string VariablesDesc = "Which cluster results to expose as outputs — one socket per checked entry, always in catalog order (like Deconstruct Weather's Variables dropdown).";
            }

            /// <summary>
            /// Output texts for the clustering component. Wind Directions, Wind Speeds and
            /// Frequencies are described as index-aligned with one another, one entry per cluster.
            /// </summary>
            public static class Output
            {
                /// <summary>
                /// The per-cluster direction, kept apart from the distinct, sorted list below. Two
                /// clusters can share a centroid direction and differ only in speed.
                /// </summary>
                public const string Centroids = "Centroids";
                public const string CentroidsNick = "Centroids";
                public const string CentroidsDesc = "Representative centroid direction of each cluster.";

                public const string DistinctCentroids = "Wind Directions";
                public const string DistinctCentroidsNick = "Dirs";
                /// <summary>
                /// Worked example: cluster centroids of 350, 10 and 350 degrees become the distinct
                /// list 10, 350, with the duplicate removed and the values sorted ascending.
                /// </summary>
                public const string DistinctCentroidsDesc = "Distinct representative wind directions in degrees, sorted ascending; plug into the ABL or Uniform Flow component's Wind Directions input.";

                public const string Clusters = "Clusters";
                public const string ClustersNick = "Clusters";
                /// <summary>
                /// One branch per cluster, and each item is a point built from a direction vector,
                /// so the tree has as many branches as clusters were formed.
                /// </summary>
                public const string ClustersDesc = "Clustered direction vectors as points, one branch per cluster.";

                public const string Breaks = "Breaks";
                public const string BreaksNick = "Breaks";
                /// <summary>
                /// A separate one-dimensional classification of the raw input directions, described
                /// by its own tooltip. It does not describe the k-means clusters.
                /// </summary>
                public const string BreaksDesc = "Jenks-Fisher natural breaks of the input directions.";

                public const string Distance = "Distance";
                public const string DistanceNick = "Dist";
                /// <summary>
                /// A single total rather than a per-cluster value. Per the tooltip, a lower total
                /// means the representative set sits closer to the input vectors.
                /// </summary>
                public const string DistanceDesc = "Total clustering distance (error).";

                public const string Speeds = "Wind Speeds";
                public const string SpeedsNick = "U";
                /// <summary>
                /// The speed of the cluster's medoid hour is an observed value, not an average.
                /// Index i pairs with direction i of Wind Directions. With input speeds unwired the
                /// tooltip says this output has nothing to report.
                /// </summary>
                public const string SpeedsDesc = "Representative wind speed (m/s) per cluster — the observed speed of the cluster's medoid hour, aligned with Wind Directions; plug into the ABL component's Wind Speed input. Requires wired input speeds.";

                public const string Frequencies = "Frequencies";
                public const string FrequenciesNick = "Freq";
                /// <summary>
                /// Calm hours are left out of the denominator. With 8000 non-calm hours and 2000 of
                /// them in one cluster, that cluster reads 0.25, and all clusters together sum to
                /// 1.
                /// </summary>
                public const string FrequenciesDesc = "Fraction of (non-calm) hours in each cluster, aligned with Wind Directions — the per-direction weights for annual wind-comfort statistics. Sums to 1.";
            }
        }
        
        /// <summary>
        /// Texts for the case component, which writes and clears the wind simulation folder. Its
        /// Description is static readonly for the same reason as the cluster's: the initializer
        /// calls GalreDorCitations.Method.
        /// </summary>
        public static class GalreDorCase
        {
            public const string Name = "Outdoor Case";
            public const string NickName = "OutCase";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";
            /// <summary>
            /// Built once when this class initializes, from fixed text plus the citation string for
            /// two citation members.
            /// </summary>
            public static readonly string Description = "Create, write, and manage an GalreDor outdoor wind simulation case. " + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.DecoupledToolkit, GalsaNex.GalreDorCitations.CylindricalMeshing);
            
            /// <summary>
            /// Inputs of the case component. The Buildings and Boundary Conditions tooltips mark
            /// those two as required for Write; the General.Messages strings carry the matching
            /// error texts.
            /// </summary>
            public static class Input
            {
                public const string CaseName = "Case Name";
                public const string CaseNameNick = "Name";
                /// <summary>
                /// A blank name is replaced by a generated four-word, hyphen-joined name of the
                /// form shown. The "no spaces" rule matters because the name becomes a folder name.
                /// </summary>
                public const string CaseNameDesc = "Case folder name (no spaces). Optional — if left blank, a friendly random name is generated automatically (e.g. swift-otter-fjord-lantern).";
                
                public const string WorkingDirectory = "Working Directory";
                public const string WorkingDirectoryNick = "Dir";
                /// <summary>
                /// The %USERPROFILE% token in the default path is the Windows environment-variable
                /// syntax, so the default resolves under the current user's home folder.
                /// </summary>
                public const string WorkingDirectoryDesc = "Folder for case files and results (default: %USERPROFILE%/GalreDor/Outdoor).";
                
                public const string BoundaryCondition = "Boundary Conditions";
                public const string BoundaryConditionNick = "BC";
                /// <summary>
                /// Boundary conditions carry the wind directions, and each direction becomes one
                /// solver case. This input therefore sets how many direction cases a write
                /// produces, as the ABL and Uniform Flow direction tooltips state.
                /// </summary>
                public const string BoundaryConditionDesc = "Boundary conditions from the ABL or Uniform Flow component, carrying the wind directions (required for Write Case).";

                public const string DomainParameters = "Domain Parameters";
                public const string DomainParametersNick = "Domain";
                /// <summary>
                /// An empty input falls back to a box with automatic extents, per this text. The
                /// Box and Cylinder components both output parameters for this socket.
                /// </summary>
                public const string DomainParametersDesc = "Domain parameters from the Box Domain or Cylinder Domain component (box with auto extents when empty).";

                public const string BuildingsMesh = "Buildings";
                public const string BuildingsMeshNick = "Bldgs";
                /// <summary>
                /// Closed meshes are required. A building with an open shell has no inside to cut
                /// from the domain, which is why the tooltip asks for closed ones.
                /// </summary>
                public const string BuildingsMeshDesc = "Closed building meshes (required for Write Case).";

                public const string TreesMesh = "Trees";
                public const string TreesMeshNick = "Trees";
                /// <summary>
                /// Accepts either raw canopy meshes or Tree objects carrying porous-zone
                /// coefficients. Both forms come in through this one socket.
                /// </summary>
                public const string TreesMeshDesc = "Tree canopy meshes or Tree porous-zone objects from the Tree component (optional).";

                public const string TerrainMesh = "Terrain";
                public const string TerrainMeshNick = "Terrain";
                /// <summary>
                /// A box domain is sized only from buildings and trees, so terrain smaller than
                /// that footprint leaves part of the floor with no ground surface. The text
                /// promises a warning that states the Terrain Radius needed.
                /// </summary>
                public const string TerrainMeshDesc = "Terrain mesh (optional). It becomes the domain FLOOR. A Box domain is sized from the buildings and trees alone, so make the terrain cover its whole footprint — the component warns with the Terrain Radius it needs when it does not.";

                public const string GroundRoughness = "Ground Roughness";
                public const string GroundRoughnessNick = "GroundZ0";
                /// <summary>
                /// Worked example of the overlap rule: zone A (grass) listed before zone B (water),
                /// overlapping, gives the shared area A's z0 because the first in list order wins.
                /// The Land Cover Roughness output text describes its own rule, where the smallest
                /// polygon wins. That rule applies when the zones are built, before they reach this
                /// list.
                /// </summary>
                public const string GroundRoughnessDesc = "Ground roughness zones from the Ground Roughness or Land Cover Roughness component (optional). Each zone becomes its own ground patch with an explicit roughness length z0; floor area not covered by a zone keeps the global ABL roughness. With a Terrain, every zone becomes the terrain under its footprint (a Ground Roughness plate included), in list order — where zones overlap the first one wins, and a zone left with no terrain cell is skipped (a Remark counts them).";

                public const string Sources = "Sources";
                public const string SourcesNick = "Sources";
                /// <summary>
                /// Fields are grouped by species name. Two sources named CO solve as one field.
                /// Sources named CO and NOx add two fields, each solved on every direction case.
                /// </summary>
                public const string SourcesDesc = "Pollutant emission sources from the Pollutant Source component (optional). Each becomes a cell zone in the mesh; every species becomes a passive concentration field (kg/m3) solved alongside the wind on all direction cases. Sources sharing a Species solve as one field.";

                public const string MeshSettings = "Mesh Settings";
                public const string MeshSettingsNick = "MeshSet";
                /// <summary>
                /// A settings object produced by the Mesh Settings component. Its own tooltips list
                /// the defaults used when a value is left unset.
                /// </summary>
                public const string MeshSettingsDesc = "Mesh settings from the Mesh Settings component.";

                public const string RunSettings = "Run Settings";
                public const string RunSettingsNick = "RunSet";
                /// <summary>
                /// A settings object produced by the Run Settings component, whose inputs are
                /// described in the RunSettings class below.
                /// </summary>
                public const string RunSettingsDesc = "Run settings from the Run Settings component.";

                public const string Extras = "Extras";
                public const string ExtrasNick = "Extras";
                /// <summary>
                /// The extras are re-applied on every write. That is why they outlive a re-write,
                /// unlike the in-place Apply route that the Refinement Region and Custom Function
                /// Object texts warn a re-write undoes.
                /// </summary>
                public const string ExtrasDesc = "Optional user additions from Refinement Region and Custom Function Object components. Applied every time the case is written, so they survive a re-write. Refinement regions go into the meshing cases; function objects into the direction cases, where the solver runs.";

                public const string Engine = "Engine";
                public const string EngineNick = "Engine";
                /// <summary>
                /// The engine is recorded in the study manifest. A case reopened later keeps the
                /// engine it was solved with instead of whatever is selected at the time.
                /// </summary>
                public const string EngineDesc = "OpenFOAM execution engine stored on the study and used by Wind Run, Wind Scripts, Probe and Streamlines: BlueCFD, WSL (Windows only) or Containerized (Podman/Docker). Written into the study manifest so a reopened case keeps the engine it was solved with.";

                public const string WriteCase = "Write";
                public const string WriteCaseNick = "Write";
                /// <summary>
                /// Momentary write trigger. The Write Run Scripts tooltip depends on it, asking for
                /// the study to be written to disk first.
                /// </summary>
                public const string WriteCaseDesc = "Write the case files to the working directory.";

                public const string ClearCase = "Clear Case";
                public const string ClearCaseNick = "Clear";
                /// <summary>
                /// Deletes every file of this case in the working directory, a wider reach than
                /// Clean Case, whose modes remove only mesh or result folders.
                /// </summary>
                public const string ClearCaseDesc = "Delete all files for this case in the working directory.";
            }

            /// <summary>
            /// Outputs of the case component. The Case output is what Wind Run, Probe, Streamlines
            /// and the other post-processing texts ask for.
            /// </summary>
            public static class Output
            {
                public const string Logs = "Logs";
                public const string LogsNick = "Logs";
                public const string LogsDesc = "Case modification logs.";

                public const string WriteLogs = "Write Logs";
                public const string WriteLogsNick = "WriteLog";
                /// <summary>
                /// The same log content as Logs, in a form meant to be wired into another
                /// component's input instead of read in a panel.
                /// </summary>
                public const string WriteLogsDesc = "WriteCase logs formatted for component input.";

                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "Wind case; plug into the Wind Run and post-processing components.";

                public const string DomainBox = "Domain";
                public const string DomainBoxNick = "Domain";
                /// <summary>
                /// For a cylindrical case the resolved domain is a mesh rather than a box, so
                /// consumers of this output cannot assume box geometry.
                /// </summary>
                public const string DomainBoxDesc = "Resolved simulation domain (box, or domain mesh for cylindrical cases).";

                public const string RefinementBox = "Refinement Box";
                public const string RefinementBoxNick = "Refine";
                public const string RefinementBoxDesc = "Refinement box derived from the case.";

                public const string Buildings = "Buildings";
                public const string BuildingsNick = "Bldgs";
                public const string BuildingsDesc = "Building meshes from the case.";
            }

        }
        
        /// <summary>
        /// Texts for the cylindrical domain. Sizes of -1 mean automatic. A single mesh serves every
        /// direction because the side faces switch between inlet and outlet per direction.
        /// </summary>
        public static class CylinderDomain
        {
            public const string Name = "Cylinder Domain";
            public const string NickName = "CylDomain";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";
            /// <summary>
            /// The 3% limit is a ratio of frontal area to the domain's cross-section. For example,
            /// a 60 m wide, 50 m tall facade (3000 m²) needs a cross-section of at least 100000 m²
            /// to stay at or under 3%. The citation string is appended when the class initializes.
            /// </summary>
            public static readonly string Description = "Define a cylindrical simulation domain for GalreDor. One cylindrical mesh serves all wind directions; the cylinder side faces switch between inlet and outlet per direction. The auto radius targets the 3% frontal-blockage limit of ASCE/SEI CWE Prestandard AC 6-8b, which the case component verifies. Model surrounding buildings within ~240 m of the study area (ASCE 49 proximity guidance) before trusting results near the context edge. " + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.CylindricalMeshing, GalsaNex.GalreDorCitations.StreamliningMeshing2018);
            
            /// <summary>
            /// Inputs of the cylinder domain. Three of them use -1 as an "automatic" sentinel, so a
            /// negative value is a mode switch here, not a size.
            /// </summary>
            public static class Input
            {
                public const string CoreCellSize = "Core Cell Size";
                public const string CoreCellSizeNick = "Cell";
                /// <summary>
                /// Sets the core block size, and with it the block layout. Core Divisions refines
                /// inside these blocks without moving them.
                /// </summary>
                public const string CoreCellSizeDesc = "Cell size of the inner core blocks in meters. Default: 25.";
                
                public const string InnerCoreSize = "Inner Core Size";
                public const string InnerCoreSizeNick = "Inner";
                /// <summary>
                /// A half-size: a value of 100 gives a 200 m square core. A value of -1 sizes it
                /// from the building footprint.
                /// </summary>
                public const string InnerCoreSizeDesc = "Half-size of the square inner core in meters. -1 = auto from the building footprint.";
                
                public const string OuterRadius = "Outer Radius";
                public const string OuterRadiusNick = "Radius";
                public const string OuterRadiusDesc = "Outer radius of the cylindrical domain in meters. -1 = auto from the building height.";

                public const string Height = "Height";
                public const string HeightNick = "Height";
                /// <summary>
                /// With -1 the height is derived from the building height, in the same way as Outer
                /// Radius.
                /// </summary>
                public const string HeightDesc = "Height of the cylindrical domain in meters. -1 = auto from the building height.";
                
                public const string RadialMultiplier = "Radial Multiplier";
                public const string RadialMultiplierNick = "RadMult";
                /// <summary>
                /// Growth factor from core to perimeter. At the default of 2, cells double in size
                /// across that span.
                /// </summary>
                public const string RadialMultiplierDesc = "Cell growth factor from the core toward the perimeter. Default: 2.";

                public const string CoreDivisions = "Core Divisions";
                public const string CoreDivisionsNick = "Divs";
                /// <summary>
                /// Worked example: a 25 m core cell size with 2 divisions keeps 25 m blocks and
                /// splits each one into two cells per side, for 12.5 m cells. The preview grid
                /// shows the finer cells.
                /// </summary>
                public const string CoreDivisionsDesc = "Cells per core block (and per perimeter segment, tangentially). Refines the core without changing the block layout that Core Cell Size sets; the preview core grid densifies to match. Default: 1.";

                public const string RefinementBoxExtension = "Refinement Box Extension";
                public const string RefinementBoxExtensionNick = "Refine";
                /// <summary>
                /// The automatic padding is 27.5% of the building footprint. A footprint 200 m
                /// across gives 55 m of padding. This is the same rule and wording as the Box
                /// Domain input of the same name.
                /// </summary>
                public const string RefinementBoxExtensionDesc = "Padding of the refinement box around the geometry (m). -1 = auto: 27.5% of the building footprint.";
                
                public const string RadialGrading = "Radial Grading";
                public const string RadialGradingNick = "Grade";
                /// <summary>
                /// A ratio of outer to inner cell size across the ring. At the default of 7, a 5 m
                /// inner cell grows to about 35 m at the outer boundary. At 1, the ring is uniform.
                /// </summary>
                public const string RadialGradingDesc = "Far-field cell coarsening across the perimeter ring (outer cell size / inner cell size). 1 = uniform; >1 keeps fine cells at the buildings but grows the outer cells. The default 7 coarsens the far field aggressively (far fewer cells downwind); lower it (1-3) for a gentler, more uniform ring. Default: 7."; 
                
                public const string CoreRoundness = "Core Roundness";
                public const string CoreRoundnessNick = "Round";
                /// <summary>
                /// Valid from 0 (square) to 1 (circle). The default of 0.65 is stated as the
                /// measured optimum for maximum non-orthogonality.
                /// </summary>
                public const string CoreRoundnessDesc = "Rounds the O-grid inner core from a square (0) toward a circle (1). Higher values even out the radial gap to the outer boundary, cutting the corner non-orthogonality of the square core. 0 keeps the classic square core. 0.65 is the checkMesh-sweep optimum (lowest max non-orthogonality across mesh resolutions; skewness stays well within limits). Default: 0.65.";
                
                public const string VerticalGrading = "Vertical Grading";
                public const string VerticalGradingNick = "GradeZ";
                /// <summary>
                /// A ratio of top to bottom cell size. At the default of 35, a 1 m ground cell
                /// grows to 35 m at the top, which concentrates cells near the ground.
                /// </summary>
                public const string VerticalGradingDesc = "Vertical cell expansion ratio (top cell size / bottom cell size). 1 = uniform; >1 keeps fine cells near the ground and coarsens aloft (typical for an ABL). A checkMesh sweep showed non-orthogonality/skewness are unaffected by this; the only cost is background aspect ratio. The default 35 strongly refines the near-ground layer; ease it down if convergence struggles. Default: 35.";
            }

            public static class Output
            {
                public const string DomainParameters = "Domain Parameters";
                public const string DomainParametersNick = "Domain";
                /// <summary>
                /// Entries of -1 are passed through unresolved. The automatic sizes are computed
                /// later from the building geometry, so this output alone does not give final
                /// dimensions.
                /// </summary>
                public const string DomainParametersDesc = "Cylindrical domain parameters (-1 entries mean auto-sized from the building geometry); plug into the wind case Domain input.";
            }

        }
        
        /// <summary>
        /// Texts for the tree porous-zone component. Its Description is static readonly because it
        /// appends the citation string.
        /// </summary>
        public static class Trees
        {
            public const string Name = "Tree";
            public const string NickName = "Tree";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";
            public static readonly string Description = "Represents a tree as a porous zone for wind blocking (Darcy-Forchheimer). Feed into the wind case component. " + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.DecoupledToolkit);
            
            public static class Input
            {
                public const string Geometry = "Geometry";
                public const string GeometryNick = "Geo";
                public const string GeometryDesc = "Tree/vegetation geometry (one per tree for correct sizing).";
                
                public const string Type = "Type";
                public const string TypeNick = "Type";
                /// <summary>
                /// Three accepted forms of wired text: a class keyword, a species label, or two
                /// lines of coefficient triples (B on one, A on the other). A wired LAI overrides
                /// whichever form is used.
                /// </summary>
                public const string TypeDesc = "Crown density class (sets the Darcy-Forchheimer coefficients): Coarse, Medium or Dense — or a species from the shared vegetation library (same LAD and foliage Cd the Outdoor+ Vegetation Region and LBM engines use for that label, so one pick models the same tree in every engine). Wired text still works — the class keywords, a species label, or custom B and A coefficient triples on two lines. A wired LAI wins over the class.";
                
                public const string LAI = "LAI";
                public const string LAINick = "LAI";
                /// <summary>
                /// LAI wins over Type when wired. An LAI of 4 with Type set to Dense is therefore
                /// taken as LAI 4, not as the dense class.
                /// </summary>
                public const string LAIDesc = "Leaf Area Index. Typical: 2 (sparse) to 6 (dense). Wins over Type when wired.";
            }

            public static class Output
            {
                public const string Tree = "Trees";
                public const string TreeNick = "Trees";
                public const string TreeDesc = "Tree porous-zone object; plug into the wind case Trees input.";
            }

        }

        /// <summary>
        /// Texts for the VAF component. VAF is local speed divided by reference speed: 3 m/s at a
        /// probe under a 5 m/s reference gives 0.6. The Description is static readonly for its
        /// citation string.
        /// </summary>
        public static class WindFactors
        {
            public const string Name = "Velocity Amplification Factors (VAF)";
            public const string NickName = "VAF";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";
            public static readonly string Description = "Compute Velocity Amplification Factors (VAF) and annual wind speed at probes from CFD or ML wind-prediction results and EPW weather data. VAF (the term used in the wind-engineering literature for what GalreDor historically called \"wind factors\") is the local wind speed normalized by the reference speed. " + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.DecoupledToolkit, GalsaNex.GalreDorCitations.AnnualComfortMapping2019);

            /// <summary>
            /// Inputs of the VAF component. Wind Velocity branches are per simulated direction, and
            /// the TKE input copies that branch layout.
            /// </summary>
            public static class Input
            {
                public const string BoundaryConditions = "Boundary Conditions";
                public const string BoundaryConditionsNick = "BC";
                public const string BoundaryConditionsDesc = "OutdoorBoundaryConditions object from the ABL or Uniform Flow component.";
                
                public const string WindVelocity = "Wind Velocity";
                public const string WindVelocityNick = "U";
                /// <summary>
                /// Either vectors or scalars are accepted. Vectors are from CFD probing; scalars
                /// are already speeds from the predictor. Both end in the same annual field per
                /// this text.
                /// </summary>
                public const string WindVelocityDesc = "DataTree {direction}[probe] of velocity vectors from the CFD probe results, OR of scalar wind speeds (m/s) from the Wind Predictor's Values output — either engine feeds the same annual wind field.";
                
                public const string Epw = "EPW";
                public const string EpwNick = "EPW";
                public const string EpwDesc = "Path to the EPW weather file.";
                
                public const string ProbeHeight = "Probe Height";
                public const string ProbeHeightNick = "Height";
                public const string ProbeHeightDesc = "Probing/pedestrian height in meters.";
                
                public const string Interpolate = "Interpolate";
                public const string InterpolateNick = "Interp";
                /// <summary>
                /// Example with directions simulated at 0, 90, 180 and 270: an hour from 30° snaps
                /// to 0° under Nearest, while Interpolate blends 0° and 90°, the two that bracket
                /// it, with 0° weighing more because it is nearer. A legacy wired True maps to
                /// Interpolate and False to Nearest.
                /// </summary>
                public const string InterpolateDesc = "How each weather hour's direction is mapped onto the simulated directions — for any number of them. Interpolate blends the two BRACKETING directions by angular proximity; Nearest snaps to the closest simulated direction. A wired boolean from an older document still works: True means Interpolate, False means Nearest.";

                public const string FactorMode = "Factors";
                public const string FactorModeNick = "Factors";
                /// <summary>
                /// Annual mode gives 8760 branches, one per hour of a 365-day year (365 × 24). It
                /// needs the EPW and is built only while the output is wired, so it costs nothing
                /// when unused.
                /// </summary>
                public const string FactorModeDesc = "What the Velocity Amplification Factors output carries. Annual (per hour) — the default: {hour}(probes), 8760 branches, each hour's factor resolved from the EPW's wind direction through the Interpolate setting; needs the EPW and is built only while the output is wired (prefer the one-item Annual VAF output into Deconstruct Wind). Spatial (per direction): {direction}(probes), one branch per simulated direction.";

                public const string Tke = "TKE";
                public const string TkeNick = "k";
                /// <summary>
                /// Worked example of the gust formula: U = 5 m/s, k = 1.5 m²/s² and g = 3.5 give
                /// √(2·1.5/3) = 1, so the gust is 8.5 m/s. Per hour, k is scaled by the speed ratio
                /// squared: an EPW hour at twice the reference speed multiplies k by 4.
                /// </summary>
                public const string TkeDesc = "Optional turbulent kinetic energy k (m²/s²) at the probes, one branch per simulated direction like Wind Velocity (the probe's k field). With the EPW it yields the Gust Speed output: U + g·√(2k/3), the Gust Equivalent Mean the ML predictor uses, scaled per hour by (EPW speed / reference speed)². Needed by gust-referenced criteria such as Wellington's 20 m/s safety class.";
                
                public const string PeakFactor = "Peak Factor";
                public const string PeakFactorNick = "g";
                /// <summary>
                /// The peak factor multiplies σ_u in the gust formula. Going from 3.0 to 3.5 raises
                /// the gust by 0.5·σ_u at every hour and probe.
                /// </summary>
                public const string PeakFactorDesc = "Gust peak factor g in U_gust = U + g·σ_u. 3.5 is the 3-second gust used by the Lawson family and Wellington; 3.0 is common for NEN 8100 / Davenport.";
                
                public const string Points = "Points";
                public const string PointsNick = "P";
                /// <summary>
                /// Points are stored inside the Wind Speed object. That is why Pedestrian Wind
                /// Comfort's Mesh output tooltip asks for them to be wired here.
                /// </summary>
                public const string PointsDesc = "Optional probe points in the same order as the Wind Velocity tree's branches. Embedded into the Wind Speed output so downstream components — the Pedestrian Wind Comfort mesh — know where each series lives without extra wiring.";

                public const string WindConditions = "Wind Conditions";
                public const string WindConditionsNick = "WC";
                /// <summary>
                /// Keeps the annual field on the same terrain basis as the inlet. If the inlet
                /// speeds were scaled by 0.54, the EPW hourly speeds are scaled by 0.54 too.
                /// </summary>
                public const string WindConditionsDesc = "Optional Wind Conditions record (from the Wind Conditions component). When it carries a station-to-site transfer, the EPW's hourly speeds are scaled by the SAME factor the inlet speeds were, so the annual field is consistent with the CFD reference. Without it the EPW speeds are used as recorded at the station.";
            }

            /// <summary>
            /// Outputs of the VAF component. Wind Speed and Annual VAF are single objects, while
            /// the VAF output is a data tree.
            /// </summary>
            public static class Output
            {
                public const string WindSpeed = "Wind Speed";
                public const string WindSpeedNick = "Wind";
                /// <summary>
                /// One object per run rather than a tree. A few thousand probes × 8760 hours is
                /// tens of millions of values, too many to pass as canvas items.
                /// </summary>
                public const string WindSpeedDesc = "Annual wind field object (every point's 8760-hour wind-speed series) for the Pedestrian Wind Comfort component. A single object rather than a data tree, so a few thousand probes stay fast.";

                public const string SpatialFactors = "Velocity Amplification Factors";
                public const string SpatialFactorsNick = "VAF";
                public const string SpatialFactorsDesc = "Velocity Amplification Factors (VAF) — local wind speed normalized by the reference (undisturbed) speed. Indexing follows the Factors setting: {direction}(probes) per simulated direction (default), or {hour}(probes) across all 8760 weather hours when Factors is set to Annual.";

                public const string GustSpeed = "Gust Speed";
                public const string GustSpeedNick = "Gust";
                /// <summary>
                /// Stays empty unless both TKE and the EPW are connected. Downstream
                /// gust-referenced classes then fall back to mean × Gust Factor, as the Pedestrian
                /// Wind Comfort tooltip describes.
                /// </summary>
                public const string GustSpeedDesc = "Annual 3-second gust field (probes × 8760, m/s) from the TKE input: U + g·√(2k/3). Wire it into Pedestrian Wind Comfort's Gust Speed input for a gust-referenced criterion (Wellington WIND-S1). Empty until TKE and the EPW are connected.";

                public const string AnnualFactors = "Annual VAF";
                public const string AnnualFactorsNick = "AVAF";
                /// <summary>
                /// Size example: 1000 probes × 8760 hours is 8.76 million values, held in one
                /// object here. The tree output spreads the same numbers across canvas items.
                /// </summary>
                public const string AnnualFactorsDesc = "The direction-mapped Velocity Amplification Factor at every probe for every weather hour, carried as ONE object (probes × 8760, dimensionless) — wire it into Deconstruct Wind for statistics, a colored mesh and per-hour values. Needs the EPW; empty until it is connected. This is the fast path: the tree output above materializes the same numbers as millions of items on the canvas.";
            }
        }

        /// <summary>
        /// Texts for the ONNX model downloader. The Description contains \n escapes, so the tooltip
        /// breaks into lines, and it is static readonly for its citation string.
        /// </summary>
        public static class MLModel
        {
            public const string Name = "ML Model";
            public const string NickName = "MLModel";
            public const string Category = "GalreDor";
            public const string SubCategory = "11 | ML";
            public static readonly string Description = "Download an ONNX wind-prediction model from HuggingFace for the Wind Predictor component.\nYel 2.0 is public; Esen 1.0 and Poyraz 1.0 need a HuggingFace token.\nAll are 8-channel Wind Predictor models. (Yel 1.0 is a different architecture — the GAN image model the hosted Wind Predictor (Cloud) component runs via its API — and cannot be loaded here.)\nModels cache in ~/GalreDor/Models/ and are reused on subsequent runs (a model already downloaded to the old ~/SUS_LAB/ folder is moved over, not re-fetched).\n" + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.PhysicsInformedGan);

            public static class Input
            {
                public const string Run = "Run";
                public const string RunNick = "Run";
                /// <summary>
                /// Nothing is validated or fetched until this is true. A model already in the local
                /// cache is reused, per the Description.
                /// </summary>
                public const string RunDesc = "Set to True to validate the token and download the model if needed.";

                public const string Model = "Model";
                public const string ModelNick = "Model";
                public const string ModelDesc = "Select the ONNX model to download.";

                public const string HfToken = "HF Token";
                public const string HfTokenNick = "HFToken";
                /// <summary>
                /// One input takes two forms: a literal token (recognized by its hf_ prefix) or a
                /// path to a .txt file holding one. Public models need neither.
                /// </summary>
                public const string HfTokenDesc = "HuggingFace access token (starts with hf_) or a file path to a .txt file containing the token. Required for private models (Esen, Poyraz). Not required for public models (Yel).";
            }

            public static class Output
            {
                public const string Status = "Status";
                public const string StatusNick = "Status";
                public const string StatusDesc = "Human-readable status / diagnostic message.";

                public const string FilePath = "File Path";
                public const string FilePathNick = "FilePath";
                /// <summary>
                /// Null on failure rather than an empty string, so a downstream component can tell
                /// "no model" from a path.
                /// </summary>
                public const string FilePathDesc = "Full path to the cached ONNX model file, or null on failure.";

                public const string Progress = "Progress";
                public const string ProgressNick = "Progress";
                /// <summary>
                /// A percentage from 0 to 100. Meshing Progress reports a fraction from 0 to 1
                /// instead, so the two progress outputs use different scales.
                /// </summary>
                public const string ProgressDesc = "Download progress percentage (0–100).";
            }
        }

        /// <summary>
        /// Texts for the hosted-model predictor. The \n escapes split the Description into tooltip
        /// lines, and the citation string is appended when the class initializes.
        /// </summary>
        public static class WindPredictorCloud
        {
            public const string Name = "Wind Predictor (Cloud)";
            public const string NickName = "WindPredCloud";
            public const string Category = "GalreDor";
            public const string SubCategory = "11 | ML";
            public static readonly string Description = "Predict a pedestrian wind-speed field from buildings without running CFD, using the\nhosted GalreDor model (Yel 1.0, a 512x512 image GAN). Rasterizes the buildings and the\nanalysis plane into the model's input image, sends it to the API, and returns the\npredicted wind speeds plus a colored result mesh.\nRuns on GalreDor's server: needs internet, no GPU and no model download, and the free\nserver may need a minute to wake up. For a local GPU run over arbitrary points and\nmultiple wind directions, use Wind Predictor with a model from ML Model instead.\nML screening prediction, not CFD: use it to compare options, then confirm anything that matters with a Wind Study (planning authorities do not accept surrogate results).\n" + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.GanSurrogate);

            public static class Input
            {
                public const string Buildings = "Buildings";
                public const string BuildingsNick = "B";
                public const string BuildingsDesc = "Building meshes.";

                public const string AnalysisPlane = "Analysis Plane";
                public const string AnalysisPlaneNick = "Pl";
                /// <summary>
                /// The default is a 512x512 box around the buildings, matching the 512x512 image
                /// size in the Description.
                /// </summary>
                public const string AnalysisPlaneDesc = "Square analysis plane (defaults to a 512x512 box around the buildings).";

                public const string WindDirection = "Wind Direction";
                public const string WindDirectionNick = "Dir";
                /// <summary>
                /// Degrees with 0 = north, increasing clockwise. 90 is therefore east.
                /// </summary>
                public const string WindDirectionDesc = "Wind direction in degrees (0=N, clockwise).";

                public const string ApiUrl = "API URL";
                public const string ApiUrlNick = "URL";
                public const string ApiUrlDesc = "Prediction API base URL.";

                public const string VoxelSize = "Voxel Size";
                public const string VoxelSizeNick = "V";
                public const string VoxelSizeDesc = "Geometry rasterization voxel size (m).";

                public const string ColorSize = "Color Size";
                public const string ColorSizeNick = "CS";
                public const string ColorSizeDesc = "Result-mesh pixel size for coloring.";

                public const string ColorMap = "Color Map";
                public const string ColorMapNick = "CM";
                public const string ColorMapDesc = "Color map: Viridis, Turbo, or Inferno.";

                public const string Run = "Run";
                public const string RunNick = "Run";
                /// <summary>
                /// Momentary and reset when the result arrives. The local Wind Predictor's Run is
                /// instead a sticky toggle.
                /// </summary>
                public const string RunDesc = "Run the prediction. Momentary - resets when the result arrives.";
            }

            public static class Output
            {
                public const string WindSpeed = "Wind Speed";
                public const string WindSpeedNick = "U";
                public const string WindSpeedDesc = "Predicted pedestrian wind speeds.";

                public const string ResultMesh = "Result Mesh";
                public const string ResultMeshNick = "M";
                public const string ResultMeshDesc = "Colored wind-speed result mesh.";
            }
        }

        /// <summary>
        /// Texts for the local ONNX predictor. The \n escapes give the Description one line per
        /// topic: features, channel counts and screening caveat.
        /// </summary>
        public static class WindPredictor
        {
            public const string Name = "Wind Predictor";
            public const string NickName = "WindPredict";
            public const string Category = "GalreDor";
            public const string SubCategory = "11 | ML";
            /// <summary>
            /// The 1-, 2- and 4-channel model outputs decide which results exist: Values (Roof) is
            /// empty except with a 4-channel model, and Roof Level applies only then.
            /// </summary>
            public static readonly string Description = "Run ONNX wind-field prediction end-to-end.\nComputes SDF, building height, Zrelative, U/Uref, direction features from geometry,\nassembles the 8-channel input tensor, runs ONNX inference, and outputs predicted wind speeds.\nSupports legacy 1ch (U), 2ch (U + k) and new 4ch (U + k + Uroof + kroof) models.\nML screening prediction, not CFD: use it to compare options, then confirm anything that matters with a Wind Study (planning authorities do not accept surrogate results). Check a result with Prediction Confidence and Verify Prediction.\n" + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.PhysicsInformedGan);

            public static class Input
            {
                public const string Points = "Points";
                public const string PointsNick = "Points";
                /// <summary>
                /// Z must be absolute elevation, not height above ground. A point 1.8 m above
                /// ground that stands at 12 m elevation is entered with Z = 13.8.
                /// </summary>
                public const string PointsDesc = "List of 3D points. Each point's Z must be absolute elevation (m).";

                public const string Buildings = "Buildings";
                public const string BuildingsNick = "Buildings";
                public const string BuildingsDesc = "List of Brep or Mesh objects representing buildings.";

                public const string Model = "Model";
                public const string ModelNick = "Model";
                public const string ModelDesc = "Full file path to the ONNX model. Connect the FilePath output from the ML Model component.";

                public const string BoundaryConditions = "Boundary Conditions";
                public const string BoundaryConditionsNick = "BC";
                /// <summary>
                /// Uref, zRef, z0, wind directions and the EPW path are all taken from this one
                /// object, so the predictor needs no separate wiring for them.
                /// </summary>
                public const string BoundaryConditionsDesc = "Boundary conditions from the ABL or Uniform Flow component. Uref, zRef, z0, wind directions, and EPW path are extracted automatically.";

                public const string PedestrianLevel = "Pedestrian Level";
                public const string PedestrianLevelNick = "PedLevel";
                /// <summary>
                /// Default 1.8 m. Run Settings' Pedestrian Height defaults to 1.75 m and Open In
                /// ParaView evaluates comfort at 1.5 m. Each is its own text, so changing one
                /// changes none of the others.
                /// </summary>
                public const string PedestrianLevelDesc = "Pedestrian mount height (m). Default = 1.8";

                public const string FilterMargin = "Filter Margin";
                public const string FilterMarginNick = "FiltMargin";
                /// <summary>
                /// Default 100 m is masked inward from every edge. A 512 m square plane keeps a
                /// central 312 m square.
                /// </summary>
                public const string FilterMarginDesc = "Margin (in meters) to mask out from the outer perimeter of the prediction plane due to unstable boundary effects. Default = 100.0";
                
                public const string Palette = "Palette";
                public const string PaletteNick = "Palette";
                public const string PaletteDesc = "Color palette for visualization.";

                public const string LegendDomain = "Legend Domain";
                public const string LegendDomainNick = "Domain";
                /// <summary>
                /// Given as [min, max]. An empty input makes the color scale follow the data, so
                /// the colors of two runs are only comparable with a fixed domain.
                /// </summary>
                public const string LegendDomainDesc = "Optional custom domain [min, max] to lock the color bounds. If empty, the colors scale dynamically to the data.";

                public const string Interpolate = "Interpolate";
                public const string InterpolateNick = "Interp";
                public const string InterpolateDesc = "Visualization style. Flat (pixelated) vs Smooth (interpolated colors).";

                public const string Field = "Field";
                public const string FieldNick = "Field";
                public const string FieldDesc = "Field to visualize. Affects M, LM, LP, LV outputs.";

                public const string Level = "Level";
                public const string LevelNick = "Level";
                public const string LevelDesc = "Visualization level. Roof Level only applies when a 4-channel model is loaded.";

                public const string SelectionPoints = "Selection Points";
                public const string SelectionPointsNick = "SelectPts";
                /// <summary>
                /// The model still runs on every input point. With 500 Points and 3 Selection
                /// Points, inference covers 500, and each of the 3 outputs takes the value of its
                /// nearest input point, in selection order.
                /// </summary>
                public const string SelectionPointsDesc = "Optional locations to output. The model still runs on all input Points; each selection receives the result of its nearest input sensor, in selection order.";

                public const string Radius = "Radius";
                public const string RadiusNick = "Radius";
                public const string RadiusDesc = "Marker size (m): circle radius or square half-width.";

                public const string LegendScale = "Legend Scale";
                public const string LegendScaleNick = "LegScale";
                public const string LegendScaleDesc = "Uniform scale factor for the legend bar and label spacing.";

                public const string MeshType = "Mesh Type";
                public const string MeshTypeNick = "MeshType";
                public const string MeshTypeDesc = "Prediction marker topology. Square uses one quad per point and is fastest; Circle uses a 16-sided n-gon.";

                public const string Run = "Run";
                public const string RunNick = "Run";
                /// <summary>
                /// Sticky: while on, every input change re-runs inference. While off, the last
                /// result stays on the outputs, so rewiring costs no solve.
                /// </summary>
                public const string RunDesc = "Sticky on/off switch for the prediction (a toggle, not a momentary button). On: every input change re-runs inference. Off: inference is skipped and the last result stays on the outputs, so the canvas can be rewired without paying for a solve. A wired boolean works the same as the inline switch.";
            }

            public static class Output
            {
                public const string X = "X";
                public const string XNick = "X";
                public const string XDesc = "X coordinate (m) of each valid input point.";

                public const string Y = "Y";
                public const string YNick = "Y";
                public const string YDesc = "Y coordinate (m) of each valid input point.";

                public const string Values = "Values";
                public const string ValuesNick = "V";
                /// <summary>
                /// One branch per wind direction. The unit is m/s or m²/s², depending on the Field
                /// input.
                /// </summary>
                public const string ValuesDesc = "Predicted field values at each valid input point. Outputs wind speed (m/s) or turbulent kinetic energy (m²/s²) depending on the Field input. Branches represent different wind directions.";

                public const string GridMesh = "Grid Mesh";
                public const string GridMeshNick = "M";
                public const string GridMeshDesc = "A fast-rendering contiguous coloured preview mesh of the predictions.";

                public const string LegendMesh = "Legend Mesh";
                public const string LegendMeshNick = "LM";
                public const string LegendMeshDesc = "A colored mesh strip acting as a visual legend.";

                public const string LegendPoints = "Legend Points";
                public const string LegendPointsNick = "LP";
                /// <summary>
                /// Declared Generic to prevent a red-cross preview, per this text. A point type
                /// would try to draw these.
                /// </summary>
                public const string LegendPointsDesc = "Locations for the legend text in the 3D viewport (Generic type to prevent red cross preview).";

                public const string LegendValues = "Legend Values";
                public const string LegendValuesNick = "LV";
                public const string LegendValuesDesc = "Text values corresponding to the generated legend.";

                public const string BoundaryConditions = "Boundary Conditions";
                public const string BoundaryConditionsNick = "BC";
                public const string BoundaryConditionsDesc = "Automated simulation boundary conditions metadata.";

                public const string ValuesRoof = "Values (Roof)";
                public const string ValuesRoofNick = "Vroof";
                /// <summary>
                /// Aligned with Values, one branch per direction, and empty except with a 4-channel
                /// model.
                /// </summary>
                public const string ValuesRoofDesc = "Predicted roof-level field values at each valid input point. Outputs wind speed or TKE depending on the Field input. Branches represent different wind directions. Empty unless a 4-channel model is used.";
            }
        }

        /// <summary>
        /// Texts for the ML comfort component. Its inputs mirror the predictor's outputs: wind
        /// speeds, TKE and roof-level trees.
        /// </summary>
        public static class WindComfortPredictor
        {
            public const string Name = "Wind Comfort Predictor (ML)";
            public const string NickName = "WindComfortML";
            public const string Category = "GalreDor";
            public const string SubCategory = "11 | ML";
            public static readonly string Description = "Calculate Pedestrian Wind Comfort using predicted wind fields from the ONNX model. ML screening prediction, not CFD: use it to compare options, then confirm anything that matters with a Wind Study (planning authorities do not accept surrogate results). " + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.PhysicsInformedGan);

            public static class Input
            {
                public const string Points = "Points";
                public const string PointsNick = "Pts";
                public const string PointsDesc = "Analysis points for mesh visualization.";
                
                public const string WindSpeeds = "Wind Speeds";
                public const string WindSpeedsNick = "U";
                public const string WindSpeedsDesc = "Predicted wind speeds (m/s) as a DataTree from WindPredictor.";

                public const string EpwPath = "EPW Path";
                public const string EpwPathNick = "EPW";
                public const string EpwPathDesc = "Path to the .epw weather file.";

                public const string ZRef = "Reference Height";
                public const string ZRefNick = "zRef";
                /// <summary>
                /// Default 10 m. When Boundary Conditions is wired, the BC tooltip says zRef, z0
                /// and Uref come from it instead.
                /// </summary>
                public const string ZRefDesc = "Reference height for the simulations (m). Default = 10.0";

                public const string Z0 = "Roughness Length (z0)";
                public const string Z0Nick = "z0";
                public const string Z0Desc = "Roughness length (m). Default = 1.0";

                public const string Metric = "Metric";
                public const string MetricNick = "Metric";
                public const string MetricDesc = "Comfort metric to use.";

                public const string Interpolate = "Interpolate";
                public const string InterpolateNick = "Interp";
                public const string InterpolateDesc = "Interpolate between wind directions. Default = true";

                public const string FastMode = "Fast Mode (MoM)";
                public const string FastModeNick = "Fast";
                /// <summary>
                /// Method of Moments replaces a full Weibull fit when fast mode is on, which is the
                /// default.
                /// </summary>
                public const string FastModeDesc = "Use Method of Moments for ultra-fast Weibull estimation. Default = true";

                public const string BoundaryConditions = "Boundary Conditions";
                public const string BoundaryConditionsNick = "BC";
                public const string BoundaryConditionsDesc = "Optional simulation metadata to automate zRef, z0, and Uref (sim).";

                public const string Tke = "TKE";
                public const string TkeNick = "k";
                /// <summary>
                /// The GEM formula matches the VAF gust. Here the peak factor g is chosen per
                /// metric rather than entered.
                /// </summary>
                public const string TkeDesc = "Turbulent kinetic energy (m²/s²) as a DataTree from WindPredictor. When provided, GEM (Gust Equivalent Mean) is used: GEM = U + g × √(2k/3). Peak factor g is auto-set per metric.";
                
                public const string WindSpeedsRoof = "Wind Speeds (Roof)";
                public const string WindSpeedsRoofNick = "Wroof";
                public const string WindSpeedsRoofDesc = "Optional roof-level wind speeds (m/s) DataTree.";

                public const string TkeRoof = "TKE (Roof)";
                public const string TkeRoofNick = "kroof";
                public const string TkeRoofDesc = "Optional roof-level TKE (m²/s²) DataTree.";

                public const string Buildings = "Buildings";
                public const string BuildingsNick = "Buildings";
                /// <summary>
                /// Needed only to lift roof-level comfort meshes to roof height. Ground-level
                /// results do not use it.
                /// </summary>
                public const string BuildingsDesc = "Optional list of Brep or Mesh objects representing buildings. Needed to elevate roof-level comfort meshes to correct heights.";
            }

            /// <summary>
            /// Outputs of the ML comfort component. Each ground-level output (rank, letter,
            /// description) has a (Roof) twin.
            /// </summary>
            public static class Output
            {
                public const string ComfortRank = "Comfort Rank";
                public const string ComfortRankNick = "Rank";
                public const string ComfortRankDesc = "Wind comfort rank (integer).";

                public const string ClassLetter = "Class Letter";
                public const string ClassLetterNick = "Letter";
                public const string ClassLetterDesc = "Wind comfort class letter (e.g., A, B, C).";

                public const string Class = "Class";
                public const string ClassNick = "Class";
                public const string ClassDesc = "Wind comfort class description.";

                public const string ComfortMesh = "Comfort Mesh";
                public const string ComfortMeshNick = "M";
                public const string ComfortMeshDesc = "Colored mesh representing comfort levels.";

                public const string LegendMesh = "Legend Mesh";
                public const string LegendMeshNick = "LM";
                public const string LegendMeshDesc = "Legend mesh for comfort categories.";

                public const string LegendPoints = "Legend Points";
                public const string LegendPointsNick = "LP";
                public const string LegendPointsDesc = "Label points for the legend letters.";

                public const string LegendLetters = "Legend Letters";
                public const string LegendLettersNick = "LV";
                /// <summary>
                /// Letters run from A to S. The Pedestrian Wind Comfort tooltip names S as the
                /// unsafe class.
                /// </summary>
                public const string LegendLettersDesc = "Letters (A-S) for the legend.";

                public const string MetricName = "Metric Name";
                public const string MetricNameNick = "MetricName";
                public const string MetricNameDesc = "The name of the currently active comfort/safety standard.";

                public const string CategoryExplanations = "Category Explanations";
                public const string CategoryExplanationsNick = "Explanations";
                public const string CategoryExplanationsDesc = "Detailed descriptions for each class (e.g., A: Sitting Long).";

                public const string ComfortRankRoof = "Comfort Rank (Roof)";
                public const string ComfortRankRoofNick = "RankRoof";
                public const string ComfortRankRoofDesc = "Wind comfort rank (integer) for roof level.";

                public const string ClassLetterRoof = "Class Letter (Roof)";
                public const string ClassLetterRoofNick = "LetterRoof";
                public const string ClassLetterRoofDesc = "Wind comfort class letter for roof level.";

                public const string ClassRoof = "Class (Roof)";
                public const string ClassRoofNick = "ClassRoof";
                public const string ClassRoofDesc = "Wind comfort class description for roof level.";
            }
        }

        /// <summary>
        /// Texts for the facade-Cp export to the airflow network model. The Description is static
        /// readonly for its citation string.
        /// </summary>
        public static class AirflowNetworkCp
        {
            public const string Name = "Airflow Network Cp";
            public const string NickName = "AfnCp";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";
            public static readonly string Description = "Export probed facade pressure coefficients into the EnergyPlus AirflowNetwork as an .idf snippet: WindPressureCoefficientArray (the simulated directions), per-node WindPressureCoefficientValues and ExternalNode objects, ready to paste/merge into a Ladybug Tools (or hand-built) AirflowNetwork model. Enable Pressure Coefficient in Run Settings, probe the Cp field at facade points, and wire the probe tree here. " + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.FacadeCp, GalsaNex.GalreDorCitations.FacadeCp2018);

            public static class Input
            {
                public const string CpValues = "Cp Values";
                public const string CpValuesNick = "Cp";
                /// <summary>
                /// Branch i of Cp is matched to direction i of the boundary conditions by index, so
                /// the branch order must follow the BC direction list.
                /// </summary>
                public const string CpValuesDesc = "DataTree {direction}[probe] of Cp values from the Probe component (field \"Cp\", latest time) — one branch per simulated wind direction, matched to the Boundary Conditions' direction list by index.";

                public const string BoundaryConditions = "Boundary Conditions";
                public const string BoundaryConditionsNick = "BC";
                public const string BoundaryConditionsDesc = "OutdoorBoundaryConditions from the ABL or Uniform Flow component — the same one the wind study was built from, so directions align with the Cp branches.";

                public const string NodeNames = "Node Names";
                public const string NodeNamesNick = "Nodes";
                /// <summary>
                /// Unwired, names are generated with a Node_ prefix and a counter, starting at
                /// Node_00.
                /// </summary>
                public const string NodeNamesDesc = "External node name per probe point (the name the EnergyPlus model's surfaces reference). Optional; defaults to Node_00, Node_01, …";

                public const string Points = "Points";
                public const string PointsNick = "Pts";
                /// <summary>
                /// Only Z is used. X and Y can be anything, so points may come straight from
                /// probing.
                /// </summary>
                public const string PointsDesc = "The probed facade points. Optional — only the Z coordinate is used, as each external node's height above ground.";

                public const string SurfaceNames = "Surface Names";
                public const string SurfaceNamesNick = "Surfaces";
                /// <summary>
                /// Two outputs depending on wiring: with Leakage Component, full Surface objects;
                /// alone, a commented mapping block.
                /// </summary>
                public const string SurfaceNamesDesc = "EnergyPlus surface name per probe point (the AirflowNetwork:MultiZone:Surface each node serves). Optional; with Leakage Component it completes full Surface objects, alone it fills in the commented mapping block.";

                public const string LeakageComponent = "Leakage Component";
                public const string LeakageComponentNick = "Leakage";
                public const string LeakageComponentDesc = "Name of the model's leakage component (e.g. an AirflowNetwork:MultiZone:Surface:Crack). Optional — only the recipient EnergyPlus model knows it; when wired together with Surface Names, full AirflowNetwork:MultiZone:Surface objects are emitted instead of a commented mapping.";

                public const string GroundZ = "Ground Z";
                public const string GroundZNick = "GroundZ";
                /// <summary>
                /// Worked example: a probe at Z = 32 m with Ground Z = 2 m gives a node height of
                /// 30 m above ground.
                /// </summary>
                public const string GroundZDesc = "Model Z of the ground plane (m). Subtracted from each point's Z so the external node heights are ABOVE GROUND — what EnergyPlus uses for the wind profile at the node. Leave 0 when the model's ground sits at Z = 0.";

                public const string FilePath = "File Path";
                public const string FilePathNick = "Path";
                public const string FilePathDesc = "Optional .idf file path to write the snippet to. The folder must exist.";

                public const string Write = "Write";
                public const string WriteNick = "Write";
                /// <summary>
                /// Writing needs both this trigger and File Path. The folder must already exist.
                /// </summary>
                public const string WriteDesc = "Write the snippet to the path above.";
            }

            public static class Output
            {
                public const string Idf = "IDF";
                public const string IdfNick = "IDF";
                public const string IdfDesc = "The AirflowNetwork snippet as IDF text — paste/merge into the EnergyPlus model.";

                public const string Path = "Path";
                public const string PathNick = "Path";
                /// <summary>
                /// Filled before Write fires, so the destination is visible ahead of any write.
                /// </summary>
                public const string PathDesc = "Where the report is written — the resolved target, shown before Write is used so the default location is never a surprise.";
            }
        }

        /// <summary>
        /// Texts for the solver run settings. The Description here is a const placed before
        /// Category, unlike most classes, and the one readonly member is PressureCoefficientDesc.
        /// </summary>
        public static class RunSettings
        {
            public const string Name = "Run Settings";
            public const string NickName = "RunSettings";
            public const string Description = "Configure solver run controls for GalreDor.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Iterations = "Iterations";
                public const string IterationsNick = "Iter";
                /// <summary>
                /// Default 1000. Under residual auto-stop (Convergence) fewer iterations may run.
                /// </summary>
                public const string IterationsDesc = "Total solver iterations (endTime). Optional; default is 1000.";

                public const string WriteInterval = "Write Interval";
                public const string WriteIntervalNick = "WriteInt";
                public const string WriteIntervalDesc = "Write interval in iterations. Optional; default is 20.";

                public const string KeepTimeSteps = "Keep Time Steps";
                public const string KeepTimeStepsNick = "Keep";
                /// <summary>
                /// Example: 1000 iterations written every 20 give 50 writes, and with Keep at 3
                /// only the latest three time directories stay on disk. The Probe tooltip warns
                /// that purged times cannot be probed.
                /// </summary>
                public const string KeepTimeStepsDesc = "Number of time directories to keep (purgeWrite). Optional; default is 3.";

                public const string TurbulenceModel = "Turbulence Model";
                public const string TurbulenceModelNick = "Turb";
                public const string TurbulenceModelDesc = "RANS turbulence model (OpenFOAM 12). The four best for urban wind: Realizable k-ε (default; AIJ/COST732 best practice for pedestrian wind), Standard k-ε (ABL baseline), RNG k-ε (high-strain / recirculation), and SST k-ω (separation, near-wall). All run on the template's existing fields.";

                public const string CPUCount = "CPU Count";
                public const string CPUCountNick = "CPU";
                /// <summary>
                /// The default of -1 means all cores but one: 7 subdomains on an 8-core machine.
                /// </summary>
                public const string CPUCountDesc = "Number of CPUs/subdomains for parallel runs. -1 (default) = auto: all cores but one. Optional.";

                public const string SolverAlgorithm = "Solver Algorithm";
                public const string SolverAlgorithmNick = "Algo";
                /// <summary>
                /// SIMPLEC's stated relaxation is p 0.7 and U/turbulence 0.9, higher than SIMPLE's.
                /// The text suggests falling back to SIMPLE if a case stalls.
                /// </summary>
                public const string SolverAlgorithmDesc = "Pressure-velocity coupling for the steady solver. SIMPLE (default) is the robust, conservatively under-relaxed baseline. SIMPLEC adds the consistent correction so it tolerates much higher relaxation (p 0.7, U/turbulence 0.9), which usually converges in fewer iterations on a good urban mesh — try it for speed, fall back to SIMPLE if a hard case stalls or oscillates. Optional; default is SIMPLE.";

                public const string AgeOfAir = "Age of Air";
                public const string AgeOfAirNick = "Age";
                public const string AgeOfAirDesc = "Solve the mean age of air (OpenFOAM 'age' function object) during the run. Age [s] is the time since the air at each point entered the domain — the urban ventilation/stagnation map (low = well flushed, high = trapped in canyons/courtyards). Adds a cheap scalar transport solved alongside the flow at every iteration (turbulent diffusion on) and written with the other fields; the 'age' field is then viewable in ParaView or probe-able. Optional; default is false.";

                public const string Numerics = "Numerics";
                public const string NumericsNick = "Num";
                /// <summary>
                /// Three ways to set numerics: the picker, a wired level such as "4", or a wired
                /// triple "a,r,s" for the accuracy, robustness and speed weights. Level 4 is the
                /// default. Levels 1-3 sit on the second-order side that the convection requirement
                /// names.
                /// </summary>
                public const string NumericsDesc = "Numerics as a point on the Accuracy / Robustness / Speed triangle. It sets the convection and gradient schemes, the under-relaxation, the non-orthogonal correctors, the laplacian correction (unless Laplacian Scheme overrides it), the linear-solver relTol and the auto warm-up length together. Accuracy corner: second-order convection, high relaxation, full laplacian correction — captures wakes and eddies but needs a good mesh and warms up first. Robustness corner: first-order upwind, heavy relaxation, three correctors — always converges, smears wakes by numerical diffusion. Speed corner: first-order upwind, one corrector, loose relTol, short warm-up. The old 1-5 levels are named points (right-click, or the picker's buttons); the default is level 4, the shipped baseline, so nothing changes until the dot moves. Accepts a wired \"4\" or \"a,r,s\". Standards note: the ASCE/SEI CWE Prestandard's AC 4-3 needs second-order convection — the Accuracy side (levels 1-3); the Robustness/Speed side is first-order upwind.";

                public const string PotentialFoam = "Potential Foam Init";
                public const string PotentialFoamNick = "PotFoam";
                /// <summary>
                /// Off by default. It seeds the field, while the warm-up ramp damps the early
                /// iterations, so the two can be combined.
                /// </summary>
                public const string PotentialFoamDesc = "Initialise velocity/pressure with a quick potentialFoam (potential-flow Laplace) solve before simpleFoam, so the run starts from a developed, divergence-free field instead of a uniform one. Removes the first-iteration velocity overshoot of a cold start and shortens convergence. Complements the Warm-up Iterations ramp (potentialFoam seeds the field; the ramp damps the first iterations with first-order upwind + heavy turbulence relaxation). Optional; default is off (shipped behaviour).";

                public const string WarmupIterations = "Warm-up Iterations";
                public const string WarmupIterationsNick = "Warmup";
                /// <summary>
                /// Three modes from one integer: -1 is automatic from the numerics level, 0 forces
                /// the warm-up off, and any positive value is an exact count, such as 200 warm-up
                /// iterations.
                /// </summary>
                public const string WarmupIterationsDesc = "Run this many initial iterations with robust 1st-order upwind + heavy turbulence under-relaxation, then ramp up to the numerics dial for the rest of the run. Tames the cold-start velocity overshoot without losing final accuracy. -1 (default) = automatic: scales with the robustness dial (robust levels 4-5 warm up, accurate levels 1-2 do not). 0 = force off. >0 = explicit count.";

                public const string FieldMonitors = "Field Monitors";
                public const string FieldMonitorsNick = "Monitors";
                /// <summary>
                /// On by default. A domain max |U| well above any inlet speed is the early sign of
                /// overshoot or divergence that this monitor is meant to show.
                /// </summary>
                public const string FieldMonitorsDesc = "Write the domain min/max-magnitude and volume-average of the solved fields (U, p, k, ε/ω, νt) each write-time, and the domain max |U| every iteration. Cheap convergence + stability monitor — a max |U| climbing past any physical value is the earliest sign of a cold-start overshoot or divergence. Default on.";

                public const string PedestrianAverage = "Pedestrian Average";
                public const string PedestrianAverageNick = "PedAvg";
                /// <summary>
                /// Samples at Pedestrian Height, 1.75 m by default, so changing that input moves
                /// this plane too.
                /// </summary>
                public const string PedestrianAverageDesc = "Write the area-average of U on a horizontal plane at the Pedestrian Height (default 1.75 m) each write — the comfort-relevant mean wind speed, sampled from the live mesh (no topoSet). Default off.";

                public const string PressureCoefficient = "Pressure Coefficient";
                public const string PressureCoefficientNick = "Cp";

                /// <summary>
                /// Static readonly because the tooltip appends a citation string from a method
                /// call, which a const cannot hold. It is initialized with the Input class.
                /// </summary>
                public static readonly string PressureCoefficientDesc = "Write the surface pressure coefficient (Cp) field each write, computed from the ABL wind speed at building height (dynamic pressure reference). View it on the building surfaces in ParaView. Default off. " + GalsaNex.GalreDorCitations.Method(GalsaNex.GalreDorCitations.FacadeCp, GalsaNex.GalreDorCitations.FacadeCp2018);

                public const string Convergence = "Convergence";
                public const string ConvergenceNick = "Conv";
                /// <summary>
                /// Auto-stop needs all named residuals under the tolerance at once. With p at 8e-5
                /// but U at 2e-4, a 1e-4 tolerance keeps running. 0 turns auto-stop off.
                /// </summary>
                public const string ConvergenceDesc = "Auto-stop tolerance: the solver stops once the p, U and k initial residuals (plus omega for k-omega models; never epsilon, whose residual cannot reach a tolerance) all drop below this value (SIMPLE residualControl) — typically 30-60 % faster than running the full iteration count. Default 1e-4; 0 disables auto-stop (always runs all iterations).";

                public const string AutoStopPlateau = "Auto-stop on Plateau";
                public const string AutoStopPlateauNick = "AutoStop";
                /// <summary>
                /// Needs a Live Residuals component watching the case. The plateau is about 100
                /// flat iterations counted after any warm-up ramp.
                /// </summary>
                public const string AutoStopPlateauDesc = "Watches the live residuals while the run is going; once every field's residual has been flat for about 100 iterations after any warm-up ramp, writes stopAt=writeNow — exactly what the manual right-click 'Stop Simulation Gracefully' action does — so the solver finishes its current iteration, writes the latest fields, and exits cleanly instead of grinding out the rest of the iteration count. Requires a Live Residuals component monitoring the case. Optional; default is off.";

                public const string Duration = "Duration";
                public const string DurationNick = "Dur";
                /// <summary>
                /// PIMPLE only. Zero or blank means 600 s. Iterations is ignored on this path.
                /// </summary>
                public const string DurationDesc = "PIMPLE only: how long to simulate, in SECONDS of physical time (the steady solver's Iterations input is ignored). Size it from the domain flow-through time L/U - the statistics need several flow-throughs before they settle, and a run that is too short produces a confident-looking mean of the start-up transient. 0 or blank defaults to 600 s and says so on the component. Optional.";

                public const string TimeStep = "Time Step";
                public const string TimeStepNick = "dt";
                /// <summary>
                /// Only a seed, default 0.01 s. The Courant cap re-derives the step within a few
                /// iterations.
                /// </summary>
                public const string TimeStepDesc = "PIMPLE only: initial time step in seconds. This is only a SEED - the run uses adjustTimeStep, so the step is re-derived every iteration from the Max Courant limit and climbs away from this value within a few steps. Leave at 0 for the default (0.01 s), which is small enough never to start a run unstable. Optional.";

                public const string MaxCourant = "Max Courant";
                public const string MaxCourantNick = "Co";
                /// <summary>
                /// Default cap of 2. A Courant number above 1 is allowed because of PIMPLE's outer
                /// correctors.
                /// </summary>
                public const string MaxCourantDesc = "PIMPLE only: Courant number cap that sets the time step. PIMPLE's outer correctors license Co > 1, unlike an explicit scheme. 0 defaults to 2, matching the indoor species path. Raising it buys wall-clock at the cost of time accuracy; lower it if the run goes unstable. Optional.";

                public const string AveragingWindow = "Averaging Window";
                public const string AveragingWindowNick = "Win";
                /// <summary>
                /// Worked example: a 600 s Duration with the window blank gives a 300 s window. A
                /// start-up contribution 600 s old is then weighted about exp(-600/300) ≈ 0.14,
                /// damped but not removed.
                /// </summary>
                public const string AveragingWindowDesc = "PIMPLE only: averaging time constant in SECONDS. A transient run's U is an instantaneous, gusty snapshot, so the case also writes UMean/pMean (plus UPrime2Mean, the resolved variance) - read THOSE downstream, not U. The window damps the start-up transient exponentially, weighting a contribution by about exp(-age/window); it does NOT hard-cut it, because OpenFOAM 12's fieldAverage has no timeStart. So keep the run long relative to the window. 0 or blank uses half the Duration. Optional.";

                public const string PressureSolver = "Pressure Solver";
                public const string PressureSolverNick = "pSolver";
                /// <summary>
                /// GAMG is the default and PCG/DIC stays selectable. The measured speed-up quoted
                /// is for one mesh and rank count.
                /// </summary>
                public const string PressureSolverDesc = "Linear solver for the pressure equation. GAMG (default): algebraic multigrid, GaussSeidel smoother — measured 4× faster wall time than PCG on a 311k-cell urban mesh at 8 ranks, same iteration count, same field. PCG/DIC is the template's original and stays available for comparison.";

                public const string Laplacian = "Laplacian Scheme";
                public const string LaplacianNick = "Laplacian";
                /// <summary>
                /// Two choices, 'limited 0.5' and 'corrected'. When set, this overrides the
                /// laplacian correction that Numerics would otherwise choose.
                /// </summary>
                public const string LaplacianDesc = "Non-orthogonal correction of the laplacian terms. 'limited 0.5' (the standard snappyHexMesh choice: half the explicit correction, bounded) or 'corrected' (full correction, the template's original). The default is the one that measured better on two urban configurations — see the Run Settings log for what was written.";

                public const string MeshQualityPreset = "Mesh Quality Preset";
                public const string MeshQualityPresetNick = "MeshQ";
                /// <summary>
                /// Worked thresholds: skewness 6 with non-orthogonality 65° passes the &gt;4 test
                /// and lands on robust; skewness 12 or non-orthogonality 82° lands on hardened. A
                /// passing mesh changes nothing. Schemes and convergence are never touched, and Run
                /// All skips this step.
                /// </summary>
                public const string MeshQualityPresetDesc = "What the mesh's own checkMesh verdict does to the numerics before Simulate. checkMesh runs as the last step of Mesh; Simulate reads its 06_checkMesh.txt (after checking it describes the mesh on disk) and presets the numerics PATH: 'auto' (default) — a failed check, or max skewness > 4 / non-orthogonality > 70° (checkMesh's own limits) solves on the 'robust' path (p 0.3 / U 0.5 / turbulence 0.25, three correctors, a longer warm-up); skewness ≥ 10, non-orthogonality ≥ 80° or inverted cells on 'hardened' (that path plus a potentialFoam start and a doubled warm-up). A mesh that passes changes nothing. 'off' keeps the Numerics above whatever the mesh looks like; 'robust' / 'hardened' apply that preset unconditionally. The convection, gradient and laplacian schemes and the convergence criterion are never touched, so the answer is the one the Numerics input asks for — only the route to it moves. Not applied by Run All (mesh and solve are one script): use Mesh, then Simulate. The Wind Run component says what was applied. Optional.";

                public const string PedestrianHeight = "Pedestrian Height";
                public const string PedestrianHeightNick = "PedH";
                /// <summary>
                /// Default 1.75 m, kept so existing studies are unchanged. The value only declares
                /// the height; probe points must be placed at it separately.
                /// </summary>
                public const string PedestrianHeightDesc = "The study's pedestrian (comfort sampling) height above ground, m. Where Pedestrian Average samples, and recorded in the case (controlDict marker + galredor-study.json) so Study Report can print it and check it against an authority — the City of London guideline asks for 1.5 m — and ParaView's pedestrian slice follows it. Default 1.75 m, the value used before this was a setting, so existing studies are unchanged. It declares the height; place your probe points at it.";
            }

            /// <summary>
            /// Outputs of the run settings component: the settings object and the debug log from
            /// building it.
            /// </summary>
            public static class Output
            {
                public const string RunSettings = "Run Settings";
                public const string RunSettingsNick = "RunSet";
                public const string RunSettingsDesc = "Run settings for the solver.";

                public const string DebugLogs = "Debug Logs";
                public const string DebugLogsNick = "Logs";
                public const string DebugLogsDesc = "Debug logs from settings generation.";
            }
        }
        
        /// <summary>
        /// Texts for the log-law inflow. As with Run Settings, the Description is a const placed
        /// before Category.
        /// </summary>
        public static class ABL
        {
            public const string Name = "Atmospheric Boundary Layer";
            public const string NickName = "ABL";
            public const string Description = "Define atmospheric boundary layer inflow conditions for GalreDor.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";
            
            public static class Input
            {
                public const string WindDirection = "Wind Directions";
                public const string WindDirectionNick = "Dirs";
                /// <summary>
                /// Directions are wind-from, clockwise from north, so 0° blows toward the south,
                /// matching the stated default of flow toward -Y. One solver case per direction.
                /// </summary>
                public const string WindDirectionDesc = "Wind directions as meteorological degrees (wind-from, clockwise from north) or flow vectors. One solver case is created per direction. Optional; default is flow toward -Y (south).";

                public const string WindSpeed = "Wind Speed";
                public const string WindSpeedNick = "U";
                /// <summary>
                /// List rule: with directions 0, 90, 180 and 270 and speeds 5, 7, the speeds become
                /// 5, 7, 7, 7. A single value applies to every direction.
                /// </summary>
                public const string WindSpeedDesc = "Wind speed at the reference height (m/s), one value per wind direction. A single value applies to all directions; a shorter list repeats its last value. Optional; default is 5.";
                
                public const string ReferenceHeight = "Reference Height";
                public const string ReferenceHeightNick = "Zref";
                public const string ReferenceHeightDesc = "Reference height for wind speed (m). Optional; default is 10.";
                
                public const string RoughnessLength = "Roughness Length (z0)";
                public const string RoughnessLengthNick = "z0";
                /// <summary>
                /// Default 1 m. A Terrain Type other than Custom replaces this with the class
                /// value.
                /// </summary>
                public const string RoughnessLengthDesc = "Aerodynamic roughness length (m). Higher values indicate rougher terrain. Optional; default is 1.";

                public const string GroundHeight = "Ground Height";
                public const string GroundHeightNick = "Zgnd";
                /// <summary>
                /// With a terrain, leave this at 0 and unwired so each direction takes its own
                /// inlet ground. Any wired or non-zero value fixes one datum for all directions.
                /// </summary>
                public const string GroundHeightDesc = "zGround, the datum of the ABL log-law profile: the MODEL-SPACE elevation (m) of the ground the wind enters over — U is 0 at and below it. Leave it unwired and at 0 when the wind case has a Terrain: each wind direction then takes the ground along its own inlet (a Land Cover terrain is RELATIVE to the site, z = 0 at the site centre, so the rim is rarely at 0). Wire it, or type a non-zero value, to hold one value for every direction; without a terrain, the default is 0.";
                
                public const string TurbulentKE = "Turbulent KE (k)";
                public const string TurbulentKENick = "k";
                /// <summary>
                /// Used for the k field and transports only. The inlet patch keeps the
                /// profile-based k, per this text.
                /// </summary>
                public const string TurbulentKEDesc = "Inlet/initial turbulent kinetic energy k (m^2/s^2) for the ABL. Used by the k field and the turbulence transports; the inlet patch still uses the atmBoundaryLayer k profile. Optional; default is 0.015.";
                
                public const string TurbulentEpsilon = "Turbulent Epsilon (ε)";
                public const string TurbulentEpsilonNick = "epsilon";
                public const string TurbulentEpsilonDesc = "Inlet/initial turbulent dissipation rate epsilon (m^2/s^3) for the k-epsilon family. The inlet patch still uses the atmBoundaryLayer epsilon profile. Optional; default is 0.135.";
                
                public const string TurbulentOmega = "Turbulent Omega (ω)";
                public const string TurbulentOmegaNick = "omega";
                public const string TurbulentOmegaDesc = "Inlet/initial specific dissipation rate omega (1/s) for the k-omega SST model. Optional; default is 100.";
                
                public const string TerrainType = "Terrain Type";
                public const string TerrainTypeNick = "Terrain";
                /// <summary>
                /// Eight roughness classes from 0.0002 m to 2 m. Picking class 3 gives z0 = 0.03 m
                /// and ignores Roughness Length. Custom reads Roughness Length instead.
                /// </summary>
                public const string TerrainTypeDesc = "Upwind terrain class from the revised Davenport roughness classification (Davenport 1960; Wieringa 1992; Davenport, Grimmond, Oke & Wieringa 2000): 1 Sea 0.0002 m · 2 Smooth 0.005 m · 3 Open 0.03 m · 4 Roughly open 0.1 m · 5 Rough 0.25 m · 6 Very rough 0.5 m · 7 Skimming 1 m · 8 Chaotic 2 m. Picking a class sets the roughness length z0 from the table (shown on the banner); Custom uses the Roughness Length input instead. Describe the terrain the wind CROSSES upwind of the site, not the site itself.";

                public const string RoughnessPerDirection = "z0 per Direction";
                public const string RoughnessPerDirectionNick = "z0[]";
                /// <summary>
                /// Same list rule as Wind Speed: directions 0, 90, 180, 270 with z0 values 0.03, 1
                /// become 0.03, 1, 1, 1. Each direction case writes its own z0 for both the inlet
                /// and the ground wall function.
                /// </summary>
                public const string RoughnessPerDirectionDesc = "Optional roughness length z0 (m) PER WIND DIRECTION, aligned with Wind Directions. The terrain the wind crosses differs by sector — sea to the west, city to the east — and one z0 for all of them puts the wrong profile on most inlets. A single value applies to every direction; a shorter list repeats its last value. Leave empty to use Roughness Length / Terrain Type for all directions. Each direction case writes its own z0 into 0/ABLConditions (inlet profile AND ground wall function).";
            }

            public static class Output
            {
                public const string ABLSettings = "Boundary Conditions";
                public const string ABLSettingsNick = "BC";
                /// <summary>
                /// The Air Region takes only the first direction and speed from this object, so a
                /// multi-direction list is cut to one there.
                /// </summary>
                public const string ABLSettingsDesc = "Atmospheric boundary layer inflow boundary conditions (including the wind directions); plug into the wind case BC input, or into the Outdoor+ Air Region (which uses the first direction/speed because one Air Region represents one UMCF case).";

                public const string WindDirection = "Wind Vectors";
                public const string WindDirectionNick = "Vectors";
                public const string WindDirectionDesc = "Resolved unit flow vectors, one per wind direction.";
            }
        }
        
        /// <summary>
        /// Texts for converting an analysis period to hours of the year.
        /// </summary>
        public static class AnalysisPeriodToHours
        {
            public const string Name = "Translate Date To Hours";
            public const string NickName = "Date2Hours";
            public const string Description = "Translate a Ladybug analysis period to hours of the year.";
            public const string Category = "GalreDor";
            public const string SubCategory = "01 | Pre";
            
            public static class Input
            {
                public const string AnalysisPeriod = "Analysis Period";
                public const string AnalysisPeriodNick = "Period";
                public const string AnalysisPeriodDesc = "Analysis period (Ladybug format), e.g. (2,2,2) and (11,11,11) for the second hour of February 2nd until the 11th hour of November 11th.";
            }

            public static class Output
            {
                public const string Hours = "Hours of Year";
                public const string HoursNick = "HOY";
                /// <summary>
                /// The count is 1-based. The first hour of January 1 is 1, and the last hour of a
                /// 365-day year is 8760.
                /// </summary>
                public const string HoursDesc = "1-based hours of the year inside the analysis period.";
            }
        }
        
        /// <summary>
        /// Texts for the box domain. Extensions of -1 are automatic multiples of the building
        /// height H.
        /// </summary>
        public static class BoxDomain
        {
            public const string Name = "Box Domain";
            public const string NickName = "BoxDomain";
            /// <summary>
            /// Worked example with H = 30 m: 150 m inflow, 450 m wake, 150 m at each side and 150 m
            /// of top padding beyond the geometry.
            /// </summary>
            public const string Description = "Define simulation domain extents and refinement padding for GalreDor. The auto extents follow COST 732/Franke best practice (5H inflow, 15H wake, 5H sides/top); the case component verifies the resulting blockage against ASCE/SEI CWE Prestandard AC 6-8b. Model surrounding buildings within ~240 m of the study area (ASCE 49 proximity guidance) before trusting results near the context edge.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string CellSize = "Cell Size";
                public const string CellSizeNick = "Cell";
                /// <summary>
                /// Default 20 m. Cell Size's Base Cell Size is the same quantity that its level
                /// count starts from.
                /// </summary>
                public const string CellSizeDesc = "Base cell size for the domain in meters. Default: 20.";
                
                public const string FrontExtension = "Front Extension";
                public const string FrontExtensionNick = "Front";
                public const string FrontExtensionDesc = "Upwind padding in front of the geometry (m). -1 = auto: 5x the building height.";
                
                public const string BackExtension = "Back Extension";
                public const string BackExtensionNick = "Back";
                public const string BackExtensionDesc = "Downwind padding behind the geometry (m). -1 = auto: 15x the building height.";
                
                public const string SideExtension = "Side Extension";
                public const string SideExtensionNick = "Side";
                public const string SideExtensionDesc = "Padding on the side faces of the geometry (m). -1 = auto: 5x the building height.";
                
                public const string TopExtension = "Top Extension";
                public const string TopExtensionNick = "Top";
                public const string TopExtensionDesc = "Padding above the geometry (m). -1 = auto: 5x the building height.";

                public const string RefinementBoxExtension = "Refinement Box Extension";
                public const string RefinementBoxExtensionNick = "Refine";
                public const string RefinementBoxExtensionDesc = "Padding of the refinement box around the geometry (m). -1 = auto: 27.5% of the building footprint.";

                public const string WakeRefinement = "Wake Refinement";
                public const string WakeRefinementNick = "Wake";
                /// <summary>
                /// A multiple of the base padding applied downwind only. With a 20 m base and the
                /// default of 3, the wake side gets 60 m while the upwind and side faces keep 20 m.
                /// </summary>
                public const string WakeRefinementDesc = "How far the refinement box extends downwind into the building's wake, as a multiple of the base padding (1 = symmetric, 3 = best-practice default). Upwind/lateral stay at the base.";
            }
            
            public static class Output
            {
                public const string DomainParameters = "Domain Parameters";
                public const string DomainParametersNick = "Domain";
                /// <summary>
                /// As with the cylinder output, -1 entries stay unresolved here. The resolved box
                /// is read from the case component's Domain output.
                /// </summary>
                public const string DomainParametersDesc = "Domain and refinement box parameters (-1 entries mean auto-sized from the building geometry); plug into the wind case Domain input. The resolved domain is the wind case component's Domain output.";
            }
        }

        /// <summary>
        /// Texts for sampling points on Brep, surface or mesh faces.
        /// </summary>
        public static class BrepGridPoints
        {
            public const string Name = "Brep Grid Points";
            public const string NickName = "BrepGrid";
            public const string Description = "Generate centered surface samples on the actual faces of Brep, surface, or mesh geometry.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Geometry = "Geometry";
                public const string GeometryNick = "Geo";
                public const string GeometryDesc = "Brep, surface, or mesh geometry to sample.";

                public const string Spacing = "Spacing";
                public const string SpacingNick = "Space";
                /// <summary>
                /// Default 10 m. General.Messages.SpacingMustBePositive holds the error text for a
                /// value of zero or less.
                /// </summary>
                public const string SpacingDesc = "Grid spacing in model units (meters). Optional; default is 10.";
            }

            public static class Output
            {
                public const string Points = "Points";
                public const string PointsNick = "Pts";
                /// <summary>
                /// Points are centered inside each face and kept off shared edges, so two adjacent
                /// faces never contribute the same point.
                /// </summary>
                public const string PointsDesc = "Centered sample points inside the actual input subsurfaces; never seeded on shared face edges.";

                public const string Vectors = "Vectors";
                public const string VectorsNick = "Vec";
                /// <summary>
                /// One-to-one with Points. Vector i is the outward normal at point i.
                /// </summary>
                public const string VectorsDesc = "Outward unit surface normals corresponding one-to-one with the grid points.";

                public const string Mesh = "Mesh";
                public const string MeshNick = "Mesh";
                public const string MeshDesc = "Joined mesh representation of the sampled input geometry.";

                public const string Status = "Status";
                public const string StatusNick = "Status";
                public const string StatusDesc = "Status message or warnings.";
            }
        }
        
        /// <summary>
        /// Texts for the refinement-level calculator. Each level halves the cell size.
        /// </summary>
        public static class CellSize
        {
            public const string Name = "Cell Size";
            public const string NickName = "CellSize";
            public const string Description = "Compute the snappyHexMesh refinement level needed to reach a target cell size (each level halves the cell size).";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string BaseSize = "Base Cell Size";
                public const string BaseSizeNick = "Base";
                public const string BaseSizeDesc = "Base cell size of the background mesh (meters).";
                public const string TargetSize = "Target Cell Size";
                public const string TargetSizeNick = "Target";
                /// <summary>
                /// Worked example: a 20 m base and a 2.5 m target take three halvings (20 → 10 → 5
                /// → 2.5), so the level is 3.
                /// </summary>
                public const string TargetSizeDesc = "Desired final cell size at the highest refinement level (meters).";
            }

            public static class Output
            {
                public const string Level = "Refinement Level";
                public const string LevelNick = "Level";
                public const string LevelDesc = "Refinement level (n) required to reach the target cell size.";
                public const string LevelPlusOne = "Refinement Level + 1";
                public const string LevelPlusOneNick = "Level+1";
                /// <summary>
                /// One level past the required one. In the example above it is level 4, giving 1.25
                /// m cells.
                /// </summary>
                public const string LevelPlusOneDesc = "One level higher than required (finer resolution).";
            }
        }

        /// <summary>
        /// Texts for deleting mesh or result folders from a study.
        /// </summary>
        public static class CleanCase
        {
            public const string Name = "Clean Case";
            public const string NickName = "Clean";
            public const string Description = "Delete mesh and/or simulation result directories from a wind study folder.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "Wind study (OutdoorCase) or path to the study folder.";
                public const string Mode = "Mode";
                public const string ModeNick = "Mode";
                /// <summary>
                /// Integer mode: 0 removes the mesh, 1 the simulation results, 2 both.
                /// </summary>
                public const string ModeDesc = "0 = Mesh only, 1 = Simulation results only, 2 = Both.";
                public const string Force = "Force";
                public const string ForceNick = "Force";
                /// <summary>
                /// Off by default. Without proof that the case is idle, deletion is refused, and a
                /// freshly written 0/ folder also counts as activity for a few minutes.
                /// </summary>
                public const string ForceDesc = "Delete even when the case cannot be proven idle. Off by default: a solve that is still writing to the case is refused, and so is a case with no evidence either way — 'could not tell' is not 'idle'. A case whose 0/ was just written also reads as active for a few minutes; set Force to clean it anyway.";
                public const string Run = "Run";
                public const string RunNick = "Run";
                /// <summary>
                /// Deletion is irreversible. Mode and Force decide what Run removes.
                /// </summary>
                public const string RunDesc = "Set to True to delete. Cannot be undone.";
            }

            public static class Output
            {
                public const string Log = "Logs";
                public const string LogNick = "L";
                public const string LogDesc = "Deletion log.";
            }
        }

        /// <summary>
        /// Texts for cutting building footprints out of a ground mesh.
        /// </summary>
        public static class CullPoints
        {
            public const string Name = "Cull Ground Mesh";
            public const string NickName = "CullMesh";
            public const string Description = "Cut building footprints out of a ground mesh to make an analysis ground mesh. The ground is quad-remeshed to Target Face Count (or taken as wired when that is 0), then every vertex under a building is removed together with the faces that use it.";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class Input
            {
                public const string Buildings = "Building Mesh";
                public const string BuildingsNick = "Bldgs";
                /// <summary>
                /// A vertex is culled when a vertical line through it hits a building face, so
                /// roofs decide the cut and open-bottomed extrusions still work.
                /// </summary>
                public const string BuildingsDesc = "Building meshes (joined internally). A ground vertex is culled when the vertical line through it pierces one of these faces, so the roofs are what matter; open-bottomed footprint extrusions are fine.";

                public const string Ground = "Ground Mesh";
                public const string GroundNick = "Ground";
                public const string GroundDesc = "Ground mesh(es) to cull. Remeshed to Target Face Count first, or culled exactly as wired when that is 0.";

                public const string TargetCount = "Target Face Count";
                public const string TargetCountNick = "Target";
                /// <summary>
                /// Default 50000 quads. At 0 the remesh is skipped and a hand-built grid keeps its
                /// own faces.
                /// </summary>
                public const string TargetCountDesc = "Quad count QuadRemesh aims for before culling. 0 skips the remesh and culls the ground mesh as wired, so a hand-built grid keeps its faces. Default: 50000.";

                public const string Triangulate = "Triangulate";
                public const string TriangulateNick = "Tri";
                /// <summary>
                /// On by default. Quads at the cut edge shrink into triangles so the hole follows
                /// the footprint; off drops every face that touched a culled vertex.
                /// </summary>
                public const string TriangulateDesc = "Shrink quads at the cut edge into triangles instead of dropping them, so the cut-out hugs the footprint. Off removes every face that touched a culled vertex. Does not triangulate the rest of the mesh. Default: true.";
            }

            public static class Output
            {
                public const string CulledMesh = "Culled Mesh";
                public const string CulledMeshNick = "Mesh";
                public const string CulledMeshDesc = "Ground mesh with building footprints removed.";
            }
        }

        /// <summary>
        /// Texts for user-defined solver function objects. They offer two routes: Extras,
        /// re-written with the case, and Apply, an in-place edit that a re-write undoes.
        /// </summary>
        public static class CustomFunctionObject
        {
            public const string Name = "Custom Function Object";
            public const string NickName = "CustomFO";
            public const string Description = "Define a custom OpenFOAM function object the solver runs at runtime — fieldAverage, yPlus, wallShearStress, forces, surfaceFieldValue, a coded FO, etc. Wire Extras into a case component so it is written every time the case is written; or wire a written Case in and press Apply to edit controlDict in place (which a later re-write undoes).";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                /// <summary>
                /// Leaving Case empty selects the Extras route. Wiring a case enables in-place
                /// Apply.
                /// </summary>
                public const string CaseDesc = "Optional. An already-written case to edit in place — any GalreDor OpenFOAM case (wind, Outdoor+ microclimate, indoor, CHT) or a loaded study. Leave it empty and wire the Extras output into the case component instead, which is the durable route: a function object applied here is erased the next time the case is written.";

                public const string FOName = "Name";
                public const string FONameNick = "Name";
                public const string FONameDesc = "Function object key (a valid OpenFOAM word, e.g. \"fieldAverage1\").";

                public const string Definition = "Definition";
                public const string DefinitionNick = "Def";
                /// <summary>
                /// Only the body between braces is entered. The component wraps it as Name { ... },
                /// so typing the outer braces yourself would nest them twice.
                /// </summary>
                public const string DefinitionDesc = "The function object body — the contents between its braces, as text (from a panel) or a Foamonary. Example:\n  type            fieldAverage;\n  libs            (\"libfieldFunctionObjects.so\");\n  fields          ( U p );\nThe component wraps it as Name { ... } inside controlDict functions.";

                public const string Region = "Region";
                public const string RegionNick = "Region";
                /// <summary>
                /// Multi-region solvers scope every function object by region, so an unscoped one
                /// in such a case never runs. Leave it empty for single-region cases.
                /// </summary>
                public const string RegionDesc = "Optional OpenFOAM region for a MULTI-region solver (Outdoor+ microclimate: air, buildings, vegetation, terrain; CHT: one per solid/cavity). Those solvers scope every function object by region and nest its output under postProcessing/<region>/, so an unscoped one never runs. Leave empty for single-region cases (wind, indoor).";

                public const string Bake = "Bake";
                public const string BakeNick = "Apply";
                /// <summary>
                /// Idempotent: pressing Apply twice leaves one entry, not two.
                /// </summary>
                public const string BakeDesc = "Write the function object into the wired Case's already-written controlDict (idempotent). Momentary button. Not needed for the Extras route, which writes it with the case.";
            }

            public static class Output
            {
                public const string Status = "Status";
                public const string StatusNick = "Status";
                public const string StatusDesc = "What was written, and where.";

                public const string Extras = "Extras";
                public const string ExtrasNick = "Extras";
                public const string ExtrasDesc = "The function object as case data. Wire this into a case component's Extras input so it is written into controlDict every time the case is written — including after a re-write, which is what editing controlDict in place cannot survive.";
            }
        }

        /// <summary>
        /// Texts for choosing and downloading an EPW file from an offline catalog.
        /// </summary>
        public static class DownloadWeather
        {
            public const string Name = "Download Weather";
            public const string NickName = "Weather";
            public const string Description = "Pick an EPW weather file from a bundled catalog of 60,868 climate files — every TMYx station on climate.onebuilding.org plus the EnergyPlus store (IWEC, TMY3, CWEC, SWERA, …) — with your own folders and Morph Weather results listed alongside them. Click the Station widget and choose Browse library… for a searchable table with a map, or type a name, WMO id or direct URL. The catalog is searched offline; only the chosen file is downloaded, once, into the weather cache.";
            public const string Category = "GalreDor";
            public const string SubCategory = "01 | Pre";

            public static class Input
            {
                public const string Search = "Station";
                public const string SearchNick = "Station";
                /// <summary>
                /// The stored value is the file's own name. A free-text search picks the match
                /// nearest the site, and a direct EPW or ZIP URL skips the search.
                /// </summary>
                public const string SearchDesc = "Which climate file to use. Click the widget and choose Browse library… to pick from the catalog with a map and a spec sheet; the value stored is the file's own name (e.g. DEU_BE_Berlin-Tempelhof.AP.103840_TMYx.2009-2023). A station name, WMO id, country or dataset year still works as a search — the best match nearest the site wins — and a direct EPW or ZIP URL is downloaded as-is.";

                public const string Latitude = "Latitude";
                public const string LatitudeNick = "Lat";
                /// <summary>
                /// Latitude alone does not count as a site. Without a full pair the document's
                /// anchor point is used, and without that the catalog keeps publisher order.
                /// </summary>
                public const string LatitudeDesc = "Site latitude in decimal degrees (north positive). With a site, the browser lists the nearest stations first, every row states its distance, and the map shows both. Optional, and only as a pair with Longitude: a lone latitude is not a site. Left empty, the document's Earth Anchor Point is the site when one is set; otherwise the catalog is listed in publisher order.";

                public const string Longitude = "Longitude";
                public const string LongitudeNick = "Lon";
                public const string LongitudeDesc = "Site longitude in decimal degrees (east positive). See Latitude.";

                public const string Folders = "Folders";
                public const string FoldersNick = "Dirs";
                /// <summary>
                /// Scanned recursively. Each file's LOCATION header gives its position, so files
                /// need no separate coordinates.
                /// </summary>
                public const string FoldersDesc = "Extra folders of .epw files to list beside the online catalogs — a studio library, measured AMY years, or a Morph Weather output folder (whose files are labelled with their scenario and horizon). Scanned recursively; each file's own LOCATION header supplies its position.";
            }

            public static class Output
            {
                public const string EpwFile = "EPW File";
                public const string EpwFileNick = "EPW";
                public const string EpwFileDesc = "Path to the downloaded EPW weather file.";
                public const string Log = "Logs";
                public const string LogNick = "L";
                public const string LogDesc = "Execution log.";

                public const string Stations = "Stations";
                public const string StationsNick = "Stn";
                public const string StationsDesc = "The catalog entries that matched, nearest the site first. One line per file: name, dataset, source and distance.";

                public const string Station = "Station";
                public const string StationNick = "S";
                public const string StationDesc = "What the chosen file is: station, period, publisher, WMO id, position, elevation, time zone, ASHRAE climate zone and the design conditions its publisher states.";

                public const string ExtraFiles = "Extra Files";
                public const string ExtraFilesNick = "X";
                public const string ExtraFilesDesc = "The .stat and .ddy files that came with the EPW, when the publisher ships them — design days and the climate summary. Empty for a file that has none.";

                public const string SiteLatitude = "Site Latitude";
                public const string SiteLatitudeNick = "Lat";
                /// <summary>
                /// A half-given pair is replaced by the anchor point, and with no full site the
                /// output is empty. This is the site's position, not the station's, which can be
                /// tens of km away.
                /// </summary>
                public const string SiteLatitudeDesc = "Latitude of the SITE in decimal degrees (north positive): the Latitude/Longitude inputs when BOTH are given, else the document's Earth Anchor Point (which also replaces a half-given pair); empty when neither gives a full site — half a site is not a site. NOT the weather station's position — that is Deconstruct Weather's Latitude, and a station can sit tens of km from the site (an airfield, usually, whose open land cover is the wrong answer). Wire it into Land Cover Roughness's Latitude so land cover and terrain are fetched where the model is. Available as soon as the site is known, before any file is downloaded.";

                public const string SiteLongitude = "Site Longitude";
                public const string SiteLongitudeNick = "Lon";
                /// <summary>
                /// Comes from the same source as Site Latitude, so the two always describe the same
                /// point.
                /// </summary>
                public const string SiteLongitudeDesc = "Longitude of the SITE in decimal degrees (east positive), from the same source as Site Latitude — never the weather station's. Wire it into Land Cover Roughness's Longitude.";
            }
        }

        /// <summary>
        /// Shared message texts not tied to one component.
        /// </summary>
        public static class General
        {
            /// <summary>
            /// Messages reused across components. Only ErrorReadingCase carries a format
            /// placeholder.
            /// </summary>
            public static class Messages
            {
                /// <summary>
                /// The {0} placeholder expects one argument through string.Format, such as an
                /// exception message. The other messages have no braces.
                /// </summary>
                public const string ErrorReadingCase = "Error reading case: {0}";
                public const string BcRequired = "Boundary Conditions input is required (connect the ABL component).";
                public const string DomainRequired = "Domain Parameters input is required (connect the Box Domain component).";
                public const string BuildingsRequired = "Connect at least one closed building mesh to the Buildings input.";
                public const string NoGeometryProvided = "No geometry provided";
                public const string SpacingMustBePositive = "Spacing must be greater than 0";
            }
        }

        /// <summary>
        /// Texts for reading probe results from a wind case.
        /// </summary>
        public static class GetProbes
        {
            public const string Name = "Get Probes";
            public const string NickName = "GetProbes";
            public const string Description = "Read probe results from a wind case (one branch per direction and time step).";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Study = "Case";
                public const string StudyNick = "Case";
                public const string StudyDesc = "Wind case (from the wind case component or Load Wind Case).";
                public const string ProbeName = "Probe Name";
                public const string ProbeNameNick = "Name";
                public const string ProbeNameDesc = "Name of the probe set defined by the Probing component.";
                public const string Field = "Field";
                public const string FieldNick = "Field";
                public const string FieldDesc = "Field to read (e.g. U, p, k, epsilon).";
            }

            public static class Output
            {
                public const string TimeSteps = "Time Steps";
                public const string TimeStepsNick = "Times";
                /// <summary>
                /// Branch paths are {direction, time}: with 4 directions and 3 times there are 12
                /// branches.
                /// </summary>
                public const string TimeStepsDesc = "Sampled time steps; branch = {direction, time}.";
                public const string Probes = "Probe Values";
                public const string ProbesNick = "Values";
                public const string ProbesDesc = "Probe values (numbers or vectors); branch = {direction, time}.";
                public const string Directions = "Direction Cases";
                public const string DirectionsNick = "Cases";
                /// <summary>
                /// Entry i names the direction case at branch index {i, …} of the other outputs.
                /// </summary>
                public const string DirectionsDesc = "Direction case names matching the first branch index.";
            }
        }
        
        /// <summary>
        /// Texts for multi-face ground roughness plates. Each face becomes its own ground patch.
        /// </summary>
        public static class GroundRoughnessZones
        {
            public const string Name = "Ground Roughness";
            public const string NickName = "GroundZ0";
            public const string Description = "Assign a multi-face ground plate to the wind tunnel: each face gets its own aerodynamic roughness length z0 and becomes its own ground patch (nutkAtmRoughWallFunction). Feed into the wind case component's Ground Roughness input.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Faces = "Faces";
                public const string FacesNick = "Faces";
                /// <summary>
                /// Faces must not overlap. Together they replace the default inner ground, so a gap
                /// between faces falls outside every zone.
                /// </summary>
                public const string FacesDesc = "Ground plate faces (meshes, breps, or surfaces), one per roughness zone. Faces must not overlap each other; together they replace the default inner ground surface.";

                public const string Roughness = "Roughness Lengths";
                public const string RoughnessNick = "z0";
                /// <summary>
                /// List rule: 3 faces with z0 values 0.03, 0.5 give 0.03, 0.5, 0.5. A single value
                /// applies to every face.
                /// </summary>
                public const string RoughnessDesc = "Aerodynamic roughness length z0 (m) per face; a single value applies to all faces, a short list repeats its last value. Typical: 0.0002 water, 0.03 open grass, 0.1 parks, 0.25 scattered obstacles, 0.5 suburbs, 1.0 forest/dense city.";

                public const string Names = "Names";
                public const string NamesNick = "Names";
                public const string NamesDesc = "Optional zone names (used for the OpenFOAM patch names, e.g. rough_water).";

                public const string RefinementLevel = "Refinement Level";
                public const string RefinementLevelNick = "RefLvl";
                /// <summary>
                /// Default -1 follows the case's own ground level. A value of 0 or more pins the
                /// zones to it. Older documents keep their stored 2.
                /// </summary>
                public const string RefinementLevelDesc = "Snappy surface refinement level for the zone patches. Optional; default -1 = follow the case's own ground surface (Mesh Settings' Ground Level, else the template's), prism layers included. A level of 0 or more pins the zones to it. Documents saved before this default changed keep the level they stored (2).";
            }

            public static class Output
            {
                public const string Zones = "Ground Zones";
                public const string ZonesNick = "Zones";
                public const string ZonesDesc = "Ground roughness zone objects; plug into the wind case Ground Roughness input. The preview colours each zone by its z0 on the FIXED Davenport scale Land Cover Roughness and the ParaView scene use (pale = smooth, dark brown = rough).";
            }
        }

        /// <summary>
        /// Texts for refinement bands by height above ground. They are written as a disk with a
        /// distance table, so no surface file is needed.
        /// </summary>
        public static class HeightBands
        {
            public const string Name = "Height Bands";
            public const string NickName = "Bands";
            public const string Description = "Refine the mesh in BANDS OF HEIGHT above the ground — level 3 within 4 m, level 2 within 10 m, level 1 within 24 m — everywhere on the site, not only near buildings. This is how the pedestrian layer gets resolved across open plazas and streets that no building refinement reaches. Written as a searchableDisk with a distance table, no STL. Wire Extras into the case component's Extras input beside any Refinement Region.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Heights = "Heights";
                public const string HeightsNick = "H";
                /// <summary>
                /// Levels must not increase with height. Example: heights 4, 10, 24 with levels 3,
                /// 2, 1 put a cell at 6 m in the 10 m band, level 2.
                /// </summary>
                public const string HeightsDesc = "Band upper edges above ground (m), e.g. 4, 10, 24. Each gets the level at the same position in Levels; levels must not INCREASE with height.";

                public const string Levels = "Levels";
                public const string LevelsNick = "L";
                /// <summary>
                /// With a 16 m base cell and halving per level, levels 3, 2, 1 give 2 m, 4 m and 8
                /// m cells. A single value applies to every band.
                /// </summary>
                public const string LevelsDesc = "snappyHexMesh refinement level per band, aligned with Heights, e.g. 3, 2, 1 (each level halves the cell size). A single value applies to every band.";

                public const string Centre = "Centre";
                public const string CentreNick = "C";
                public const string CentreDesc = "Optional centre of the ground disk (its Z is the ground level). Default: the origin at Z = 0 — the domain components' ground.";

                public const string Radius = "Radius";
                public const string RadiusNick = "R";
                /// <summary>
                /// Beyond the rim, distance is measured to the rim rather than to the ground, so a
                /// disk smaller than the domain refines a widening shell around its edge.
                /// </summary>
                public const string RadiusDesc = "Radius (m) of the ground disk the bands stand on. Size it to the domain: beyond the rim, cells are refined by their distance to the rim instead of to the ground.";

                public const string RegionName = "Name";
                public const string RegionNameNick = "Name";
                public const string RegionNameDesc = "Region key (a valid OpenFOAM word).";
            }

            public static class Output
            {
                public const string Extras = "Extras";
                public const string ExtrasNick = "Extras";
                public const string ExtrasDesc = "The height-band region as case extras — wire into the case component's Extras input.";
                public const string Status = "Status";
                public const string StatusNick = "Status";
                public const string StatusDesc = "What was defined.";
            }
        }
        
        /// <summary>
        /// Texts for fetching land cover and terrain around a location, and turning them into
        /// ground zones.
        /// </summary>
        public static class LandCoverRoughness
        {
            public const string Name = "Land Cover Roughness";
            public const string NickName = "LandZ0";
            public const string Description = "Fetch land-cover polygons around a location from OpenStreetMap (open data, Overpass API) — plus surface car parks, pedestrian areas and bare ground — and classify each into an aerodynamic roughness length via the Davenport-Wieringa terrain classification, with the terrain elevation around the site (AWS Terrain Tiles, open data). Outputs ready-made ground roughness zones draped on a terrain mesh for the wind case.";
            public const string Category = "GalreDor";
            public const string SubCategory = "01 | Pre";

            public static class Input
            {
                public const string Latitude = "Latitude";
                public const string LatitudeNick = "Lat";
                /// <summary>
                /// The site, not the weather station. An EPW header's latitude is usually an
                /// airport's, kilometres away.
                /// </summary>
                public const string LatitudeDesc = "Latitude of the SITE (the point the Anchor plane maps to), decimal degrees WGS84 — wire Download Weather's Site Latitude, or read it off a map. Not an EPW header or Deconstruct Weather's Latitude: those give the weather STATION, usually an airport kilometres away.";

                public const string Longitude = "Longitude";
                public const string LongitudeNick = "Lon";
                public const string LongitudeDesc = "Longitude of the SITE, decimal degrees WGS84 (east positive) — wire Download Weather's Site Longitude, or read it off a map. Not an EPW header or Deconstruct Weather's Longitude: those give the weather STATION.";

                public const string Radius = "Radius";
                public const string RadiusNick = "R";
                /// <summary>
                /// A half-size: the default of 500 gives a 1000 m square window.
                /// </summary>
                public const string RadiusDesc = "Half-size (m) of the square query window around the location. Optional; default is 500.";

                public const string TerrainRadius = "Terrain Radius";
                public const string TerrainRadiusNick = "TR";
                /// <summary>
                /// Default 2 × Radius, 1000 m for the default Radius. Land cover beyond the terrain
                /// has no ground to sit on and is dropped with a warning.
                /// </summary>
                public const string TerrainRadiusDesc = "Half-size (m) of the terrain mesh window. Make it cover the WHOLE CFD domain floor (domain radius plus margins) — the land-cover zones only cover Radius, and the terrain must continue beyond them. Keep it at least Radius: land cover beyond the terrain has no ground to become a zone on and is left out (with a Warning). Optional; default is 2 x Radius.";

                public const string Anchor = "Anchor";
                public const string AnchorNick = "Plane";
                /// <summary>
                /// X is east and Y is north on this plane. The default is the world XY origin.
                /// </summary>
                public const string AnchorDesc = "Model-space plane the lat/lon location maps to (polygons are placed on it, X = east, Y = north). Optional; default is the world XY origin.";

                public const string RefinementLevel = "Refinement Level";
                public const string RefinementLevelNick = "RefLvl";
                public const string RefinementLevelDesc = "Snappy surface refinement level for the zone patches. Optional; default -1 = follow the case's ground level (Mesh Settings' ground refinement, prism layers included), so the land-cover floor is meshed like the ground around it. A document saved before this default keeps the level it was saved with (2).";

                public const string ColorBy = "Color By";
                public const string ColorByNick = "Color By";
                /// <summary>
                /// Display only. Changing it leaves zones, z0 values and the written case
                /// unchanged.
                /// </summary>
                public const string ColorByDesc = "How the preview and the Colored Mesh output colour the ground. 'Land use' paints each zone by what it is (water, grass & parks, forest, paved, residential, ...); 'Roughness' paints it by z0 on a FIXED logarithmic scale anchored on the eight Davenport classes (0.0002 m pale yellow to 2 m dark brown), so a z0 has the same colour in every document and component. Terrain no zone covers is grey in both. Display only: the zones, their z0 and the written case are identical either way.";

                public const string Fetch = "Fetch";
                public const string FetchNick = "Fetch";
                /// <summary>
                /// One press is one attempt. A wired toggle held true does not retry a failed
                /// download on each recompute.
                /// </summary>
                public const string FetchDesc = "Press to query OpenStreetMap (the land cover, then the paved and bare-soil surfaces) AND download the terrain tiles, in the background — the canvas stays live. Responses are cached on disk, so later solves and document opens read them offline. One press is one attempt: a Fetch held true by a wired toggle does not retry a failed download on every recompute — press again, or flip the toggle off and on. Right-click the component to cancel, or to force a refresh.";
            }

            public static class Output
            {
                public const string Zones = "Ground Zones";
                public const string ZonesNick = "Zones";
                /// <summary>
                /// The smallest polygon wins an overlap, so a lake inside a park keeps water's z0.
                /// A polygon that owns no terrain face is dropped from all four index-aligned
                /// outputs together, which keeps them aligned.
                /// </summary>
                public const string ZonesDesc = "Ground roughness zones, clipped to the query window; plug into the wind case's Ground Roughness input. Where polygons overlap, the SMALLEST wins, so a lake inside a park keeps water's z0. With a terrain, each zone is the terrain faces whose centres lie inside its outline, and the wind case re-cuts the terrain along the same outlines at write time, so the zone patches and the remaining ground always tile. A polygon that owns no terrain face (covered by smaller zones, smaller than a terrain cell, or beyond a terrain smaller than the query window) is left out of all four zone outputs, and a message counts it. Without a terrain the zones are flat plates on the anchor plane. Ground Zones, Boundaries, Roughness Lengths and Land Cover are index-aligned.";

                public const string Boundaries = "Boundaries";
                public const string BoundariesNick = "Crvs";
                /// <summary>
                /// With a terrain, outline vertices and grid crossings lie on the meshed surface.
                /// Without one, the outline sits flat on the anchor plane.
                /// </summary>
                public const string BoundariesDesc = "Closed land-cover outline per zone (index-aligned with Ground Zones), in model space. Draped on the terrain when there is one: every vertex, and every point where the outline crosses a terrain grid line or cell diagonal, lies on the surface the case meshes. Flat on the anchor plane otherwise.";

                public const string Roughness = "Roughness Lengths";
                public const string RoughnessNick = "z0";
                public const string RoughnessDesc = "Roughness length z0 (m) per zone, index-aligned with Ground Zones.";

                public const string Classes = "Land Cover";
                public const string ClassesNick = "Class";
                public const string ClassesDesc = "Davenport class and source OSM tag per zone (e.g. 'closed (landuse=forest)'), index-aligned with Ground Zones.";

                public const string Terrain = "Terrain";
                public const string TerrainNick = "T";
                /// <summary>
                /// Elevations are relative to the site, which sits at the anchor origin. Site
                /// Elevation gives the absolute value of that zero.
                /// </summary>
                public const string TerrainDesc = "The FULL terrain mesh around the site (AWS Terrain Tiles / SRTM-3DEP merge), placed on the anchor plane with elevation RELATIVE to the site (the location sits at the anchor origin); plug into the wind case Terrain input. The wind case splits the zone areas out of it at write time, so the meshed ground and the zone patches always tile without coincident surfaces. Not previewed by this component (its coloured zones cover the same surface).";

                public const string Elevation = "Site Elevation";
                public const string ElevationNick = "Elev";
                /// <summary>
                /// The datum of the Terrain mesh: a terrain point at z = 12 lies 12 m above this
                /// elevation.
                /// </summary>
                public const string ElevationDesc = "Absolute elevation (m above sea level) of the location — the datum the Terrain mesh's z=0 corresponds to.";

                public const string ColoredMesh = "Colored Mesh";
                public const string ColoredMeshNick = "Color";
                /// <summary>
                /// A copy for display and export. Editing it changes nothing in the case.
                /// </summary>
                public const string ColoredMeshDesc = "The ground as ONE vertex-coloured mesh for display and export: every zone piece in its Color By colour, plus the terrain no zone covers in grey — the tiling the wind case writes. Without a terrain, the flat zone plates. Not previewed by this component, which draws the same colours lit; wire it into a Mesh param or bake it. It is a copy: editing it changes nothing in the case.";
            }
        }

        /// <summary>
        /// Texts for drawing residuals live on the canvas. Per-phase files from a warm-up restart
        /// are stitched into one curve.
        /// </summary>
        public static class LiveResiduals
        {
            public const string Name = "Live Residuals";
            public const string NickName = "ResLive";
            public const string Description = "Draws a wind case's residual convergence directly on the Grasshopper canvas, with lightweight timed updates. Wire the case and toggle 'Live' to monitor a running simulation without an external plotter window. When a warm-up ramp is enabled the solver restarts mid-run and writes a separate residual file per phase; all phases are stitched into one continuous curve so you see the full history (warm-up + main), not just the latest phase.";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "Wind case (from the wind case component or Load Wind Case).";

                public const string Live = "Live";
                public const string LiveNick = "Live";
                public const string LiveDesc = "Set to true to enable timed live updates.";

                public const string Direction = "Wind Direction";
                public const string DirectionNick = "Dir";
                /// <summary>
                /// -1 selects the most recently updated direction instead of a fixed one.
                /// </summary>
                public const string DirectionDesc = "Wind direction (degrees) to monitor. Use -1 for the most recently updated direction.";
            }

            public static class Output
            {
                public const string File = "File";
                public const string FileNick = "F";
                public const string FileDesc = "Residuals file being monitored.";
            }
        }
        
        /// <summary>
        /// Texts for referencing an existing case folder for post-processing.
        /// </summary>
        public static class LoadStudy
        {
            public const string Name = "Load Wind Case";
            public const string NickName = "LoadCase";
            public const string Description = "Reference an existing wind case folder (mesh/ + case_NNN) for post-processing.";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class Input
            {
                public const string StudyDir = "Case Folder";
                public const string StudyDirNick = "Folder";
                /// <summary>
                /// The folder must contain mesh/ and case_NNN folders, one case folder per
                /// direction.
                /// </summary>
                public const string StudyDirDesc = "Path to the wind case folder that contains mesh/ and case_NNN folders.";
            }

            public static class Output
            {
                public const string Study = "Case";
                public const string StudyNick = "Case";
                public const string StudyDesc = "Wind case reference; plug into the post-processing components' Case input.";

                public const string Directions = "Direction Cases";
                public const string DirectionsNick = "Cases";
                public const string DirectionsDesc = "Paths of the direction case folders found in the case.";
            }
        }
        
        /// <summary>
        /// Texts for an entered inflow profile that replaces the log-law ABL.
        /// </summary>
        public static class ManualInflow
        {
            public const string Name = "Manual Inflow Profile";
            public const string NickName = "Inflow";
            /// <summary>
            /// Worked example of the epsilon formula: Cmu = 0.09 gives a square root of 0.3, and
            /// with k = 1 and dU/dz = 0.1 epsilon is 0.3·1·0.1 = 0.03.
            /// </summary>
            public const string Description = "Define inflow boundary conditions from a manually entered vertical profile (z/zR, U/UR, k/UR^2) instead of the parametric ABL log-law. Writes fixedProfile inlet conditions for U, k and epsilon. epsilon is derived from the profile as epsilon(z) = Cmu^0.5 * k(z) * d(U)/dz.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";
            
            public static class Input
            {
                public const string WindDirection = "Wind Directions";
                public const string WindDirectionNick = "Dirs";
                /// <summary>
                /// The default is flow toward +X, which differs from ABL's and Uniform Flow's
                /// default of -Y. Each default is its own text.
                /// </summary>
                public const string WindDirectionDesc = "Wind directions as meteorological degrees (wind-from, clockwise from north, e.g. 0, 45, 90) or flow vectors. One solver case is created per direction; the profile magnitudes are rotated to each direction. Optional; default is flow toward +X.";

                public const string Height = "Normalized Height (z/zR)";
                public const string HeightNick = "z/zR";
                public const string HeightDesc = "List of normalized heights z/zR (z = height above ground, zR = boundary layer height).";

                public const string Velocity = "Normalized Velocity (U/UR)";
                public const string VelocityNick = "U/UR";
                public const string VelocityDesc = "List of normalized streamwise velocities U/UR at each height (UR = reference velocity at zR).";

                public const string Tke = "Normalized TKE (k/UR^2)";
                public const string TkeNick = "k/UR^2";
                public const string TkeDesc = "List of normalized turbulent kinetic energies k/UR^2 at each height.";

                public const string BoundaryLayerHeight = "Boundary Layer Height (zR)";
                public const string BoundaryLayerHeightNick = "zR";
                /// <summary>
                /// Scales heights. With the default of 250 m, z/zR = 0.04 is 10 m above ground.
                /// </summary>
                public const string BoundaryLayerHeightDesc = "Boundary layer height zR (m), used to de-normalize z/zR. Optional; default is 250.";

                public const string ReferenceVelocity = "Reference Velocity (UR)";
                public const string ReferenceVelocityNick = "UR";
                /// <summary>
                /// Scales velocity and TKE. With UR = 7.8, U/UR = 0.8 gives 6.24 m/s, and k/UR² =
                /// 0.01 gives 0.01·60.84 ≈ 0.61 m²/s².
                /// </summary>
                public const string ReferenceVelocityDesc = "Reference velocity UR at zR (m/s), used to de-normalize U/UR and k/UR^2. Optional; default is 7.8.";

                public const string Cmu = "Cmu";
                public const string CmuNick = "Cmu";
                public const string CmuDesc = "Turbulence model constant Cmu used to derive epsilon from the profile. Optional; default is 0.09.";
            }

            public static class Output
            {
                public const string BoundaryConditions = "Boundary Conditions";
                public const string BoundaryConditionsNick = "BC";
                /// <summary>
                /// One direction only, per this text, even though the input accepts a list.
                /// </summary>
                public const string BoundaryConditionsDesc = "Manual-profile inflow boundary conditions (single direction); plug into the wind case BC input.";

                public const string WindDirection = "Wind Vectors";
                public const string WindDirectionNick = "Vectors";
                public const string WindDirectionDesc = "Resolved unit flow vector for the inflow direction.";
            }
        }

        /// <summary>
        /// Texts for snappyHexMesh and blockMesh refinement settings.
        /// </summary>
        public static class MeshSettings
        {
            public const string Name = "Mesh Settings";
            public const string NickName = "MeshSettings";
            public const string Description = "Configure mesh refinement, layers, and grading for GalreDor.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";
            
            public static class Input
            {
                public const string RefinementBoxLevel = "Refinement Box Level";
                public const string RefinementBoxLevelNick = "RefLvl";
                public const string RefinementBoxLevelDesc = "Refinement level inside the refinement box (higher is finer). Optional; default is 2.";
                
                public const string BuildingSurfaceLevel = "Building Surface Level";
                public const string BuildingSurfaceLevelNick = "BldgLvl";
                public const string BuildingSurfaceLevelDesc = "Refinement level for building surfaces. Optional; default is 2.";
                
                public const string BuildingFeatureLevel = "Building Feature Level";
                public const string BuildingFeatureLevelNick = "FeatLvl";
                public const string BuildingFeatureLevelDesc = "Refinement level for building edges and corners. Optional; default is 2.";
                
                public const string GroundSurfaceLevel = "Ground Surface Level";
                public const string GroundSurfaceLevelNick = "GroundLvl";
                public const string GroundSurfaceLevelDesc = "Refinement level for ground/terrain surfaces. Optional; default is 2.";
                
                public const string LayerCount = "Layer Count";
                public const string LayerCountNick = "Layers";
                public const string LayerCountDesc = "Number of prism layers to add. Optional; default is 4.";
                
                public const string AddLayers = "Add Layers";
                public const string AddLayersNick = "AddLayers";
                public const string AddLayersDesc = "Enable prism layer addition. Optional; default is false.";

                public const string Snap = "Snap";
                public const string SnapNick = "Snap";
                public const string SnapDesc = "Snap the castellated mesh to the input geometry surfaces. Default is true (snapping on).";

                public const string GradingHorizontal = "Grading Strength (Horizontal)";
                public const string GradingHorizontalNick = "GradXY";
                /// <summary>
                /// From 1 (uniform) to 10, where cells concentrate over the building and coarsen
                /// toward the domain edges.
                /// </summary>
                public const string GradingHorizontalDesc = "Adaptive grading strength in X/Y: 1 = uniform, up to 10 = cells concentrate hard over the building and coarsen toward the domain edges.";
                
                public const string GradingVertical = "Grading Strength (Vertical)";
                public const string GradingVerticalNick = "GradZ";
                public const string GradingVerticalDesc = "Adaptive grading strength in Z: 1 = uniform, up to 10 = cells concentrate over the building height and coarsen aloft.";
                
                public const string AdaptiveGrading = "Adaptive Grading";
                public const string AdaptiveGradingNick = "Adaptive";
                public const string AdaptiveGradingDesc = "Enable adaptive grading near buildings. Optional; default is true.";

                public const string CellsBetweenLevels = "Cells Between Levels";
                public const string CellsBetweenLevelsNick = "nCells";
                /// <summary>
                /// The default of -1 keeps the prior rule: 8 buffer cells when Add Layers is on,
                /// otherwise the template's 4.
                /// </summary>
                public const string CellsBetweenLevelsDesc = "snappyHexMesh nCellsBetweenLevels: how many buffer cells separate two refinement levels. Higher is a gentler transition (and more cells). Optional; -1 keeps the existing behaviour — 8 when Add Layers is on, otherwise the template's 4.";

                public const string WakeRefinement = "Wake Refinement";
                public const string WakeRefinementNick = "Wake";
                /// <summary>
                /// Same text as Box Domain's Wake Refinement: a downwind multiple of the base
                /// padding, 3 by default.
                /// </summary>
                public const string WakeRefinementDesc = "How far the refinement box extends downwind into the building's wake, as a multiple of the base padding (1 = symmetric, 3 = best-practice default). Upwind/lateral stay at the base.";
            }

            public static class Output
            {
                public const string MeshSettings = "Mesh Settings";
                public const string MeshSettingsNick = "MeshSet";
                public const string MeshSettingsDesc = "Mesh settings for snappyHexMesh and blockMesh.";
            }
        }

        /// <summary>
        /// Texts for monitoring meshing progress from log files.
        /// </summary>
        public static class MeshingProgress
        {
            public const string Name = "Meshing Progress";
            public const string NickName = "MeshProgress";
            public const string Description = "Monitor blockMesh, surfaceFeatures, and snappyHexMesh progress from the mesh case logs.";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class Input
            {
                public const string Study = "Case";
                public const string StudyNick = "Case";
                public const string StudyDesc = "Wind case (from the wind case component or Load Wind Case) whose mesh progress to monitor.";

                public const string Live = "Live";
                public const string LiveNick = "Live";
                /// <summary>
                /// Re-reads the logs once a second while true, so no external timer is needed.
                /// </summary>
                public const string LiveDesc = "Set to true to re-read the meshing logs once a second — no external timer needed.";
            }

            public static class Output
            {
                public const string Progress = "Progress";
                public const string ProgressNick = "Progress";
                /// <summary>
                /// A fraction from 0 to 1, unlike ML Model's 0-100 percentage.
                /// </summary>
                public const string ProgressDesc = "Estimated meshing progress from 0 to 1.";

                public const string Phase = "Phase";
                public const string PhaseNick = "Phase";
                public const string PhaseDesc = "Current meshing phase.";

                public const string Done = "Done";
                public const string DoneNick = "Done";
                public const string DoneDesc = "True when meshing has finished.";

                public const string Status = "Status";
                public const string StatusNick = "Status";
                public const string StatusDesc = "Status text (errors, remaining time).";
            }
        }

        /// <summary>
        /// Texts for the morphing engine's settings. An empty value keeps the engine's own default.
        /// </summary>
        public static class MorphSettings
        {
            public const string Name = "Morph Settings";
            public const string NickName = "MorphSet";
            public const string Description = "Engine settings for Morph Weather: climate products, spatial interpolation, uncertainty case and solar methods. Every value left empty stays on the Future Weather Generator's own default.";
            public const string Category = "GalreDor";
            public const string SubCategory = "01 | Pre";

            public static class Input
            {
                public const string Models = "Models";
                public const string ModelsNick = "M";
                public const string ModelsDesc = "Climate products (GCMs for the CMIP6 Global build, GCM-RCM pairs for CORDEX) named as the distribution names them — see Morph Weather's Available output. Empty uses the distribution's full model set.";

                public const string Ensemble = "Ensemble";
                public const string EnsembleNick = "E";
                public const string EnsembleDesc = "Also produce the multi-model ensemble mean. This is the file most studies report.";

                public const string Interpolation = "Interpolation";
                public const string InterpolationNick = "I";
                public const string InterpolationDesc = "How the monthly climate signal is interpolated from the model grid to the site: IDW (inverse distance over four valid points), NP (nearest point), AVG4P (four-point mean), BI (bilinear), SCI/SGBI/STBI (structured-grid variants).";

                public const string Uncertainty = "Uncertainty";
                public const string UncertaintyNick = "U";
                public const string UncertaintyDesc = "Which case of the model spread to take: CENTRAL, the sigma shifts, or the WARM_DRY / WARM_HUMID / HIGH_SOLAR / LOW_SOLAR corners.";

                public const string Sigma = "Sigma";
                public const string SigmaNick = "s";
                /// <summary>
                /// Only read by the sigma-based uncertainty variants. It is ignored for CENTRAL and
                /// the corner cases.
                /// </summary>
                public const string SigmaDesc = "Sigma multiplier for the sigma-based uncertainty variants.";

                public const string WinterShift = "Winter Shift";
                public const string WinterShiftNick = "Ws";
                public const string WinterShiftDesc = "Extra winter dry-bulb spread in K, on top of the morphed signal. 0 leaves it alone.";

                public const string SummerShift = "Summer Shift";
                public const string SummerShiftNick = "Ss";
                public const string SummerShiftDesc = "Extra summer dry-bulb spread in K, on top of the morphed signal. 0 leaves it alone.";

                public const string Decomposition = "Decomposition";
                public const string DecompositionNick = "D";
                public const string DecompositionDesc = "Solar decomposition model used to rebuild the direct/diffuse split, e.g. MULTIMODEL_CONSTRAINED_ENSEMBLE. Your jar's help lists the installed set.";

                public const string Illuminance = "Illuminance";
                public const string IlluminanceNick = "L";
                public const string IlluminanceDesc = "Illuminance model used to recompute the lux columns, e.g. PEREZ_1990.";

                public const string PresentDay = "Present Day";
                public const string PresentDayNick = "P";
                public const string PresentDayDesc = "Also write the present-day control file, processed through the same chain — the honest baseline to compare a future file against.";

                public const string Threads = "Threads";
                public const string ThreadsNick = "N";
                /// <summary>
                /// Empty or 0 leaves the thread count to the engine.
                /// </summary>
                public const string ThreadsDesc = "Worker threads for the morphing engine. Empty or 0 leaves the count to the engine.";
            }

            public static class Output
            {
                public const string Settings = "Settings";
                public const string SettingsNick = "C";
                public const string SettingsDesc = "Settings for Morph Weather.";
            }
        }

        /// <summary>
        /// Texts for morphing a present-day EPW into future-climate files with an external Java
        /// engine.
        /// </summary>
        public static class MorphWeather
        {
            public const string Name = "Morph Weather";
            public const string NickName = "Morph";
            public const string Description = "Morph a present-day EPW into future-climate EPWs with the Future Weather Generator (future-weather-generator.adai.pt), then feed the result to any GalreDor workflow. Needs Java 17+ and the generator's .jar, which GalreDor does not ship: download the distribution you need (CMIP6 Global, CORDEX-CMIP5 Europe, …) into ~/GalreDor/FWG. The tool is licensed CC BY-NC-SA 4.0 — noncommercial use, attribution required.";
            public const string Category = "GalreDor";
            public const string SubCategory = "01 | Pre";

            public static class Input
            {
                public const string OutputFolder = "Output Folder";
                public const string OutputFolderNick = "Dir";
                /// <summary>
                /// One subfolder per baseline EPW. Unwired, output goes under the user's home
                /// folder.
                /// </summary>
                public const string OutputFolderDesc = "Folder the morphed weather files are written to (one subfolder per baseline EPW). Unwired: ~/GalreDor/FutureWeather.";

                public const string Epw = "EPW";
                public const string EpwNick = "W";
                public const string EpwDesc = "Path to the present-day EPW to morph — wire it straight from Download Weather.";

                public const string Scenarios = "Scenarios";
                public const string ScenariosNick = "S";
                /// <summary>
                /// Scenario names follow the installed distribution, and the Available output lists
                /// what it accepts.
                /// </summary>
                public const string ScenariosDesc = "Emission pathways to generate, as the installed distribution names them (CMIP6 Global: ssp126, ssp245, ssp370, ssp585; CORDEX builds: rcp26, rcp45, rcp85). Empty runs the distribution's full default set. The Available output lists what your jar actually offers.";

                public const string Timeframes = "Timeframes";
                public const string TimeframesNick = "T";
                public const string TimeframesDesc = "Future periods to generate, e.g. 2050 and 2080 (the CMIP6 Global build centres them on 2036-2065 and 2066-2095). Empty runs the distribution's defaults.";

                public const string Settings = "Settings";
                public const string SettingsNick = "C";
                public const string SettingsDesc = "Optional Morph Settings — climate products, interpolation, uncertainty case, solar methods. Unwired, the generator runs on its own defaults.";

                public const string Jar = "FWG Jar";
                public const string JarNick = "J";
                /// <summary>
                /// Lookup order: ~/GalreDor/FWG, then Downloads, then the GALREDOR_FWG_JAR environment
                /// variable.
                /// </summary>
                public const string JarDesc = "Path to the Future Weather Generator .jar. Unwired, GalreDor looks in ~/GalreDor/FWG, then Downloads, then the GALREDOR_FWG_JAR environment variable.";

                public const string Run = "Run";
                public const string RunNick = "R";
                /// <summary>
                /// Runs can last minutes to hours. Cancelling is done from the right-click menu.
                /// </summary>
                public const string RunDesc = "Morph the weather file. A full multi-model run takes minutes to hours; cancel from the right-click menu.";
            }

            public static class Output
            {
                public const string EpwFiles = "EPW Files";
                public const string EpwFilesNick = "EPW";
                public const string EpwFilesDesc = "Paths of the morphed weather files, one per scenario / period / model.";

                public const string Labels = "Labels";
                public const string LabelsNick = "L";
                /// <summary>
                /// Aligned with EPW Files. Each label joins scenario, timeframe and model with
                /// underscores.
                /// </summary>
                public const string LabelsDesc = "What each file represents, aligned with EPW Files (e.g. ssp370_2050_ensemble).";

                public const string Available = "Available";
                public const string AvailableNick = "A";
                /// <summary>
                /// Read from the jar's own help output, so it reflects whichever distribution is
                /// installed.
                /// </summary>
                public const string AvailableDesc = "The scenarios, periods and climate products the installed jar reports — read from its own help output, so it is correct for whichever distribution you have.";

                public const string Log = "Logs";
                public const string LogNick = "Log";
                public const string LogDesc = "The run's full log, one line per item.";
            }
        }

        /// <summary>
        /// Texts for opening direction cases in the external viewer. This class has an Input class
        /// but no Output class.
        /// </summary>
        public static class Paraview
        {
            public const string Name = "Open In ParaView";
            public const string NickName = "ParaView";
            public const string Description = "Open a wind case's direction cases in ParaView. All directions are added to the ParaView pipeline browser; click Apply on the ones you want to load (nothing is loaded automatically).";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";
            
            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "Wind case (from the wind case component or Load Wind Case), indoor or UMF case — or a FluidX3D / LBM case path (the respective Run component's Case output).";
                
                public const string Open = "Open";
                public const string OpenNick = "Open";
                public const string OpenDesc = "Set to true to launch ParaView with all direction cases.";
                
                public const string BoundaryConditions = "Boundary Conditions";
                public const string BoundaryConditionsNick = "BC";
                public const string BoundaryConditionsDesc = "ABL or Uniform Flow boundary conditions (provides simulated directions, reference speeds, z0, zRef). Required for comfort analysis.";
                
                public const string EpwPath = "EPW Path";
                public const string EpwPathNick = "EPW";
                /// <summary>
                /// Comfort is computed at 1.5 m, and only when BC is also wired.
                /// </summary>
                public const string EpwPathDesc = "Path to an EPW weather file. When provided together with BC, the ParaView script computes pedestrian wind comfort at 1.5 m.";
            }
        }
        
        /// <summary>
        /// Texts for opening the web residual plotter. Like the viewer class, it has only an Input
        /// class.
        /// </summary>
        public static class PlotResiduals
        {
            public const string Name = "Plot Residuals";
            public const string NickName = "Residuals";
            public const string Description = "Open the web-based residual plotter for a wind case's convergence history (one trace per direction).";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "Wind case (from the wind case component or Load Wind Case).";

                public const string Plot = "Plot";
                public const string PlotNick = "Plot";
                public const string PlotDesc = "Set to true to open the residual plotter in your browser.";
            }
        }
        
        /// <summary>
        /// Texts for a pollutant emission volume read back as a passive concentration field.
        /// </summary>
        public static class PollutantSource
        {
            public const string Name = "Pollutant Source";
            public const string NickName = "Pollutant";
            public const string Description = "Define a pollutant emission source for the wind study: a closed volume (stack tip, traffic corridor box, exhaust vent) releasing a named species at a mass rate. Wire into the GalreDor Case component's Sources input; the species is transported as a passive scalar with turbulent diffusivity (Sct) on every direction case, and the concentration field (kg/m3) is read back by probing the species name.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Geometry = "Geometry";
                public const string GeometryNick = "Geo";
                /// <summary>
                /// A volume thinner than the local cells selects no cells, so a thin source emits
                /// nothing until it is thickened or refined.
                /// </summary>
                public const string GeometryDesc = "Closed mesh of the emitting volume, in metres. Thinner than the local mesh cells selects no cells — thicken it or refine around it.";
                public const string Species = "Species";
                public const string SpeciesNick = "Species";
                public const string SpeciesDesc = "Field name of the emitted species — pick a common one from the dropdown or type any OpenFOAM word. Sources sharing a name solve as ONE concentration field; distinct names each add a transport solve per iteration.";
                public const string Rate = "Rate";
                public const string RateNick = "kg/s";
                /// <summary>
                /// The transport is linear, so results scale with the rate: 2e-6 kg/m3 at 0.01 kg/s
                /// becomes 4e-6 at 0.02 kg/s with no re-run.
                /// </summary>
                public const string RateDesc = "Total emission of this source in kg/s. The transport is linear, so results rescale to any other rate without re-running.";
                public const string Schmidt = "Schmidt";
                public const string SchmidtNick = "Sct";
                /// <summary>
                /// Default 0.7. A lower Sct means more turbulent diffusion, so the plume spreads
                /// faster.
                /// </summary>
                public const string SchmidtDesc = "Turbulent Schmidt number of the species (default 0.7, standard for atmospheric dispersion). Lower spreads the plume faster.";
            }

            public static class Output
            {
                public const string Source = "Source";
                public const string SourceNick = "Src";
                public const string SourceDesc = "The source object for the GalreDor Case component's Sources input.";
            }
        }

        /// <summary>
        /// Texts for probing fields on a solved case. Inside Probe.Input the member Name means
        /// "Probe Name" and hides the outer Probe.Name; use Probe.Name to reach the component
        /// title.
        /// </summary>
        public static class Probe
        {
            public const string Name = "Probe";
            public const string NickName = "Probe";
            public const string Description = "Sample fields at points on a solved case, post-hoc. With Run it writes a probes function and runs postProcess on the requested Time (latest by default), then reads the results; without Run it reads existing results. Works on a wind case (one sub-result per direction) or a loaded case.";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "What to probe: a solved case (wind / loaded / UMF / indoor), or the Case output of LBM Case / LBM Run for either lattice-Boltzmann engine — OpenLB (its final time-averaged field, U only) or FluidX3D (its VTK export, resolved automatically).";
                public const string Points = "Points";
                public const string PointsNick = "Pts";
                public const string PointsDesc = "Probe points in model space. Required when Run is true.";
                public const string Fields = "Field";
                public const string FieldsNick = "Field";
                public const string FieldsDesc = "Field to sample, from the dropdown of common OpenFOAM fields (U, p, k, epsilon, …). Type or wire any other field name for a custom quantity. For a FluidX3D VTK directory: \"rho\"/\"density\" → density, otherwise velocity.";
                public const string Region = "Region";
                public const string RegionNick = "Region";
                public const string RegionDesc = "Region to probe; leave empty for single-region (wind) cases.";
                /// <summary>
                /// This field's name hides the enclosing Probe.Name within Input, so an unqualified
                /// Name here resolves to "Probe Name".
                /// </summary>
                public const string Name = "Probe Name";
                public const string NameNick = "Name";
                public const string NameDesc = "Name of the probe set. Optional — if left blank, a unique name is generated automatically (adjective-animal-place-noun, e.g. swift-otter-fjord-lantern).";
                public const string Time = "Time";
                public const string TimeNick = "Time";
                /// <summary>
                /// Accepted forms: empty, a written time, all, and for some results avg or
                /// avg:START-END. For example, avg:120-360 averages 120 s to 360 s and skips the
                /// spin-up.
                /// </summary>
                public const string TimeDesc = "Result time to probe: empty = latest written time, a number = that written time, all = every written time still on disk. Times that were purged (Keep Time Steps) cannot be probed. FluidX3D results also accept avg (mean over every written time) and avg:START-END (mean over a window in seconds, e.g. avg:120-360 to skip the spin-up transient).";
                public const string Engine = "Engine";
                public const string EngineNick = "Engine";
                public const string EngineDesc = "OpenFOAM engine used to run post-processing: BlueCFD, WSL, or Docker. Select the same runtime used to solve the case.";
                public const string Run = "Run";
                public const string RunNick = "Run";
                /// <summary>
                /// True runs post-processing at the Time input and then reads the results. False
                /// reads existing results only.
                /// </summary>
                public const string RunDesc = "True: run postProcess to sample the requested time (Time input), then read. False: read existing results only.";
            }

            public static class Output
            {
                public const string Values = "Values";
                public const string ValuesNick = "Values";
                /// <summary>
                /// Branch paths are {sub-result, field, time}, with one item per point.
                /// </summary>
                public const string ValuesDesc = "Probe values (numbers or vectors); branch = {sub-result, field, time}, items = one per point.";
                public const string TimeSteps = "Time Steps";
                public const string TimeStepsNick = "Times";
                public const string TimeStepsDesc = "Sampled time steps; branch = {sub-result, field}.";
                public const string SubResults = "Sub-Results";
                public const string SubResultsNick = "Subs";
                public const string SubResultsDesc = "Sub-result labels matching the first branch index (e.g. wind direction case names).";
            }
        }

        /// <summary>
        /// Texts for reading tabular function-object output under postProcessing/.
        /// </summary>
        public static class ReadResults
        {
            public const string Name = "Read Results";
            public const string NickName = "Results";
            public const string Description = "Read what a case's function objects wrote under postProcessing/ — forces, force coefficients, y+, flow rates, volume/surface field values, probe histories, sampled profiles — as columns of numbers, with per-column statistics. One grammar reads every tabular file OpenFOAM writes there, including function objects GalreDor has never heard of. Restart slices of a time series are stitched with the later run winning; a sampled profile is one snapshot per time.";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "A written case: a wind study (one sub-result per direction), a loaded study, a UMF case, an indoor case, or a path to a case folder.";

                public const string Dataset = "Dataset";
                public const string DatasetNick = "Dataset";
                /// <summary>
                /// The key is function/file, or just the function name when it writes one file.
                /// Empty reads the only dataset present.
                /// </summary>
                public const string DatasetDesc = "Which output to read, as function/file (e.g. forces/force.dat, probes/U, air/probes/T for a region-nested UMF case) or just the function name when it writes one file. Leave empty to read the only dataset present; the Datasets output always lists what is available.";

                public const string Time = "Time";
                public const string TimeNick = "Time";
                /// <summary>
                /// Used only for profiles, where column 0 is distance. A time series ignores it and
                /// is always stitched.
                /// </summary>
                public const string TimeDesc = "For a sampled PROFILE (a file whose first column is distance, not time): which snapshot to read — empty = the latest start time, a number = that start time, all = every snapshot as a separate branch. Ignored for a time series, whose restart slices are always stitched.";

                public const string Refresh = "Refresh";
                public const string RefreshNick = "Refresh";
                /// <summary>
                /// Momentary. Results are cached until inputs or files change, so a running solve
                /// needs Refresh to show new rows.
                /// </summary>
                public const string RefreshDesc = "Re-read the files now. Momentary. Results are read off the solution thread and cached until the inputs or the files change; a solve still writing to the case needs this to pick up new rows.";
            }

            public static class Output
            {
                public const string Values = "Values";
                public const string ValuesNick = "Values";
                /// <summary>
                /// Column 0 (time or distance) goes to Times, so Values branch {s, 0} is the first
                /// data column after it.
                /// </summary>
                public const string ValuesDesc = "The numbers: branch = {sub-result, column}, items = one per row. Column 0 (time or distance) is on the Times output, not here.";
                public const string Names = "Names";
                public const string NamesNick = "Names";
                public const string NamesDesc = "Column names in Values order, taken from the file's own header — OpenFOAM's names where it writes them (total_x), component suffixes (U_x) where it does not, probe coordinates folded in.";
                public const string Times = "Times";
                public const string TimesNick = "Times";
                public const string TimesDesc = "The independent variable per sub-result: solver time for a series, distance for a profile.";
                public const string Stats = "Stats";
                public const string StatsNick = "Stats";
                /// <summary>
                /// Worked example: for 1000 rows the tail mean covers the last 200 (a fifth) and
                /// the stationarity test covers the last 500 (half).
                /// </summary>
                public const string StatsDesc = "One line per column: last value, tail mean (final fifth — what a report quotes), min, max, sample count, and for a time series whether it has SETTLED by the KPSS stationarity test over the trailing half, with the two-fifths drift as a reading aid.";
                public const string Datasets = "Datasets";
                public const string DatasetsNick = "Datasets";
                public const string DatasetsDesc = "Every tabular dataset found under postProcessing/, as function/file keys.";
                public const string Log = "Log";
                public const string LogNick = "Log";
                public const string LogDesc = "What was read, from where, and anything that was dropped, replaced or skipped.";
            }
        }

        /// <summary>
        /// Texts for a custom snappyHexMesh refinement region, with the same Extras and Apply
        /// routes as Custom Function Object.
        /// </summary>
        public static class RefinementRegion
        {
            public const string Name = "Refinement Region";
            public const string NickName = "Refine";
            public const string Description = "Define a custom snappyHexMesh refinement region (a box, solid or surface) — refines the cells inside/near the geometry to the chosen level. Wire Extras into a case component so the region is written every time the case is written; or wire a written Case in and press Apply to edit the dictionaries in place (which a later re-write undoes).";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "Optional. An already-written case to edit in place — any GalreDor OpenFOAM case (wind, Outdoor+ microclimate, indoor, CHT) or a loaded study. Leave it empty and wire the Extras output into the case component instead, which is the durable route: a region applied here is erased the next time the case is written.";

                public const string Geometry = "Geometry";
                public const string GeometryNick = "Geo";
                public const string GeometryDesc = "The region geometry: a Box/closed Brep/Mesh (use mode inside/outside) or an open surface (use mode distance). Written as an STL into the mesh case.";

                public const string RegionName = "Name";
                public const string RegionNameNick = "Name";
                public const string RegionNameDesc = "Region key (a valid OpenFOAM word, e.g. \"towerWake\").";

                public const string Level = "Level";
                public const string LevelNick = "Lvl";
                public const string LevelDesc = "snappyHexMesh refinement level inside/near the region (e.g. 2). Default 2.";

                public const string Mode = "Mode";
                public const string ModeNick = "Mode";
                /// <summary>
                /// Three modes: inside and outside need a closed region, while distance works with
                /// an open surface.
                /// </summary>
                public const string ModeDesc = "inside (refine the whole closed region), outside (refine everything outside it), or distance (refine within Distance metres of the surface). Default inside.";

                public const string Distance = "Distance";
                public const string DistanceNick = "Dist";
                /// <summary>
                /// Read only in distance mode. The default 10 m refines within 10 m of the surface.
                /// </summary>
                public const string DistanceDesc = "For distance mode: refinement band width in metres. Default 10.";

                public const string Bake = "Bake";
                public const string BakeNick = "Apply";
                /// <summary>
                /// Idempotent. Meshing has to be re-run afterward for the region to take effect.
                /// </summary>
                public const string BakeDesc = "Write the region STL and snappyHexMeshDict entries into the wired Case's already-written dictionaries (idempotent). Momentary button; re-run meshing afterward to apply the new region. Not needed for the Extras route, which writes the region with the case.";
            }

            public static class Output
            {
                public const string Status = "Status";
                public const string StatusNick = "Status";
                public const string StatusDesc = "What was written, and where.";

                public const string Extras = "Extras";
                public const string ExtrasNick = "Extras";
                public const string ExtrasDesc = "The refinement region as case data. Wire this into a case component's Extras input so it is written into snappyHexMeshDict every time the case is written — including after a re-write, which is what editing the dictionaries in place cannot survive.";
            }
        }

        /// <summary>
        /// Texts for fetching buildings, terrain, trees and land cover around a location, and
        /// per-direction inlet z0.
        /// </summary>
        public static class SiteContext
        {
            public const string Name = "Site Context";
            public const string NickName = "SiteCtx";
            public const string Description = "One click from a location to the site's context: buildings with heights, bare-earth terrain, tree crowns, land-cover ground zones with their roughness, and the inlet z0 per wind direction — fetched in the background from open data and placed in a local frame centred on the location (Rhino model units). Sources: OpenStreetMap buildings (ODbL; height from the height tag or building:levels x 3 m, else the Fallback Height — never guessed silently: every building's height KIND is in the report), GEDTM30 bare-earth DTM (CC BY 4.0), the Meta/WRI 1 m canopy height map plus OSM street trees (CC BY 4.0 / ODbL), and ESA WorldCover 2021 (CC BY 4.0). GlobalBuildingAtlas' PREDICTED heights (the campaign source) need DuckDB and are offered by galredor-cli site-context instead. Results are cached on disk, so a reopened document shows its context without a new fetch.";
            public const string Category = "GalreDor";
            public const string SubCategory = "01 | Pre";

            public static class Input
            {
                public const string Latitude = "Latitude";
                public const string LatitudeNick = "Lat";
                /// <summary>
                /// With neither coordinate wired, the document's anchor point is used, and its
                /// model point and north become the Anchor.
                /// </summary>
                public const string LatitudeDesc = "Latitude of the SITE, decimal degrees WGS84. Optional: with neither Latitude nor Longitude wired, the document's Earth Anchor Point is used (and its model point and north become the Anchor). Not an EPW header's latitude — that is the weather station.";

                public const string Longitude = "Longitude";
                public const string LongitudeNick = "Lon";
                public const string LongitudeDesc = "Longitude of the SITE, decimal degrees WGS84, east positive. Optional, as Latitude.";

                public const string Radius = "Radius";
                public const string RadiusNick = "R";
                /// <summary>
                /// Default 500 and capped at 3000. Buildings crossing the edge are clipped to the
                /// square.
                /// </summary>
                public const string RadiusDesc = "Half-size (m) of the square the buildings, trees and ground zones cover. Buildings straddling the edge are clipped to it. Optional; default 500, at most 3000.";

                public const string TerrainRadius = "Terrain Radius";
                public const string TerrainRadiusNick = "TR";
                /// <summary>
                /// 0 or unset means 2 × Radius. Inlet z0 is read over the 3 km beyond this edge.
                /// </summary>
                public const string TerrainRadiusDesc = "Half-size (m) of the terrain (and of the ground zones on it). Make it cover the whole CFD domain floor; the inlet z0 is read over the 3 km BEYOND it. Optional; 0 or unset = 2 x Radius.";

                public const string Anchor = "Anchor";
                public const string AnchorNick = "Plane";
                public const string AnchorDesc = "Model plane the location maps to (X = east, Y = north). Optional; default the Earth Anchor Point's plane when the site comes from it, else the world XY origin.";

                public const string Buildings = "Buildings";
                public const string BuildingsNick = "Bldg";
                public const string BuildingsDesc = "Fetch buildings (OpenStreetMap). Optional; default true.";

                public const string Terrain = "Terrain";
                public const string TerrainNick = "Terr";
                public const string TerrainDesc = "Fetch the bare-earth terrain (GEDTM30). Off = flat ground at z = 0. Optional; default true.";

                public const string Trees = "Trees";
                public const string TreesNick = "Trees";
                public const string TreesDesc = "Fetch tree crowns (canopy height map, plus mapped OSM street trees it has no crown over). Optional; default true.";

                public const string LandCover = "Land Cover";
                public const string LandCoverNick = "LC";
                public const string LandCoverDesc = "Fetch land cover (WorldCover): ground zones with z0, and z0 per wind direction. Optional; default true.";

                public const string FallbackHeight = "Fallback Height";
                public const string FallbackHeightNick = "Hf";
                /// <summary>
                /// Default 9 m, three storeys at 3 m. 0 drops such buildings instead of guessing a
                /// height.
                /// </summary>
                public const string FallbackHeightDesc = "Height (m) given to a building OSM states no height or storeys for. Such buildings are labelled 'fallback' in the report and on the mesh. 0 = leave them out. Optional; default 9 (three storeys).";

                public const string Directions = "Wind Directions";
                public const string DirectionsNick = "Dirs";
                /// <summary>
                /// Default is the eight compass points. The list should match ABL's Wind Directions
                /// so z0 per direction lines up.
                /// </summary>
                public const string DirectionsDesc = "Wind directions (meteorological degrees, wind FROM, clockwise from north) to report the upstream z0 for. Wire the same list into ABL's Wind Directions. Optional; default the eight compass points.";

                public const string Fetch = "Fetch";
                public const string FetchNick = "Fetch";
                /// <summary>
                /// One press is one attempt, with the same rule as Land Cover Roughness's Fetch.
                /// </summary>
                public const string FetchDesc = "Press to fetch every selected layer in the background — the canvas stays live. One press is one attempt: a Fetch held true by a wired toggle does not retry a failed fetch on every recompute. Right-click to cancel, or to refresh from the sources.";
            }

            public static class Output
            {
                public const string Buildings = "Buildings";
                public const string BuildingsNick = "Bldg";
                /// <summary>
                /// Example: ground heights under a footprint of 10, 12 and 15 m with a 20 m height
                /// give a roof at 32 m (median 12 + 20) and a base at -10 m (lowest 10 minus 20).
                /// </summary>
                public const string BuildingsDesc = "One closed mesh per building, seated on the terrain (roof = median ground + height; the base reaches 20 m below the lowest ground under it so it pierces the terrain, or stands on z = 0 without terrain). Each mesh carries its height, height kind and OSM id as user strings. Plug into the wind case's Buildings.";

                public const string Heights = "Building Heights";
                public const string HeightsNick = "H";
                public const string HeightsDesc = "Height (m) above the median ground per building, index-aligned with Buildings.";

                public const string HeightKinds = "Height Sources";
                public const string HeightKindsNick = "HSrc";
                /// <summary>
                /// osm:levels is storeys × 3 m, so 5 levels give 15 m.
                /// </summary>
                public const string HeightKindsDesc = "Where each height came from, index-aligned with Buildings: osm:height (a mapped height), osm:levels (storeys x 3 m) or fallback (your Fallback Height).";

                public const string Terrain = "Terrain";
                public const string TerrainNick = "T";
                public const string TerrainDesc = "Bare-earth terrain mesh (GEDTM30), elevation RELATIVE to the ground at the location. Empty when the Terrain layer is off or the DTM host was unreachable (then the report says so and everything stands on flat ground).";

                public const string Elevation = "Site Elevation";
                public const string ElevationNick = "Elev";
                public const string ElevationDesc = "Absolute elevation (m above sea level) of the ground at the location — the terrain's z = 0.";

                public const string Crowns = "Tree Crowns";
                public const string CrownsNick = "Crowns";
                /// <summary>
                /// Columns start at 0.41 × tree height, so a 20 m tree's crown starts at 8.2 m.
                /// </summary>
                public const string CrownsDesc = "Tree crown volumes, one mesh per cluster of the canopy map (4 m columns from 0.41 x tree height to the top) and one per mapped OSM tree the map has no crown over. Plug into the Tree component's Geometry, one Tree per crown.";

                public const string TreePoints = "Tree Points";
                public const string TreePointsNick = "TPts";
                public const string TreePointsDesc = "Every mapped OSM tree (natural=tree, and tree_row every 8 m) at its ground point, whether or not it got its own crown.";

                public const string TreeHeights = "Tree Heights";
                public const string TreeHeightsNick = "TH";
                /// <summary>
                /// The height tag is used when mapped, else 10 m. Index-aligned with Tree Points.
                /// </summary>
                public const string TreeHeightsDesc = "Height (m) per tree point: the mapped height tag, else 10 m. Index-aligned with Tree Points.";

                public const string Zones = "Ground Zones";
                public const string ZonesNick = "Zones";
                /// <summary>
                /// The inner radius uses the resolved table (built 0.03 m, tree 0.1 m) and the
                /// outer area the upstream one, so one class can carry two z0 values.
                /// </summary>
                public const string ZonesDesc = "The terrain split by land use (WorldCover), one mesh per region and class, coloured by z0 on the fixed Davenport scale. Inside Radius the ground is read by the RESOLVED table (built = the street between the meshed buildings, 0.03 m; tree = forest floor under a fetched crown, 0.1 m), beyond it by the upstream one. Wire with Roughness Lengths and Land Cover into Ground Roughness.";

                public const string Roughness = "Roughness Lengths";
                public const string RoughnessNick = "z0";
                public const string RoughnessDesc = "z0 (m) per ground zone, index-aligned with Ground Zones.";

                public const string Classes = "Land Cover";
                public const string ClassesNick = "Class";
                public const string ClassesDesc = "Zone name per ground zone (region_class, e.g. core_built, ring_water), index-aligned with Ground Zones — usable as Ground Roughness' Names.";

                public const string DirectionsOut = "Wind Directions";
                public const string DirectionsOutNick = "Dirs";
                public const string DirectionsOutDesc = "The directions z0 per Direction is aligned with.";

                public const string Z0PerDirection = "z0 per Direction";
                public const string Z0PerDirectionNick = "z0[]";
                /// <summary>
                /// The log-mean is the exponential of the mean of ln z0: 0.03 and 0.3 give about
                /// 0.095. A missing sector is filled, never left empty, so later directions keep
                /// their place in the list.
                /// </summary>
                public const string Z0PerDirectionDesc = "Upstream z0 (m) per wind direction: the log-mean of the land cover over the 3 km the wind crosses before the terrain edge, ±15°. Wire into ABL's z0 per Direction. A sector with no classified land (off the WorldCover map) gets the log-mean of the other directions, with a Warning naming it — never a gap, which would shift every later direction's z0.";

                public const string Report = "Report";
                public const string ReportNick = "Report";
                public const string ReportDesc = "Provenance, as JSON: every source, licence, date, count, what was left out and why, and the building heights by KIND.";
            }
        }

        /// <summary>
        /// Texts for solver-side streamlines traced through the mesh.
        /// </summary>
        public static class Streamlines
        {
            public const string Name = "Streamlines";
            public const string NickName = "Streamlines";
            public const string Description = "Extract solver-side streamlines from a solved case with OpenFOAM's streamlines function object (particles tracked through the actual mesh — accurate in refined near-building cells, unlike tracing a probed field). With Run it writes the function-object dict and runs postProcess on the requested Time, then reads the tracks; without Run it reads existing tracks.";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "Solved wind case or loaded study to extract streamlines from.";

                public const string SeedLine = "Seed Line";
                public const string SeedLineNick = "Line";
                /// <summary>
                /// Seeds Seed Count points along the line. Wired Seed Points override it.
                /// </summary>
                public const string SeedLineDesc = "Line to seed uniformly with Seed Count particles (e.g. a vertical line upstream of the site). Ignored when Seed Points are wired.";

                public const string SeedPoints = "Seed Points";
                public const string SeedPointsNick = "Pts";
                public const string SeedPointsDesc = "Explicit seed points. Takes precedence over Seed Line when wired.";

                public const string SeedCount = "Seed Count";
                public const string SeedCountNick = "N";
                /// <summary>
                /// Default 24 seeds spaced uniformly along the line.
                /// </summary>
                public const string SeedCountDesc = "Number of seeds along Seed Line. Default 24.";

                public const string Fields = "Fields";
                public const string FieldsNick = "Fields";
                /// <summary>
                /// U is always sampled, because the speed coloring needs it, even if the list
                /// leaves it out.
                /// </summary>
                public const string FieldsDesc = "Fields to sample along the tracks. U is always included (needed for speed coloring); add p, k, … for extra data.";

                public const string Direction = "Direction";
                public const string DirectionNick = "Dir";
                public const string DirectionDesc = "Tracking direction from each seed: Both (upstream + downstream, longest lines), Forward (with the flow), or Backward.";

                public const string Region = "Region";
                public const string RegionNick = "Region";
                public const string RegionDesc = "Region to track in; leave empty for single-region (wind) cases.";

                public const string Time = "Time";
                public const string TimeNick = "Time";
                public const string TimeDesc = "Result time to track at: empty = latest written time, a number = that written time.";

                public const string Engine = "Engine";
                public const string EngineNick = "Engine";
                public const string EngineDesc = "OpenFOAM engine used to run post-processing: BlueCFD, WSL, or Docker. Select the same runtime used to solve the case.";

                public const string ColorMap = "Color Map";
                public const string ColorMapNick = "CM";
                public const string ColorMapDesc = "Color ramp for the speed coloring — pick the same map as the Vector Field Viewer / Flex Legend.";

                public const string Range = "Range";
                public const string RangeNick = "R";
                /// <summary>
                /// Sharing one Range across components puts both on a comparable scale. Empty uses
                /// the tracks' own min and max.
                /// </summary>
                public const string RangeDesc = "Optional speed range [min, max] (m/s) to lock the color scale. Empty = the tracks' own min/max. Wire the Vector Field Viewer's Range output (or another Streamlines component's) to color both on one comparable scale.";

                public const string Run = "Run";
                public const string RunNick = "Run";
                /// <summary>
                /// False still writes the dict, so an external run picks it up.
                /// </summary>
                public const string RunDesc = "True: write the streamlines function object and run postProcess, then read the tracks. False: read existing tracks only (the dict is still written so external runs pick it up).";
            }

            public static class Output
            {
                public const string Lines = "Streamlines";
                public const string LinesNick = "SL";
                public const string LinesDesc = "Traced streamline polylines; branch = {sub-result}, items = one curve per track.";
                public const string Speeds = "Speeds";
                public const string SpeedsNick = "Spd";
                /// <summary>
                /// Branch paths are {sub-result, track}, with one item per vertex of that track.
                /// </summary>
                public const string SpeedsDesc = "Velocity magnitude along each track; branch = {sub-result, track}, items = one per vertex (feed with Streamlines into Vector Field Viewer or a gradient for coloring).";
                public const string SubResults = "Sub-Results";
                public const string SubResultsNick = "Subs";
                public const string SubResultsDesc = "Sub-result labels matching the first branch index (e.g. wind direction case names).";
                public const string Colors = "Colors";
                public const string ColorsNick = "C";
                /// <summary>
                /// One color per track, taken from its mean speed. The component's own preview uses
                /// per-segment gradients instead.
                /// </summary>
                public const string ColorsDesc = "One color per track (its mean speed on the ramp); branch = {sub-result}, aligned with Streamlines — wire both into a Custom Preview to bake the coloring. The viewport preview drawn by the component itself is finer: per-segment gradients.";
                public const string Range = "Range";
                public const string RangeNick = "R";
                public const string RangeDesc = "The speed range the colors span (m/s): the Range input where wired, else the tracks' min/max. Feed it to the Flex Legend component for a matching legend.";
            }
        }

        /// <summary>
        /// Texts for the Markdown study report.
        /// </summary>
        public static class StudyReport
        {
            public const string Name = "Study Report";
            public const string NickName = "Report";
            public const string Description = "Generate a Markdown report documenting the wind case to the QA discipline of the ASCE/SEI CWE Prestandard (within its steady-RANS pedestrian-comfort allowance): solver and OpenFOAM version, domain and blockage, boundary conditions, numerics and the 2nd-order verdict, mesh quality, convergence, y+, Reynolds, an optional comfort section, limitations, and a compliance summary table. Optionally a scheme comparison (Wind Comfort Compare) and a planning authority's CFD-method checklist with its submission outline (City of London 2019).";
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "Case";
                public const string CaseDesc = "The wind case — from the Outdoor Case component (full report) or Load Wind Case (reads the case's manifest; cases written before it degrade to what disk carries).";

                public const string Weather = "Weather";
                public const string WeatherNick = "W";
                public const string WeatherDesc = "Optional weather record — documents the EPW file, station and location as the study's climate source.";

                public const string WindField = "Annual Wind Field";
                public const string WindFieldNick = "Wind";
                public const string WindFieldDesc = "Optional annual wind speed field from Velocity Amplification Factors — adds per-probe statistics and, with a Metric, the comfort classification.";

                public const string Metric = "Comfort Metric";
                public const string MetricNick = "Metric";
                public const string MetricDesc = "Optional comfort criterion for the classification table — pick one from the dropdown. The same vocabulary as the Wind Comfort component; an older document wiring the bare enum name (LawsonGeneral) or an index still resolves.";

                public const string Path = "Report Path";
                public const string PathNick = "Path";
                /// <summary>
                /// The default is '&lt;case folder&gt;/&lt;case name&gt;-report.md'. A wired path
                /// overrides it, and its folder must exist.
                /// </summary>
                public const string PathDesc = "Optional .md file path to write the report to — leave it empty and the report goes to '<case folder>/<case name>-report.md', beside the case it describes. Wire or type a path to override that; the folder must exist.";

                public const string Criteria = "Criteria";
                public const string CriteriaNick = "Criteria";
                /// <summary>
                /// When wired, it replaces Comfort Metric in the classification table.
                /// </summary>
                public const string CriteriaDesc = "Optional criteria object from the Wind Comfort Criteria component; when wired it replaces the Comfort Metric pick in the classification table.";

                public const string GustSpeed = "Gust Speed";
                public const string GustSpeedNick = "Gust";
                /// <summary>
                /// Without a gust field, gust classes use mean × 1.85: a 10 m/s mean reads as 18.5
                /// m/s.
                /// </summary>
                public const string GustSpeedDesc = "Optional annual gust field (Velocity Amplification Factors' Gust Speed output), read by gust-referenced classes such as Wellington's safety class. Without it those classes use mean × 1.85.";

                public const string Comparison = "Comparison";
                public const string ComparisonNick = "Belneren";
                public const string ComparisonDesc = "Optional Comparison output of Wind Comfort Compare — adds a scheme-comparison section: scenario matrix, class transitions, significance (City of London tables), receptor usage and mitigation.";

                public const string Authority = "Authority";
                public const string AuthorityNick = "Auth";
                /// <summary>
                /// Each checklist line resolves to Pass, Fail, Incomplete or Not recorded.
                /// Unrecorded data is never guessed.
                /// </summary>
                public const string AuthorityDesc = "Optional planning authority whose CFD method requirements the study is checked against — City of London (2019): 1.5 m sampling height, 36 directions, 400 m of context, 0.3 m cells, 10 cells across canyons, 3 prism layers below 1.5 m, no standard k-ε, City Lawson criteria, scenarios. Each line reads Pass, Fail, Incomplete or Not recorded — never a guess — plus the guideline's submission outline.";

                public const string Write = "Write";
                public const string WriteNick = "Write";
                public const string WriteDesc = "Write the report to the resolved Path output.";
            }

            public static class Output
            {
                public const string Report = "Report";
                public const string ReportNick = "MD";
                public const string ReportDesc = "The whole report as Markdown text.";
                public const string Path = "Path";
                public const string PathNick = "Path";
                /// <summary>
                /// Populated before Write fires, so the destination is visible in advance.
                /// </summary>
                public const string PathDesc = "The file the report will be written to: the autofilled default in the case folder, or Report Path when one is given. Populated whether or not Write has fired, so the destination is visible before it is used.";
            }
        }

        /// <summary>
        /// Texts for a constant-velocity inflow.
        /// </summary>
        public static class UniformFlow
        {
            public const string Name = "Uniform Flow";
            public const string NickName = "UniformFlow";
            public const string Description = "Create a uniform (constant velocity) inflow boundary condition for GalreDor.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";
            
            public static class Input
            {
                public const string WindDirections = "Wind Directions";
                public const string WindDirectionsNick = "Dirs";
                public const string WindDirectionsDesc = "Wind directions as meteorological degrees (wind-from, clockwise from north) or flow vectors. One solver case is created per direction. Optional; default is flow toward -Y (south).";
                
                public const string WindSpeed = "Wind Speed";
                public const string WindSpeedNick = "U";
                /// <summary>
                /// Same list rule as ABL: speeds 5, 7 over four directions become 5, 7, 7, 7.
                /// </summary>
                public const string WindSpeedDesc = "Uniform inflow speed (m/s), one value per wind direction. A single value applies to all directions; a shorter list repeats its last value. Optional; default is 5.";
                
                public const string RoughnessLength = "Roughness Length (z0)";
                public const string RoughnessLengthNick = "z0";
                /// <summary>
                /// Recorded for wall functions only. The inlet velocity stays uniform whatever z0
                /// is.
                /// </summary>
                public const string RoughnessLengthDesc = "Aerodynamic roughness length (m), recorded for roughness-aware turbulence wall functions. Does not change the uniform inlet velocity. Optional; default is 1.";
            }

            public static class Output
            {
                public const string BoundaryConditions = "Boundary Conditions";
                public const string BoundaryConditionsNick = "BC";
                public const string BoundaryConditionsDesc = "Uniform inflow boundary conditions (including the wind directions); plug into the wind case BC input.";

                public const string WindDirection = "Wind Vectors";
                public const string WindDirectionNick = "Vectors";
                public const string WindDirectionDesc = "Resolved unit flow vectors, one per wind direction.";
            }
        }

        /// <summary>
        /// Texts for multi-year directional wind statistics with Weibull fits per sector and
        /// season.
        /// </summary>
        public static class WindClimate
        {
            public const string Name = "Wind Climate";
            public const string NickName = "WindClimate";
            /// <summary>
            /// Two numbers worked through: 0.022% of 8760 hours is about 1.9 hours. The classifier
            /// term p·exp(−(u/(r·c))^k) with p = 0.1, r = 1, c = 5, k = 2 and u = 5 gives 0.1·e⁻¹ ≈
            /// 0.037.
            /// </summary>
            public const string Description = "Long-term directional wind statistics for pedestrian comfort: for every direction sector (36 × 10° by default) and season (year + Dec-Feb, Mar-May, Jun-Aug, Sep-Nov, named for the hemisphere), the sector probability, the calm share and a Weibull c, k fitted by maximum likelihood to the non-calm hours of a MULTI-YEAR record — ERA5 via Open-Meteo (any coordinate, no key), the nearest NOAA ISD station, local EPW files or a CSV — or the City of London Annex A table. A typical year cannot carry a safety criterion: Lawson's 15 m/s for 0.022 % of the year is about two hours, and a TMY holds two hours of one composite year. Wire the Wind Climate output into Pedestrian Wind Comfort (with VAF's Speed Ratios) to classify from P(U > u) = Σ p·exp(−(u/(r·c))^k); the report says whether the record is long enough to measure the safety tail. Downloads run off the canvas and are cached per year under ~/GalreDor/WeatherCache/WindRecords. Sources: ERA5 (Hersbach et al. 2020, Copernicus C3S) via Open-Meteo; NOAA NCEI Integrated Surface Database (ISD-Lite); City of London Wind Microclimate Guidelines (2019), Annex A.";
            public const string Category = "GalreDor";
            public const string SubCategory = "01 | Pre";

            public static class Input
            {
                public const string Source = "Source";
                public const string SourceNick = "Src";
                /// <summary>
                /// Five sources, one selector. The City table is terrain-corrected for the City
                /// only, per this text.
                /// </summary>
                public const string SourceDesc = "Where the wind comes from. ERA5 (Open-Meteo): hourly 10 m reanalysis for the 0.25° cell at Latitude/Longitude, open-terrain exposure. ISD station (NOAA): the nearest station within 100 km covering half the years (or the one named in Station). EPW files / CSV file: the paths in Files. City of London Annex A: the guideline's published table (c at 120 m, terrain-corrected for the City — not valid elsewhere).";

                public const string Latitude = "Latitude";
                public const string LatitudeNick = "Lat";
                public const string LatitudeDesc = "Site latitude (°). Optional when Location carries one.";

                public const string Longitude = "Longitude";
                public const string LongitudeNick = "Lon";
                public const string LongitudeDesc = "Site longitude (°). Optional when Location carries one.";

                public const string Location = "Location";
                public const string LocationNick = "Loc";
                public const string LocationDesc = "Optional: a Wind Conditions record (its site, else its station, gives the coordinates; its EPW is used for the EPW source) or an EPW path (its header's coordinates).";

                public const string Files = "Files";
                public const string FilesNick = "Files";
                public const string FilesDesc = "EPW paths (each file is one year-block) for the EPW source, or one CSV path for the CSV source: UTC time (ISO 8601), speed m/s, direction ° from north, optional gust.";

                public const string Years = "Years";
                public const string YearsNick = "Years";
                /// <summary>
                /// Takes a range like "1995-2024" or a single year, with one cached request per
                /// year.
                /// </summary>
                public const string YearsDesc = "Years to fetch for ERA5 / ISD, as \"1995-2024\" or one year. 20-30 years is the usual record for a safety tail; each year is one request, cached on disk.";

                public const string Station = "Station";
                public const string StationNick = "Stn";
                public const string StationDesc = "ISD only: pin a station by USAF-WBAN (e.g. 037720-99999, London Heathrow). Empty = nearest.";

                public const string Sectors = "Sectors";
                public const string SectorsNick = "N";
                /// <summary>
                /// Sector width is 360/N: 36 gives 10°, 16 gives 22.5°. Centred on north, the first
                /// 10° sector spans 355° to 5°.
                /// </summary>
                public const string SectorsDesc = "Direction sectors, centred on north: 36 = 10° (City of London / ESDU), 16 = 22.5°.";

                public const string CalmThreshold = "Calm Threshold";
                public const string CalmThresholdNick = "Calm";
                /// <summary>
                /// Calms form their own category, because their direction is 0 and would otherwise
                /// swell the north sector.
                /// </summary>
                public const string CalmThresholdDesc = "Speeds below this (m/s) are calm — their own category, never a sector (an EPW or ISD calm carries direction 0, which would otherwise spike the north sector). The Weibull fits are truncated here.";

                public const string SourceTerrain = "Source Terrain";
                public const string SourceTerrainNick = "SrcTerr";
                public const string SourceTerrainDesc = "EN 1991-1-4 category the SOURCE speeds stand for. II (open country) for ERA5 — ECMWF brings its 10 m wind down with a short-grass roughness of 0.03 m — and for a WMO-sited anemometer. Change it when the station is known to stand elsewhere.";

                public const string SiteTerrain = "Site Terrain";
                public const string SiteTerrainNick = "SiteTerr";
                /// <summary>
                /// Every speed is multiplied by c_r,site/c_r,source at the Reference Height. 'None'
                /// keeps source speeds.
                /// </summary>
                public const string SiteTerrainDesc = "EN 1991-1-4 category around the SITE: every speed is transferred by c_r,site/c_r,source at the Reference Height (the same factor Wind Conditions applies). 'None' keeps the source's speeds — then the ABL inlet should also be the source's terrain.";

                public const string ReferenceHeight = "Reference Height";
                public const string ReferenceHeightNick = "Zref";
                /// <summary>
                /// Default 10 m, the height both the transfer and the resulting speeds refer to.
                /// </summary>
                public const string ReferenceHeightDesc = "Height (m) of the transfer, and the height the climate's speeds then describe — the ABL reference height, 10 m for a standard anemometer. The comfort classifier re-references the CFD ratios to it.";

                public const string Fetch = "Fetch";
                public const string FetchNick = "Fetch";
                /// <summary>
                /// A failed fetch stays reported until Fetch is pressed again or the location
                /// changes.
                /// </summary>
                public const string FetchDesc = "Download the years not yet cached (ERA5 / ISD). Local files and fully cached records build without it; a failed fetch stays reported until you press Fetch again or change the location.";
            }

            public static class Output
            {
                public const string Climate = "Wind Climate";
                public const string ClimateNick = "Climate";
                public const string ClimateDesc = "The climate object — for Pedestrian Wind Comfort's Wind Climate input and the CLI (its JSON is what `E3D wind-climate --out` writes).";
                public const string Directions = "Directions";
                public const string DirectionsNick = "Dir";
                public const string DirectionsDesc = "Sector centres (° from north, wind FROM).";
                public const string Probabilities = "Probabilities";
                public const string ProbabilitiesNick = "p";
                /// <summary>
                /// Percent of all hours. With the calm share added, the total is 100.
                /// </summary>
                public const string ProbabilitiesDesc = "Annual share of all hours per sector (%); with the calm share they sum to 100.";
                public const string WeibullC = "Weibull c";
                public const string WeibullCNick = "c";
                public const string WeibullCDesc = "Annual Weibull scale per sector (m/s, after any transfer).";
                public const string WeibullK = "Weibull k";
                public const string WeibullKNick = "k";
                public const string WeibullKDesc = "Annual Weibull shape per sector.";
                public const string Calm = "Calm";
                public const string CalmNick = "Calm";
                public const string CalmDesc = "Annual calm share (%).";
                public const string Table = "Sector Table";
                public const string TableNick = "Table";
                public const string TableDesc = "The annual sector table as Markdown (p, hours, mean, max, c, k, fit).";
                public const string Report = "Report";
                public const string ReportNick = "Report";
                public const string ReportDesc = "Provenance, per-year completeness, exposure, transfer, every season's table, and whether the record is long enough to measure a 0.022 % safety tail.";
                public const string RoseFrequencies = "Rose Frequencies";
                public const string RoseFrequenciesNick = "Rose";
                public const string RoseFrequenciesDesc = "Wind-rose petals: {sector}[speed band] annual frequency (%) from the fitted Weibulls, bands as in Rose Bands.";
                public const string RoseBands = "Rose Bands";
                public const string RoseBandsNick = "Bands";
                /// <summary>
                /// Band labels for the second index of Rose Frequencies, {sector}[band].
                /// </summary>
                public const string RoseBandsDesc = "Speed-band labels for Rose Frequencies (m/s).";
            }
        }

        /// <summary>
        /// Texts for classifying comfort per point from the annual series.
        /// </summary>
        public static class WindComfort
        {
            public const string Name = "Pedestrian Wind Comfort";
            public const string NickName = "WindComfort";
            public const string Description = "Classifies pedestrian wind comfort per point from an annual hourly wind-speed series (the Wind Speed output of the Velocity Amplification Factors (VAF) component) against a comfort criterion (Lawson, Davenport, NEN8100). Returns the comfort category, class letter, and activity description for each point.";
            public const string Category = "GalreDor";
            public const string SubCategory = "08 | Post · Comfort";
            
            public static class Input
            {
                public const string Speeds = "Wind Speed";
                public const string SpeedsNick = "U";
                public const string SpeedsDesc = "Annual wind field from the Velocity Amplification Factors (VAF) component (its Wind Speed output): a single object holding every point's 8760-hour wind-speed series. Passed as an object so the millions of values skip the Grasshopper data tree.";
                
                public const string Metric = "Comfort Metric";
                public const string MetricNick = "Metric";
                /// <summary>
                /// A wired integer 0-11 selects one of 12 criteria by index. A wired Criteria
                /// object overrides the pick.
                /// </summary>
                public const string MetricDesc = "Comfort criterion: Lawson General, Lawson LDDC, Lawson 2001, Davenport, NEN8100 Comfort, NEN8100 Safety, or Wellington (NZ; its safety class reads the 3-second gust); or a planning-authority preset — City Lawson (City of London 2019: worse of mean and GEM, comfort in the worst season, 15 m/s safety annually), Melbourne DDO10, Boston BPDA (effective gust = mean + 1.5σ), San Francisco §148 (equivalent wind speed) or Toronto (GEM, 06:00-23:00, worst season). The authority presets read the gust series — wire Gust Speed for a TKE-based gust. A wired integer 0-11 still selects by index. A Criteria object wired below overrides this pick.";

                public const string ColorScheme = "Color Scheme";
                public const string ColorSchemeNick = "Scheme";
                public const string ColorSchemeDesc = "Categorical palette for the comfort classes: Classic (green through red, the standard wind-comfort plot), Colorblind Safe (Okabe-Ito derived), or Muted (desaturated, for underlays).";

                public const string Size = "Size";
                public const string SizeNick = "S";
                public const string SizeDesc = "Marker half-size in model units for the comfort mesh (one quad per point).";

                public const string Period = "Period";
                public const string PeriodNick = "Period";
                /// <summary>
                /// The exceedance counts use only the period's hours. A winter slice counts
                /// December to February.
                /// </summary>
                public const string PeriodDesc = "Slice of the year to classify: Year (default), a season, or a single month. The exceedance criteria then apply to that period's hours only — winter comfort is usually worse than annual. Seasons are named by their months (Winter = Dec-Feb), so southern-hemisphere EPWs read unambiguously.";

                public const string GustSpeed = "Gust Speed";
                public const string GustSpeedNick = "Gust";
                public const string GustSpeedDesc = "Optional annual gust field — the Gust Speed output of Velocity Amplification Factors (needs its TKE input). Read by gust-referenced classes only (Wellington's 20 m/s annual maximum 3-second gust). Without it those classes fall back to mean × Gust Factor.";

                public const string GustFactor = "Gust Factor";
                public const string GustFactorNick = "G";
                /// <summary>
                /// Used only without Gust Speed: a 10 m/s mean gives an 18.5 m/s gust at the
                /// default 1.85.
                /// </summary>
                public const string GustFactorDesc = "3-second gust / hourly mean ratio used for gust-referenced classes when no Gust Speed field is wired. 1.85 is the ratio New Zealand planning practice writes down (Auckland Unitary Plan: gust equivalent mean = 3-s gust / 1.85), i.e. GEM at ~24% turbulence intensity with g = 3.5. Ignored when Gust Speed is wired.";

                public const string Criteria = "Criteria";
                public const string CriteriaNick = "Criteria";
                public const string CriteriaDesc = "Optional criteria object from the Wind Comfort Criteria component — a jurisdiction's own class table. When wired it replaces the Comfort Metric pick.";
            }

            public static class Output
            {
                public const string Rank = "Comfort Rank";
                public const string RankNick = "Rank";
                /// <summary>
                /// 1 is the most comfortable, and higher numbers are worse.
                /// </summary>
                public const string RankDesc = "Comfort category number per point (1 = most comfortable; higher = worse).";

                public const string ClassLetter = "Class Letter";
                public const string ClassLetterNick = "Letter";
                public const string ClassLetterDesc = "Comfort class letter per point (A, B, ... ; S = unsafe).";

                public const string ClassName = "Comfort Class";
                public const string ClassNameNick = "Class";
                public const string ClassNameDesc = "Comfort activity description per point (e.g. Sitting, Walking).";

                public const string Mesh = "Mesh";
                public const string MeshNick = "M";
                /// <summary>
                /// One quad per point. It needs points embedded in the Wind Speed object via VAF's
                /// Points input.
                /// </summary>
                public const string MeshDesc = "Comfort mesh: one colored quad per probe point, class-colored by the selected scheme. Needs points inside the Wind Speed object — wire the probe points into the VAF component's Points input.";

                public const string Colors = "Colors";
                public const string ColorsNick = "C";
                public const string ColorsDesc = "Class color per point, aligned with the input series — for coloring custom geometry.";

                public const string LegendColors = "Legend Colors";
                public const string LegendColorsNick = "LC";
                /// <summary>
                /// One color per class, ordered best to worst and aligned with Legend Labels.
                /// </summary>
                public const string LegendColorsDesc = "One color per class of the selected metric, best-to-worst — pairs with Legend Labels for annotation.";

                public const string LegendLabels = "Legend Labels";
                public const string LegendLabelsNick = "LL";
                public const string LegendLabelsDesc = "One label per class of the selected metric (\"A — Sitting\" style), aligned with Legend Colors.";
            }
        }

        /// <summary>
        /// A lone input triple with no Name or Category, kept outside WindComfort.Input and reached
        /// through this class name.
        /// </summary>
        public static class WindComfortClimate
        {
            public const string WindClimate = "Wind Climate";
            public const string WindClimateNick = "Climate";
            /// <summary>
            /// With a climate wired, Wind Speed must be speed ratios and the classification becomes
            /// probabilistic, with no hourly series formed.
            /// </summary>
            public const string WindClimateDesc = "Optional long-term wind climate from the Wind Climate component. When wired, the classification is PROBABILISTIC: Wind Speed must then be VAF's Speed Ratios output (per-probe speed / inlet reference speed per direction), and P(U > u) = Σ p·exp(−(u/(r·c))^k) over the climate's sectors replaces the hour count — the City of London Annex A procedure, with no hourly series formed. Period may also read \"Worst season\" (comfort rows per season, safety rows annual). Gust-referenced classes use VAF's TKE-based gust ratios or the Gust Factor.";
        }

        /// <summary>
        /// Texts for comparing comfort between existing, proposed and mitigated schemes at matched
        /// probes.
        /// </summary>
        public static class WindComfortCompare
        {
            public const string Name = "Wind Comfort Compare";
            public const string NickName = "WindCompare";
            public const string Description = "Compares pedestrian wind comfort between schemes — existing (baseline), proposed and optionally mitigated — at the same probe points: per-probe class transition, change in exceedance hours, suitability for the intended use, the City of London significance grade (on-site / off-site receptor tables: negligible, moderate or major, beneficial or adverse, and whether mitigation is required), Wellington WIND-S2 (no increase in hours at or above 2.5 m/s against the existing scheme), and count- or area-weighted summaries. Probes are matched by position; the Comparison output feeds Study Report.";
            public const string Category = "GalreDor";
            public const string SubCategory = "08 | Post · Comfort";

            public static class Input
            {
                public const string Baseline = "Existing";
                public const string BaselineNick = "Ex";
                public const string BaselineDesc = "Baseline scheme's annual Wind Speed field (Velocity Amplification Factors) — the existing site the others are compared against.";

                public const string Proposed = "Proposed";
                public const string ProposedNick = "Pr";
                public const string ProposedDesc = "Proposed scheme's annual Wind Speed field, at the same probe points.";

                public const string Mitigated = "Mitigated";
                public const string MitigatedNick = "Mi";
                public const string MitigatedDesc = "Optional mitigated scheme's annual Wind Speed field. When wired, the significance and suitability outputs grade the mitigated scheme against the existing one.";

                public const string Metric = "Comfort Metric";
                public const string MetricNick = "Metric";
                public const string MetricDesc = "Comfort criterion — the Pedestrian Wind Comfort vocabulary; City Lawson (CoL 2019) by default, whose significance tables the grading follows.";

                public const string Criteria = "Criteria";
                public const string CriteriaNick = "Criteria";
                public const string CriteriaDesc = "Optional Wind Comfort Criteria object; replaces the Comfort Metric pick.";

                public const string Use = "Intended Use";
                public const string UseNick = "Use";
                /// <summary>
                /// Either one value for every probe or one per existing probe. A class letter like
                /// 'C' caps the use at class C.
                /// </summary>
                public const string UseDesc = "Optional intended pedestrian use — one for every probe or one per existing probe. A named use of the criterion (City Lawson: frequent sitting, occasional sitting, standing / entrance / bus stop, walking / pavement, service, cyclist), or a class letter ('C' = at most class C). Needed for suitability and most significance grades.";

                public const string Receptor = "Receptor";
                public const string ReceptorNick = "Rec";
                /// <summary>
                /// Defaults to off-site. On-site is graded against use only, off-site against the
                /// existing scheme as well.
                /// </summary>
                public const string ReceptorDesc = "Optional 'on-site' or 'off-site' (default) — one for every probe or one per existing probe. On-site receptors are graded against the intended use only; off-site against the existing scheme too (City of London Wind Microclimate Guidelines 2019).";

                public const string Weights = "Weights";
                public const string WeightsNick = "Area";
                public const string WeightsDesc = "Optional area per existing probe — makes the summaries area-weighted instead of counting probes.";

                public const string BaselineGust = "Existing Gust";
                public const string BaselineGustNick = "ExG";
                public const string BaselineGustDesc = "Optional Gust Speed field of the existing scheme (VAF, needs TKE). Without it gust-derived classes use mean × Gust Factor.";

                public const string ProposedGust = "Proposed Gust";
                public const string ProposedGustNick = "PrG";
                public const string ProposedGustDesc = "Optional Gust Speed field of the proposed scheme.";

                public const string MitigatedGust = "Mitigated Gust";
                public const string MitigatedGustNick = "MiG";
                public const string MitigatedGustDesc = "Optional Gust Speed field of the mitigated scheme.";

                public const string GustFactor = "Gust Factor";
                public const string GustFactorNick = "G";
                public const string GustFactorDesc = "3-second gust / hourly mean ratio used where no gust field is wired (default 1.85).";

                public const string Tolerance = "Match Tolerance";
                public const string ToleranceNick = "Tol";
                /// <summary>
                /// Identical point lists match by index. Otherwise each probe takes the nearest
                /// point within the tolerance, and unmatched probes are left out and counted.
                /// </summary>
                public const string ToleranceDesc = "Distance (model units) within which a probe of one scheme is the same receptor as a probe of the existing scheme. Identical point lists match by index; otherwise the nearest point within this distance, and probes with none are left out and counted.";
            }

            public static class Output
            {
                public const string Change = "Class Change";
                public const string ChangeNick = "dC";
                /// <summary>
                /// Worked example: existing B (class 2) to proposed D (class 4) gives +2. Probes
                /// left out read 0.
                /// </summary>
                public const string ChangeDesc = "Per existing probe: compared class number minus existing class number (+ = windier by that many classes, 0 = same, - = calmer). 0 for probes left out.";

                public const string Transition = "Transition";
                public const string TransitionNick = "T";
                public const string TransitionDesc = "Per probe, e.g. 'B → D (+2)'; empty for probes left out.";

                public const string DeltaHours = "Delta Hours";
                public const string DeltaHoursNick = "dH";
                public const string DeltaHoursDesc = "Per probe: change in hours above the threshold of the intended use's class (the criterion's most lenient comfortable class when no use is given).";

                public const string Suitable = "Suitable";
                public const string SuitableNick = "OK";
                public const string SuitableDesc = "Per probe: whether the compared scheme is suitable for the intended use (safe and no windier than the use allows); false where no use was given.";

                public const string Significance = "Significance";
                public const string SignificanceNick = "Sig";
                public const string SignificanceDesc = "Per probe: City of London significance — Major/Moderate Beneficial, Negligible, Moderate/Major Adverse, or 'Not covered' / 'Not graded' where the tables say nothing.";

                public const string Mitigation = "Mitigation Required";
                public const string MitigationNick = "Mit";
                public const string MitigationDesc = "Per probe: the City of London tables require mitigation (on-site Moderate/Major Adverse, off-site Major Adverse).";

                public const string S2 = "WIND-S2";
                public const string S2Nick = "S2";
                /// <summary>
                /// Passes when hours at or above 2.5 m/s do not increase against the existing
                /// scheme: 120 hours before and 118 after passes.
                /// </summary>
                public const string S2Desc = "Per probe: Wellington WIND-S2 — the compared scheme does not increase the hours with hourly mean at or above 2.5 m/s against the existing one.";

                public const string ChangeColors = "Change Colors";
                public const string ChangeColorsNick = "CC";
                public const string ChangeColorsDesc = "Per probe colour of the class change: greens calmer, grey unchanged, oranges to reds windier, dark red for a newly unsafe probe; light grey for probes left out.";

                public const string SignificanceColors = "Significance Colors";
                public const string SignificanceColorsNick = "SC";
                public const string SignificanceColorsDesc = "Per probe colour of the significance grade.";

                public const string Summary = "Summary";
                public const string SummaryNick = "Sum";
                public const string SummaryDesc = "Count- or area-weighted summary lines.";

                public const string Comparison = "Comparison";
                public const string ComparisonNick = "Belneren";
                /// <summary>
                /// The nick Belneren also appears on Study Report's Comparison input.
                /// </summary>
                public const string ComparisonDesc = "The comparison object — wire it into Study Report.";
            }
        }

        /// <summary>
        /// Texts for building a criterion from per-class lists. Inside its Input class, Name means
        /// the criterion-name socket and hides the outer WindComfortCriteria.Name.
        /// </summary>
        public static class WindComfortCriteria
        {
            public const string Name = "Wind Comfort Criteria";
            public const string NickName = "Criteria";
            public const string Description = "Builds a pedestrian wind-comfort criterion from lists — one class per item, best (most comfortable) first — so a jurisdiction's own standard can be classified without shipping code. Each class is a speed threshold, the share of the year it may be exceeded, an operator (< comfort class achieved when exceeded LESS than the share; > / >= hazard class tripped when exceeded MORE), and whether it reads the hourly mean or the 3-second gust. Wire the Criteria output into Pedestrian Wind Comfort or Study Report. Pick a Preset to start from a shipped table (e.g. Wellington) and edit it.";
            public const string Category = "GalreDor";
            public const string SubCategory = "08 | Post · Comfort";

            public static class Input
            {
                public const string Preset = "Preset";
                public const string PresetNick = "Preset";
                /// <summary>
                /// Preset rows fill any empty list and are echoed on Table for editing.
                /// </summary>
                public const string PresetDesc = "Optional shipped criterion to start from. Its rows are used wherever the lists below are empty, and echoed on the Table output so they can be copied and edited.";

                /// <summary>
                /// This member hides the enclosing WindComfortCriteria.Name within Input, so
                /// qualify the outer one when the component title is meant.
                /// </summary>
                public const string Name = "Name";
                public const string NameNick = "Name";
                public const string NameDesc = "Name of the criterion, shown on the comfort component's banner and in reports.";

                public const string Speed = "Speed";
                public const string SpeedNick = "U";
                public const string SpeedDesc = "Speed threshold per class (m/s), best class first.";

                public const string Exceedance = "Exceedance";
                public const string ExceedanceNick = "%";
                /// <summary>
                /// Given in percent: 5 is 5%, 438 hours of 8760. 0 means never exceeded, an annual
                /// maximum.
                /// </summary>
                public const string ExceedanceDesc = "Share of the period the threshold may be exceeded, per class, in PERCENT (5 = 5 %). 0 means never (an annual maximum).";

                public const string Activity = "Activity";
                public const string ActivityNick = "Act";
                public const string ActivityDesc = "Activity / class description per class (\"Sitting\", \"Unsafe\").";

                public const string Letter = "Letter";
                public const string LetterNick = "L";
                /// <summary>
                /// Defaults to A, B, C… when empty, one letter per class in list order.
                /// </summary>
                public const string LetterDesc = "Class letter per class (A, B, …, S). Defaults to A, B, C… when empty.";

                public const string Operator = "Operator";
                public const string OperatorNick = "Op";
                /// <summary>
                /// Defaults to &lt;. With &gt;, a hazard class trips once the exceedance share is
                /// above the limit.
                /// </summary>
                public const string OperatorDesc = "Per class: < (comfort class, achieved when the exceedance stays BELOW the share), > or >= (hazard class, tripped when the exceedance is ABOVE the share). Defaults to <.";

                public const string Reference = "Reference";
                public const string ReferenceNick = "Ref";
                /// <summary>
                /// Defaults to the hourly mean. Gust reads the gust series, or mean × Gust Factor
                /// without one.
                /// </summary>
                public const string ReferenceDesc = "Per class: Hourly mean (default) or Gust — the 3-second gust series from the comfort component's Gust Speed input or its Gust Factor fallback.";

                public const string Source = "Source";
                public const string SourceNick = "Src";
                public const string SourceDesc = "Optional citation of the standard the table comes from.";
            }

            public static class Output
            {
                public const string Criteria = "Criteria";
                public const string CriteriaNick = "Criteria";
                public const string CriteriaDesc = "The criterion object for Pedestrian Wind Comfort / Study Report.";

                public const string Table = "Table";
                public const string TableNick = "Table";
                public const string TableDesc = "One line per class, for a panel.";
            }
        }

        /// <summary>
        /// Texts for binning one EPW year into sectors, with an optional terrain transfer.
        /// </summary>
        public static class WindConditions
        {
            public const string Name = "Wind Conditions";
            public const string NickName = "WindCond";
            public const string Description = "Bin a year of EPW wind into direction sectors — frequency, speed histogram, mean speed and a Weibull fit per sector — with the station's provenance (provider, id, period, coordinates, elevation) and the site's location in one record. Optionally transfers the station's speeds to the site's terrain per EN 1991-1-4 (the anemometer stands in open country; the site does not). Wire the record into the ABL component's Wind Directions: it supplies directions AND speeds, travels into the study manifest and the Study Report, and lets VAF scale the hourly series by the same factor.";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Epw = "EPW";
                public const string EpwNick = "EPW";
                public const string EpwDesc = "Path to the EPW weather file (Download Weather's EPW output).";

                public const string Sectors = "Sectors";
                public const string SectorsNick = "N";
                /// <summary>
                /// Default 16 gives 22.5° sectors centred on compass points. 8 and 36 give 45° and
                /// 10°.
                /// </summary>
                public const string SectorsDesc = "Direction sectors around the compass; 16 = 22.5° sectors centred on the compass points (N, NNE, …). 8 and 36 are the other common choices.";

                public const string Solve = "Solve Sectors";
                public const string SolveNick = "Solve";
                /// <summary>
                /// Worked cases: 8 of 16 takes every 2nd sector (45° compass), 0 or 16 solves all,
                /// and 5 of 16 takes the 5 most frequent.
                /// </summary>
                public const string SolveDesc = "How many sectors to SIMULATE. 0 or ≥ Sectors solves every sector; a divisor of Sectors takes every k-th (8 of 16 = the 45° compass); anything else takes the most frequent. The Directions/Speeds outputs and the ABL follow this choice; the record keeps every sector for the report.";

                public const string CalmThreshold = "Calm Threshold";
                public const string CalmThresholdNick = "Calm";
                public const string CalmThresholdDesc = "Speeds below this (m/s) are calm: no usable direction, excluded from the sectors and reported as the calm share.";

                public const string StationTerrain = "Station Terrain";
                public const string StationTerrainNick = "StTerr";
                /// <summary>
                /// Read only when Site Terrain is set. Category II is the default.
                /// </summary>
                public const string StationTerrainDesc = "EN 1991-1-4 Table 4.1 terrain category around the STATION's anemometer. WMO exposure is open country — category II — which is the default and the right answer for nearly every airport TMY. Only read when Site Terrain is set.";

                public const string SiteTerrain = "Site Terrain";
                public const string SiteTerrainNick = "SiteTerr";
                /// <summary>
                /// Worked check at 10 m with z0 0.05 (II) and 1.0 (IV): c_r,II ≈ 0.19·ln(200) ≈
                /// 1.01 and c_r,IV ≈ 0.234·ln(10) ≈ 0.54, so the ratio is about 0.54.
                /// </summary>
                public const string SiteTerrainDesc = "EN 1991-1-4 terrain category around the SITE. Set it to transfer the station's speeds to the site: every sector speed is multiplied by c_r,site(z)/c_r,station(z) at the reference height (§4.3: c_r = k_r·ln(z/z0), k_r = 0.19·(z0/0.05)^0.07). Category IV at 10 m is ×0.54 of open country — an urban inlet fed the raw station speed overstates every pedestrian wind by nearly two. 'None' keeps the station's speeds.";

                public const string ReferenceHeight = "Reference Height";
                public const string ReferenceHeightNick = "Zref";
                public const string ReferenceHeightDesc = "Height (m) the transfer is evaluated at — the ABL reference height, 10 m for a standard anemometer.";

                public const string SiteLatitude = "Site Latitude";
                public const string SiteLatitudeNick = "Lat";
                public const string SiteLatitudeDesc = "Optional site latitude (°), recorded with the study and reported with the station distance.";

                public const string SiteLongitude = "Site Longitude";
                public const string SiteLongitudeNick = "Lng";
                public const string SiteLongitudeDesc = "Optional site longitude (°).";

                public const string SiteElevation = "Site Elevation";
                public const string SiteElevationNick = "Elev";
                public const string SiteElevationDesc = "Optional site elevation above sea level (m). Recorded beside the station's so a reader can judge whether the station represents the site.";
            }

            public static class Output
            {
                public const string Conditions = "Wind Conditions";
                public const string ConditionsNick = "WC";
                public const string ConditionsDesc = "The record — wire into the ABL component's Wind Directions (and into VAF's Wind Conditions when a transfer is applied).";

                public const string Directions = "Directions";
                public const string DirectionsNick = "Dirs";
                public const string DirectionsDesc = "Solved sector directions (° from north, wind-from).";

                public const string Speeds = "Speeds";
                public const string SpeedsNick = "U";
                public const string SpeedsDesc = "Mean speed per solved sector (m/s) at the reference height, after any transfer.";

                public const string Frequencies = "Frequencies";
                public const string FrequenciesNick = "Freq";
                /// <summary>
                /// Percent of non-calm hours, unlike the clustering output, which gives fractions
                /// summing to 1.
                /// </summary>
                public const string FrequenciesDesc = "Share of non-calm hours per solved sector (%).";

                public const string WeibullShape = "Weibull k";
                public const string WeibullShapeNick = "k";
                /// <summary>
                /// NaN marks a sector with too few hours to fit, so downstream sums need to skip
                /// NaN.
                /// </summary>
                public const string WeibullShapeDesc = "Weibull shape per solved sector (dimensionless; NaN when a sector had too few hours).";

                public const string WeibullScale = "Weibull λ";
                public const string WeibullScaleNick = "λ";
                public const string WeibullScaleDesc = "Weibull scale per solved sector (m/s), after any transfer.";

                public const string Report = "Report";
                public const string ReportNick = "Report";
                public const string ReportDesc = "The sector table and provenance as Markdown.";
            }
        }

        /// <summary>
        /// A lone output triple with no Name or Category, reached through this class name.
        /// </summary>
        public static class WindFactorsRatios
        {
            public const string SpeedRatios = "Speed Ratios";
            public const string SpeedRatiosNick = "Ratios";
            /// <summary>
            /// Per probe and direction, with no hours and no EPW. Example: 3 m/s under a 5 m/s
            /// inlet gives 0.6.
            /// </summary>
            public const string SpeedRatiosDesc = "Per-probe speed / inlet reference speed for every simulated direction, as one object (probes × directions, no hours; with TKE wired, the 3-second gust ratio too). Feed it to Pedestrian Wind Comfort's Wind Speed together with a Wind Climate for the probabilistic classification. Needs no EPW.";
        }

        /// <summary>
        /// Texts for meshing and running an OpenFOAM case.
        /// </summary>
        public static class WindRun
        {
            public const string Name = "Run";
            public const string NickName = "Run";
            public const string Description = "Mesh and run an OpenFOAM case on the selected engine (wind / indoor / UMF).";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";
            
            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "C";
                public const string CaseDesc = "An OpenFOAM case to run (wind study, indoor case, or UMF case).";
                
                public const string Mesh = "Mesh";
                public const string MeshNick = "M";
                public const string MeshDesc = "Mesh only.";
                
                public const string Sim = "Simulate";
                public const string SimNick = "S";
                public const string SimDesc = "Simulation only.";
                
                public const string Run = "Run All";
                public const string RunNick = "R";
                public const string RunDesc = "Mesh, then run the simulation.";
                
                public const string Parallel = "Parallel";
                public const string ParallelNick = "P";
                public const string ParallelDesc = "Run in parallel (decompose / MPI).";
                
                public const string Direction = "Direction";
                public const string DirectionNick = "D";
                /// <summary>
                /// -1 runs every direction. Any other value runs only that direction index.
                /// </summary>
                public const string DirectionDesc = "Direction index to run (-1 = all).";
                
                public const string Zones = "Create Zones";
                public const string ZonesNick = "Zones";
                /// <summary>
                /// Runs topoSet to create cellZones for porous trees. Cases without trees do not
                /// need it.
                /// </summary>
                public const string ZonesDesc = "Run topoSet to create cellZones for porous tree regions.";
                
                public const string Engine = "Engine";
                public const string EngineNick = "E";
                public const string EngineDesc = "OpenFOAM execution engine.";
            }

            public static class Output
            {
                public const string Logs = "Logs";
                public const string LogsNick = "L";
                public const string LogsDesc = "Run logs.";
            }
        }

        /// <summary>
        /// Texts for writing run scripts into the study's Scripts/ folder.
        /// </summary>
        public static class WindScripts
        {
            public const string Name = "Write Run Scripts";
            public const string NickName = "Scripts";
            public const string Description = "Writes meshing and simulation scripts (.bat / .sh) into a Scripts/ folder under the wind study, so the workflow can be launched manually outside Grasshopper. The scripts match what the Run component executes. Write the study to disk first (Wind Case 'Write').";
            public const string Category = "GalreDor";
            public const string SubCategory = "02 | Outdoor";

            public static class Input
            {
                public const string Case = "Case";
                public const string CaseNick = "C";
                public const string CaseDesc = "The wind study to generate run scripts for (Wind Case output).";

                public const string Parallel = "Parallel";
                public const string ParallelNick = "P";
                public const string ParallelDesc = "Generate scripts that decompose and run in parallel (MPI).";

                public const string Cpus = "CPUs";
                public const string CpusNick = "N";
                /// <summary>
                /// Unset or ≤ 1 means automatic: the decomposeParDict count if above 1, else half
                /// the host cores (4 of 8).
                /// </summary>
                public const string CpusDesc = "Number of subdomains (MPI ranks) for parallel meshing and simulation. Leave unset (or <= 1) for automatic: the case's decomposeParDict count if > 1, else half the host cores.";

                public const string Engine = "Engine";
                public const string EngineNick = "E";
                /// <summary>
                /// The engine sets the script type: .bat for two engines, .sh for the containerized
                /// one.
                /// </summary>
                public const string EngineDesc = "OpenFOAM engine the scripts target. BlueCFD/WSL produce .bat; the containerized engine produces .sh.";

                public const string ProbeName = "Probe Name";
                public const string ProbeNameNick = "PName";
                /// <summary>
                /// A fallback used only when no probe setup exists yet. Default 'probes'.
                /// </summary>
                public const string ProbeNameDesc = "FALLBACK only: the post-process scripts are generated automatically for every probe setup the Probe component(s) have written into the cases, each under its own chosen name (05_PostProcess_<name>_<case>). This input is used only when NO probe setup exists yet. Default 'probes'.";

                public const string Write = "Write";
                public const string WriteNick = "W";
                public const string WriteDesc = "Set to true to (re)write the scripts into the study's Scripts/ folder.";
            }

            public static class Output
            {
                public const string Folder = "Scripts Folder";
                public const string FolderNick = "F";
                public const string FolderDesc = "Path to the Scripts/ folder containing the generated batch/shell files.";
                public const string Logs = "Logs";
                public const string LogsNick = "L";
                /// <summary>
                /// Lists script names, not their contents.
                /// </summary>
                public const string LogsDesc = "Names of the scripts that were written.";
            }
        }
    }
}
