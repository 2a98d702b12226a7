/*
 * Holds the fixed user-facing text of a Grasshopper plug-in. For a tool, it usually keeps a
 * display name, a nickname and a description, plus the label, short nickname and help sentence of
 * each input and output socket. It also holds tab category labels, status and error messages, and
 * a few typed default numbers. Nested static classes act as a path, so a caller writes
 * GH_Strings.Simulation.CaseRun.Input.Case instead of repeating a literal. Nearly every member is
 * a compile-time const, copied into the code that reads it, so no state is shared at run time. The
 * one exception is EvvaNorCase.Description, a static readonly field computed the first time it is
 * read.
 */
namespace EvvaNor
{
    /// <summary>
    /// Declared static, so it cannot be instantiated or derived from. It only scopes the groups
    /// below, which are split by subject: simulation, air, building, general messages, setup,
    /// metrics, obsolete entries, terrain, vegetation and visualization.
    /// </summary>
    public static class GH_Strings
    {
        /// <summary>
        /// Strings for the case-level tools: case creation, domain, logs, running, mesh checks,
        /// weather, probing, settings, templates, timing, view factors and residual plots. Each
        /// nested class pairs a tool's Name, NickName and Description with an Input class and,
        /// where present, an Output class. Those classes hold constants in threes: a label, a short
        /// Nick, and a Desc help sentence.
        /// </summary>
        public static class Simulation
        {
            /// <summary>
            /// The same "GalreDor" literal is declared again in Air, Building, Meta, Metrics,
            /// Obsolete, Terrain, Vegetation and Visualization. Each declaration is its own const,
            /// so editing this one leaves the others unchanged; moving every group to a new
            /// category means editing each copy. A const is also compiled into the assemblies that
            /// read it, so callers in another assembly keep the old text until they are rebuilt.
            /// </summary>
            public const string Category = "GalreDor";
            /// <summary>
            /// The two-digit prefix keeps labels in a fixed order when they are compared as text:
            /// "00 | Setup" &lt; "03 | Outdoor+" &lt; "07 | Post" &lt; "08 | Post · Comfort". A
            /// one-digit prefix such as "3 | ..." would sort after "08 | ..." under ordinal
            /// comparison, because '3' is greater than '0'. Air, Building, Obsolete, Terrain,
            /// Vegetation and DeRegion repeat this exact value as separate constants.
            /// </summary>
            public const string SubCategory = "03 | Outdoor+";

            /// <summary>
            /// Strings for the tool that creates, reads, writes and clears a case. Because
            /// Description below is a field, this class has a type initializer, but reading a const
            /// such as Name does not run it, since the value is already inlined at the call site.
            /// If the GalsaNex call throws during that first read of Description, the runtime
            /// reports a TypeInitializationException, and later reads of Description throw again
            /// instead of retrying.
            /// </summary>
            public static class EvvaNorCase
            {
                public const string Name = "Outdoor+ Case";
                public const string NickName = "Out+Case";
                /// <summary>
                /// This is static readonly rather than const because it is built at run time from a
                /// GalsaNex call, and C# allows only compile-time constants in a const. It is
                /// evaluated once, when GH_Strings.Simulation.EvvaNorCase is first touched.
                /// Unlike the other descriptions here, it cannot be used in attribute arguments or
                /// switch labels.
                /// </summary>
                public static readonly string Description =
                    "Create, read, and manage an Outdoor+ (UMF microclimate) case. "
                    + GalsaNex.GalreDorCitations.ValidatedIn(new GalsaNex.GalreDorCitations.Citation[]
                    {
                        GalsaNex.GalreDorCitations.UmfValidation,
                        GalsaNex.GalreDorCitations.UmfComplexity2024
                    })
                    + "\nEvvaNor";

                /// <summary>
                /// Input socket strings for the case tool. Input and Output are separate nested
                /// types, so reading their constants never triggers the outer class's Description
                /// computation.
                /// </summary>
                public static class Input
                {
                    public const string Extras = "Extras";
                    public const string ExtrasNick = "Extras";
                    /// <summary>
                    /// The help text promises behaviour that no constant can enforce: extras are
                    /// re-applied on each write so they survive a re-write, a refinement region
                    /// goes into all three snappyHexMeshDicts (air, veg, terrain), and a function
                    /// object needs a Region. If that behaviour changes, this sentence has to be
                    /// edited by hand to match.
                    /// </summary>
                    public const string ExtrasDesc = "Optional user additions from the Refinement Region and Custom Function Object components. Applied every time the case is written, so they survive a re-write. A refinement region goes into ALL THREE snappyHexMeshDicts (air, veg, terrain); a function object needs a Region, because urbanMicroclimateFoam scopes them per region.";
                    public const string ReadCase = "Read Case";
                    public const string ReadCaseNick = "Read";
                    public const string ReadCaseDesc = "Read an existing case from the working directory.";
                    /// <summary>
                    /// The member is called WriteCase, but its label is just "Write", the same as
                    /// its nickname. Code binds to the member name, so the label can be reworded
                    /// without touching callers in this assembly.
                    /// </summary>
                    public const string WriteCase = "Write";
                    public const string WriteCaseNick = "Write";
                    public const string WriteCaseDesc = "Write the case files to the working directory.";
                    public const string ClearCase = "Clear Case";
                    public const string ClearCaseNick = "Clear";
                    /// <summary>
                    /// ClearCaseDesc is the text that warns the user this input deletes every file
                    /// of the case in the working directory. Keep the word "Delete" if the sentence
                    /// is shortened, so the destructive effect stays visible in the hover text.
                    /// </summary>
                    public const string ClearCaseDesc = "Delete all files for this case in the working directory.";
                    public const string CaseName = "Case Name";
                    public const string CaseNameNick = "Name";
                    /// <summary>
                    /// The "no spaces" rule is only stated to the user. The constant itself checks
                    /// nothing, so no validation of the case name comes from here.
                    /// </summary>
                    public const string CaseNameDesc = "Case folder name (no spaces).";
                    public const string WorkingDirectory = "Working Directory";
                    public const string WorkingDirectoryNick = "Dir";
                    /// <summary>
                    /// Read Case, Write and Clear Case all act on this folder according to their
                    /// own Desc strings. Case Name names the case folder, and this directory holds
                    /// the case files and results.
                    /// </summary>
                    public const string WorkingDirectoryDesc = "Folder for case files and results.";
                    public const string AirRegion = "Air Region";
                    public const string AirRegionNick = "Air";
                    /// <summary>
                    /// Of the four region inputs, only Vegetation and Terrain are described as
                    /// optional. Air and Building carry no such note in their text.
                    /// </summary>
                    public const string AirRegionDesc = "Air region for this case.";
                    public const string VegetationRegion = "Vegetation Region";
                    public const string VegetationRegionNick = "Vegetation";
                    /// <summary>
                    /// The help text tells users to leave this socket disconnected for cases
                    /// without trees or canopy. As far as the text goes, a disconnected vegetation
                    /// input is therefore a normal state and not an error.
                    /// </summary>
                    public const string VegetationRegionDesc = "Optional vegetation region. Leave disconnected for cases without trees or canopy.";
                    public const string BuildingRegion = "Building Region";
                    /// <summary>
                    /// The nickname "BR" is an abbreviation, while the sibling region inputs use
                    /// full words ("Air", "Vegetation", "Terrain"). Changing it changes what the
                    /// socket shows on the canvas.
                    /// </summary>
                    public const string BuildingRegionNick = "BR";
                    public const string BuildingRegionDesc = "Building region of this case.";
                    public const string TerrainRegion = "Terrain Region";
                    public const string TerrainRegionNick = "Terrain";
                    public const string TerrainRegionDesc = "Terrain region for this simulation (optional).";
                    /// <summary>
                    /// The label and nickname ("Domain Parameters", "Domain") equal
                    /// BoxDomain.Output.DomainParameters, so the wire reads the same at both ends.
                    /// The match is by value only: each is its own const, and editing one does not
                    /// update the other.
                    /// </summary>
                    public const string DomainParameters = "Domain Parameters";
                    public const string DomainParametersNick = "Domain";
                    public const string DomainParametersDesc = "Domain and refinement box parameters.";
                    /// <summary>
                    /// The same pairing holds for the settings inputs below. The Timing,
                    /// Simulation, Mesh and View Factor labels and nicknames equal the Output
                    /// constants of TimingParameters, SimulationSettings, SimulationMeshSettings
                    /// and ViewFactors. Keep each pair identical when renaming, so users can match
                    /// wires by their text.
                    /// </summary>
                    public const string TimingSettings = "Timing Settings";
                    public const string TimingSettingsNick = "Timing";
                    public const string TimingSettingsDesc = "Case timing settings.";
                    public const string SimulationSettings = "Simulation Settings";
                    public const string SimulationSettingsNick = "SimSettings";
                    public const string SimulationSettingsDesc = "Simulation control settings.";
                    public const string SimulationMeshSettings = "Simulation Mesh Settings";
                    public const string SimulationMeshSettingsNick = "MeshSettings";
                    public const string SimulationMeshSettingsDesc = "Simulation mesh settings.";
                    public const string ViewFactorSettings = "View Factor Settings";
                    public const string ViewFactorSettingsNick = "ViewFactors";
                    public const string ViewFactorSettingsDesc = "View factor settings.";
                    public const string CustomEntries = "Custom Entries";
                    public const string CustomEntriesNick = "Custom";
                    /// <summary>
                    /// Custom Entries are merged into the case. Extras are a separate input,
                    /// described as re-applied on every write, so the two texts name two different
                    /// routes for user additions.
                    /// </summary>
                    public const string CustomEntriesDesc = "Optional additional entries to merge into the case.";
                    public const string Engine = "Engine";
                    public const string EngineNick = "Engine";
                    /// <summary>
                    /// EngineDesc names the operations that use the stored engine (Run, Probe,
                    /// Streamlines and others). Renaming a tool's Name constant, for example
                    /// CaseRun.Name, does not update this sentence.
                    /// </summary>
                    public const string EngineDesc = "OpenFOAM execution environment stored on the case and used by Run, Probe, Streamlines, and other case operations.";
                }

                /// <summary>
                /// Output socket strings for the case tool, six in all, from the logs to the
                /// building mesh. The Case label here equals the Case input label of CaseRun,
                /// CaseLogParser and Probe, so the case can be followed by name from tool to tool.
                /// </summary>
                public static class Output
                {
                    public const string Logs = "Logs";
                    public const string LogsNick = "Logs";
                    public const string LogsDesc = "Case modification logs.";
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "UMF case instance.";
                    public const string DomainBox = "Domain Box";
                    public const string DomainBoxNick = "DomBox";
                    /// <summary>
                    /// The text calls this box "resolved". In the Box Domain inputs, -1 asks for an
                    /// automatic extent, so this output is where a user sees the extents after that
                    /// choice has been made.
                    /// </summary>
                    public const string DomainBoxDesc = "Resolved simulation domain box.";
                    public const string RefinementBox = "Refinement Box";
                    public const string RefinementBoxNick = "RefBox";
                    public const string RefinementBoxDesc = "Refinement box derived from the case.";
                    public const string TotalMesh = "Total Mesh";
                    public const string TotalMeshNick = "TotalMesh";
                    public const string TotalMeshDesc = "Total mesh for the case.";
                    public const string Building = "Building";
                    public const string BuildingNick = "Building";
                    public const string BuildingDesc = "Building mesh.";
                }
            }

            /// <summary>
            /// Strings for the tool that sizes the simulation domain. Its five extension inputs
            /// share one convention, stated only in their Desc strings: leave them unset or pass -1
            /// to get an automatic value.
            /// </summary>
            public static class BoxDomain
            {
                public const string Name = "Box Domain";
                public const string NickName = "BoxDomain";
                public const string Description = "Define simulation domain extents and refinement padding.\nEvvaNor";

                public static class Input
                {
                    public const string CellSize = "Cell Size";
                    public const string CellSizeNick = "CS";
                    /// <summary>
                    /// Cell Size is the one Box Domain input whose text states neither "Optional"
                    /// nor a default. Like the extensions, it is in model units, so it scales with
                    /// the document's unit system, not with metres.
                    /// </summary>
                    public const string CellSizeDesc = "Base cell size for the domain (model units).";
                    public const string FrontExtension = "Front Extension";
                    public const string FrontExtensionNick = "Front";
                    /// <summary>
                    /// By these texts, a geometry whose maximum height is 20 model units gets auto
                    /// padding of 5 × 20 = 100 at the front, 15 × 20 = 300 at the back, and 100 on
                    /// the sides and top. The refinement box pad stays a fixed 1 unit.
                    /// </summary>
                    public const string FrontExtensionDesc = "Padding in front of the geometry bounding box (model units). Optional; default is -1 (auto: 5x the geometry's max height).";
                    public const string BackExtension = "Back Extension";
                    public const string BackExtensionNick = "Back";
                    /// <summary>
                    /// Back is the one extension with a 15x multiplier, three times the 5x used for
                    /// front, side and top. If a multiplier changes, the number in the matching
                    /// Desc string must be edited too, because nothing derives the text from the
                    /// value.
                    /// </summary>
                    public const string BackExtensionDesc = "Padding behind the geometry bounding box (model units). Optional; default is -1 (auto: 15x the geometry's max height).";
                    public const string SideExtension = "Side Extension";
                    public const string SideExtensionNick = "Side";
                    /// <summary>
                    /// The text speaks of "the side faces" in the plural: one input gives the
                    /// padding for both side faces, not one value per side.
                    /// </summary>
                    public const string SideExtensionDesc = "Padding on the side faces of the geometry bounding box (model units). Optional; default is -1 (auto: 5x the geometry's max height).";
                    public const string TopExtension = "Top Extension";
                    public const string TopExtensionNick = "Top";
                    public const string TopExtensionDesc = "Padding above the geometry bounding box (model units). Optional; default is -1 (auto: 5x the geometry's max height).";
                    public const string RefinementBoxExtension = "Refinement Box Extension";
                    public const string RefinementBoxExtensionNick = "Ref";
                    /// <summary>
                    /// The automatic refinement padding is a fixed 1 model unit, not a multiple of
                    /// height. For a 20-unit-tall model that is 1 unit, against 100 units of front
                    /// padding.
                    /// </summary>
                    public const string RefinementBoxExtensionDesc = "Padding applied to the refinement box around the geometry (model units). Optional; default is -1 (auto: 1 model unit).";
                }

                public static class Output
                {
                    public const string DomainParameters = "Domain Parameters";
                    public const string DomainParametersNick = "Domain";
                    /// <summary>
                    /// This output is described as a list, while the case tool's matching input
                    /// carries the same label. A user connects this wire straight into
                    /// EvvaNorCase's Domain Parameters input.
                    /// </summary>
                    public const string DomainParametersDesc = "Domain and refinement box parameters as a list.";
                }
            }

            /// <summary>
            /// Strings for the tool that scans a case's log files for FOAM errors. General.Messages
            /// holds texts on the same subject: LogFileNotFound, ErrorReadingLog, NoLogFilesFound
            /// and FoamErrorsFound.
            /// </summary>
            public static class CaseLogParser
            {
                public const string Name = "Parse Case Logs";
                public const string NickName = "LogParser";
                public const string Description = "Parses log files in a case folder and reports any FOAM errors.\nEvvaNor";

                public static class Input
                {
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "Case to parse logs from.";
                    public const string Run = "Run";
                    public const string RunNick = "Run";
                    /// <summary>
                    /// Run defaults to false according to its text, so logs are parsed only after
                    /// the user turns it on. By contrast, CheckMesh's Run text states no default.
                    /// </summary>
                    public const string RunDesc = "Parse log files when true. Optional; default is false.";
                }

                public static class Output
                {
                    public const string LogSummary = "Log Summary";
                    public const string LogSummaryNick = "Summary";
                    public const string LogSummaryDesc = "Summary of log parsing results.";
                    public const string Errors = "Errors";
                    public const string ErrorsNick = "Errors";
                    /// <summary>
                    /// Errors and Warnings are two separate outputs, and Log Summary gives the
                    /// overview. General.Messages.FoamErrorsFound tells users to "Check Errors
                    /// output", naming this label in plain text, so a rename here should be
                    /// mirrored in that message.
                    /// </summary>
                    public const string ErrorsDesc = "Errors found in log files.";
                    public const string Warnings = "Warnings";
                    public const string WarningsNick = "Warnings";
                    public const string WarningsDesc = "Warnings found in log files.";
                }
            }

            /// <summary>
            /// Strings for the tool that prepares and runs a case. Prepare and Run are separate
            /// inputs, so according to their texts meshing and case setup can happen without
            /// starting the solver. Parallel switches parallel execution on when enabled.
            /// </summary>
            public static class CaseRun
            {
                public const string Name = "Case Run";
                public const string NickName = "CaseRun";
                public const string Description = "Prepare and run a UMF case.\nEvvaNor";

                public static class Input
                {
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "Case to prepare and/or run.";
                    /// <summary>
                    /// The member is PrepareSimulation, but the label is "Prepare" and the nickname
                    /// "Prep". Likewise, RunSimulation shows "Run". Callers bind to member names,
                    /// so the labels can be reworded without breaking them.
                    /// </summary>
                    public const string PrepareSimulation = "Prepare";
                    public const string PrepareSimulationNick = "Prep";
                    public const string PrepareSimulationDesc = "Prepare meshing and case setup.";
                    public const string RunSimulation = "Run";
                    public const string RunSimulationNick = "Run";
                    public const string RunSimulationDesc = "Run the simulation solver.";
                    public const string Parallel = "Parallel";
                    public const string ParallelNick = "Parallel";
                    public const string ParallelDesc = "Run the case in parallel if enabled.";
                }

                public static class Output
                {
                    /// <summary>
                    /// The Case output has the same label as the Case input, and its text calls it
                    /// the updated case after prepare or run. Logs holds only the latest execution,
                    /// not a history.
                    /// </summary>
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "Updated case after prepare/run.";
                    public const string Logs = "Logs";
                    public const string LogsNick = "Logs";
                    public const string LogsDesc = "Latest execution logs.";
                }
            }

            /// <summary>
            /// Name and NickName are both "CheckMesh", written as one word. Per its text, a run
            /// checks one region of a case.
            /// </summary>
            public static class CheckMesh
            {
                public const string Name = "CheckMesh";
                public const string NickName = "CheckMesh";
                public const string Description = "Run the OpenFOAM checkMesh command for a case region.\nEvvaNor";

                public static class Input
                {
                    public const string Run = "Run";
                    public const string RunNick = "Run";
                    public const string RunDesc = "Run the checkMesh command.";
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    /// <summary>
                    /// The text accepts three kinds of case (Outdoor, Outdoor+ and Indoor), so this
                    /// input is broader than the "03 | Outdoor+" subcategory the tool is filed
                    /// under.
                    /// </summary>
                    public const string CaseDesc = "Outdoor, Outdoor+, or Indoor case instance to check.";
                    public const string Region = "Region";
                    public const string RegionNick = "Region";
                    /// <summary>
                    /// Region here is a region name, per its text, not a region object. Compare
                    /// Meta.DeRegion, whose input is a Region instance.
                    /// </summary>
                    public const string RegionDesc = "Region name to check.";
                }

                public static class Output
                {
                    /// <summary>
                    /// The label is "CheckMesh Logs" while the nickname is just "Logs". A lookup by
                    /// label and a lookup by nickname therefore need different strings.
                    /// </summary>
                    public const string Logs = "CheckMesh Logs";
                    public const string LogsNick = "Logs";
                    public const string LogsDesc = "Log output from the checkMesh command.";
                }
            }

            /// <summary>
            /// Strings for the tool that splits a weather object into hourly series. Only Input
            /// strings are defined for it; according to the Variables text, output sockets are
            /// created one per checked variable.
            /// </summary>
            public static class DeWeather
            {
                public const string Name = "Deconstruct Weather";
                public const string NickName = "DeWeather";
                public const string Description = "Deconstruct a Weather object into hourly time series values.\nEvvaNor";

                public static class Input
                {
                    public const string Weather = "Weather";
                    public const string WeatherNick = "Weather";
                    /// <summary>
                    /// This input accepts either a Weather object or an EPW file path.
                    /// TimingParameters.Input.WeatherDesc makes the same promise, so the two texts
                    /// should keep matching wording if either changes.
                    /// </summary>
                    public const string WeatherDesc = "Weather object, or an EPW file path (e.g. from Download Weather), to deconstruct.";
                    public const string Variables = "Variables";
                    public const string VariablesNick = "Variables";
                    /// <summary>
                    /// The text fixes two rules for the dynamic outputs: one socket per checked
                    /// variable, and sockets follow the list order, not the order in which boxes
                    /// were ticked. With three variables checked, the one highest in the list takes
                    /// the first socket, even if it was ticked last. The em dash in the literal is
                    /// a non-ASCII character that depends on the file encoding.
                    /// </summary>
                    public const string VariablesDesc = "Weather variables to output. Every column of the EPW record is listed, plus the derived series (absolute humidity, solar angles, hour of year) and the header values. Check any number of them — one output socket appears per checked variable, always in the order of this list.";
                }
            }

            /// <summary>
            /// Strings for post-hoc sampling. The Description and RunDesc together define two
            /// modes. With Run, a probes function is written, postProcess samples the latest time,
            /// and the results are read. Without Run, existing results are read as they are.
            /// </summary>
            public static class Probe
            {
                public const string Name = "Probe";
                public const string NickName = "Probe";
                public const string Description = "Sample fields at points on a solved case, post-hoc. With Run it writes a probes function and runs postProcess on the latest time, then reads the results; without Run it reads existing results.\nEvvaNor";

                public static class Input
                {
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "A solved case to probe.";
                    public const string Points = "Points";
                    public const string PointsNick = "Pts";
                    /// <summary>
                    /// Points are required only when Run is true. In read-only mode the text does
                    /// not demand them.
                    /// </summary>
                    public const string PointsDesc = "Probe points in model space. Required when Run is true.";
                    public const string Fields = "Fields";
                    public const string FieldsNick = "Fields";
                    public const string FieldsDesc = "Field names to sample (e.g. T, U, p, k).";
                    public const string Region = "Region";
                    public const string RegionNick = "Region";
                    public const string RegionDesc = "Region to probe (default: air).";
                    /// <summary>
                    /// Inside Probe.Input, an unqualified Name means this constant ("Probe Name"),
                    /// not Probe.Name ("Probe"), because C# name lookup finds the innermost member
                    /// first. Code elsewhere has to write Probe.Input.Name or Probe.Name in full to
                    /// pick one.
                    /// </summary>
                    public const string Name = "Probe Name";
                    public const string NameNick = "Name";
                    /// <summary>
                    /// The default set name 'probes' is written in single quotes inside the
                    /// double-quoted literal, so no escaping is needed. Changing the default only
                    /// changes this text, not any value in code.
                    /// </summary>
                    public const string NameDesc = "Name of the probe set. Optional; default is 'probes'.";
                    public const string Run = "Run";
                    public const string RunNick = "Run";
                    public const string RunDesc = "True: run postProcess to sample the latest time, then read. False: read existing results.";
                }

                public static class Output
                {
                    public const string Values = "Values";
                    public const string ValuesNick = "Values";
                    /// <summary>
                    /// The branch path convention is {sub-result, field, time}, with one item per
                    /// point in each branch. With Fields T and U and 0-based indices, the second
                    /// sub-result's U values at the third sampled time sit in branch {1;1;2}, and
                    /// item k of that branch belongs to point k.
                    /// </summary>
                    public const string ValuesDesc = "Probe values (numbers or vectors); branch = {sub-result, field, time}, one item per point.";
                    public const string TimeSteps = "Time Steps";
                    public const string TimeStepsNick = "Times";
                    /// <summary>
                    /// Time Steps drops the last path level, so its branches are {sub-result,
                    /// field}. The times for Values branch {1;1;2} are in branch {1;1} here, and
                    /// item 2 of that branch is the time that branch was sampled at.
                    /// </summary>
                    public const string TimeStepsDesc = "Sampled time steps; branch = {sub-result, field}.";
                    public const string SubResults = "Sub-Results";
                    public const string SubResultsNick = "Subs";
                    /// <summary>
                    /// Labels follow the order of the first branch index, so label i names every
                    /// Values and Time Steps branch whose path starts with i.
                    /// </summary>
                    public const string SubResultsDesc = "Sub-result labels matching the first branch index.";
                }
            }

            /// <summary>
            /// Strings for the snappyHexMesh settings tool. Every one of its eleven inputs is
            /// optional, and each default is stated only inside the Desc string. Code cannot read
            /// these numbers as constants, unlike the Default classes under Metrics.
            /// </summary>
            public static class SimulationMeshSettings
            {
                public const string Name = "Simulation Mesh Settings";
                public const string NickName = "SimMesh";
                public const string Description = "Configure snappyHexMesh settings for the simulation.\nEvvaNor";

                public static class Input
                {
                    public const string AddLayers = "Add Layers";
                    public const string AddLayersNick = "AddLayers";
                    public const string AddLayersDesc = "Enable prism layers. Optional; default is true.";
                    public const string BoxRefinementLevel = "Box Refinement Level";
                    public const string BoxRefinementLevelNick = "BoxLvl";
                    /// <summary>
                    /// The default refinement level 2 applies inside the refinement box sized by
                    /// Box Domain's Refinement Box Extension. In snappyHexMesh each level halves
                    /// the cell edge, so taking Cell Size as the level-0 edge, level 2 gives a
                    /// quarter of it: a cell size of 2.0 becomes 0.5 units.
                    /// </summary>
                    public const string BoxRefinementLevelDesc = "Refinement level inside the refinement box. Optional; default is 2.";
                    public const string MinRefinementCells = "Min Refinement Cells";
                    public const string MinRefinementCellsNick = "MinCells";
                    public const string MinRefinementCellsDesc = "Minimum refinement of cells. Optional; default is 0.";
                    public const string MaxLoadUnbalance = "Max Load Unbalance";
                    public const string MaxLoadUnbalanceNick = "MaxUnbal";
                    public const string MaxLoadUnbalanceDesc = "Maximum load unbalance. Optional; default is 0.10.";
                    public const string CellsBetweenLevels = "Cells Between Levels";
                    public const string CellsBetweenLevelsNick = "CellsBetween";
                    /// <summary>
                    /// Cells Between Levels keeps that many cells at one refinement level before
                    /// the next level starts, so transitions between cell sizes are gradual. The
                    /// default is 2.
                    /// </summary>
                    public const string CellsBetweenLevelsDesc = "Number of cells between refinement levels. Optional; default is 2.";
                    public const string ResolveFeatureAngle = "Resolve Feature Angle";
                    public const string ResolveFeatureAngleNick = "FeatAngle";
                    public const string ResolveFeatureAngleDesc = "Feature angle for edge detection (deg). Optional; default is 10.";
                    public const string SnapTolerance = "Snap Tolerance";
                    public const string SnapToleranceNick = "SnapTol";
                    public const string SnapToleranceDesc = "Snap tolerance. Optional; default is 1.0.";
                    public const string SnapSolverIterations = "Snap Solver Iterations";
                    public const string SnapSolverIterationsNick = "SnapSolve";
                    /// <summary>
                    /// Snapping defaults to 80 solver, 8 relaxation and 20 feature iterations.
                    /// These are three independent counts, each stated only in its own text.
                    /// </summary>
                    public const string SnapSolverIterationsDesc = "Solver iterations for snapping. Optional; default is 80.";
                    public const string SnapRelaxIterations = "Snap Relax Iterations";
                    public const string SnapRelaxIterationsNick = "SnapRelax";
                    public const string SnapRelaxIterationsDesc = "Relaxation iterations for snapping. Optional; default is 8.";
                    public const string SnapFeatureIterations = "Snap Feature Iterations";
                    public const string SnapFeatureIterationsNick = "SnapFeat";
                    public const string SnapFeatureIterationsDesc = "Feature snap iterations. Optional; default is 20.";
                    public const string IncludedAngle = "Included Angle";
                    public const string IncludedAngleNick = "InclAngle";
                    /// <summary>
                    /// Included Angle has its rule spelled out: a feature is marked when the face
                    /// angle is below the value. With the default 90, a 60° face angle counts as a
                    /// feature and a 120° one does not.
                    /// </summary>
                    public const string IncludedAngleDesc = "Identify a feature when face angle < includedAngle (deg). Optional; default is 90.";
                }

                public static class Output
                {
                    public const string SimulationMeshSettings = "Simulation Mesh Settings";
                    public const string SimulationMeshSettingsNick = "MeshSettings";
                    public const string SimulationMeshSettingsDesc = "Simulation mesh settings for snappyHexMesh.";
                }
            }

            /// <summary>
            /// Strings for the solver control settings. Unlike the mesh settings, several inputs
            /// here say only "Optional" and give no number, with the texts pointing to the solver
            /// or template default instead.
            /// </summary>
            public static class SimulationSettings
            {
                public const string Name = "Simulation Settings";
                public const string NickName = "SimSettings";
                public const string Description = "Configure simulation control settings for UMF.\nEvvaNor";

                public static class Input
                {
                    public const string WriteInterval = "Write Interval";
                    public const string WriteIntervalNick = "WriteInt";
                    /// <summary>
                    /// The write interval is counted in time steps. Leaving it unset falls back to
                    /// the solver default, per the text.
                    /// </summary>
                    public const string WriteIntervalDesc = "Write interval in time steps. Optional; uses solver default if omitted.";
                    public const string WriteFormat = "Write Format";
                    public const string WriteFormatNick = "Format";
                    /// <summary>
                    /// Three accepted words are listed in single quotes, and no default is stated.
                    /// Nothing in this constant catches a misspelt value.
                    /// </summary>
                    public const string WriteFormatDesc = "Write format: 'ascii', 'binary', or 'compressed'.";
                    public const string CPUCount = "CPU Count";
                    public const string CPUCountNick = "CPU";
                    /// <summary>
                    /// CPU Count defaults to 1, meaning one CPU or subdomain. The CaseRun Parallel
                    /// input is a separate switch for running in parallel.
                    /// </summary>
                    public const string CPUCountDesc = "Number of CPUs/subdomains to use. Optional; default is 1.";
                    public const string InitialSolidTimeStepFactor = "Initial Solid Time Step Factor";
                    public const string InitialSolidTimeStepFactorNick = "SolidStep";
                    public const string InitialSolidTimeStepFactorDesc = "Initial solid time step factor for UMF controlDict. Optional.";
                    public const string MinDeltaT = "Min Delta T";
                    public const string MinDeltaTNick = "MinDT";
                    public const string MinDeltaTDesc = "Minimum time step between iterations. Optional.";
                    public const string MaxDeltaT = "Max Delta T";
                    public const string MaxDeltaTNick = "MaxDT";
                    /// <summary>
                    /// Min and Max Delta T bound the time step between iterations. Neither text
                    /// gives a default or a unit.
                    /// </summary>
                    public const string MaxDeltaTDesc = "Maximum time step between iterations. Optional.";
                    public const string MinFluidIterations = "Min Fluid Iterations";
                    public const string MinFluidIterationsNick = "MinFI";
                    /// <summary>
                    /// By these texts, the fluid iterations of one hourly step lie between Min
                    /// (template 200) and Max (template 1000), and the residual controls may end a
                    /// step only after Min is reached. The figures line up: a warm-started hour is
                    /// stationary by about 150–200 iterations, so it stops near 200–300, while the
                    /// cold first hour needs about 350–500, well under the 1000 cap.
                    /// </summary>
                    public const string MinFluidIterationsDesc = "Minimum fluid iterations per hourly step before the residual controls may end it. Template default 200: the bulk field of a warm-started hour is stationary by ~150-200 iterations. Optional.";
                    public const string MaxFluidIterations = "Max Fluid Iterations";
                    public const string MaxFluidIterationsNick = "MaxFI";
                    /// <summary>
                    /// Lowering Max below the 350–500 a cold first hour needs would cut that hour
                    /// short, by these figures. Raising Min that high would make every warm hour
                    /// run at least as long.
                    /// </summary>
                    public const string MaxFluidIterationsDesc = "Maximum fluid iterations per hourly step (template default 1000). The residual controls normally end a warm-started hour at ~200-300 iterations; the first, cold-started hour needs ~350-500. Optional.";
                    public const string PCEquationForm = "PC Equation Form";
                    public const string PCEquationFormNick = "PcForm";
                    /// <summary>
                    /// Two spellings are accepted, 'pc-based' and 'mixed', and pc-based is the
                    /// default per the text.
                    /// </summary>
                    public const string PCEquationFormDesc = "'pc-based' or 'mixed' (default is pc-based).";
                    public const string DampingThickness = "Damping Thickness";
                    public const string DampingThicknessNick = "DampThk";
                    public const string DampingThicknessDesc = "Blending coefficients: damping thickness. Optional.";
                    public const string AlphaCoeffU = "Alpha Coeff U";
                    public const string AlphaCoeffUNick = "AlphaU";
                    public const string AlphaCoeffUDesc = "Blending coefficients: alphaCoeffU. Optional.";
                    public const string AlphaCoeffT = "Alpha Coeff T";
                    public const string AlphaCoeffTNick = "AlphaT";
                    /// <summary>
                    /// The three blending coefficients (damping thickness, alphaCoeffU and
                    /// alphaCoeffT) are all optional, and none of their texts gives a default.
                    /// </summary>
                    public const string AlphaCoeffTDesc = "Blending coefficients: alphaCoeffT. Optional.";
                }

                public static class Output
                {
                    /// <summary>
                    /// The label and nickname equal EvvaNorCase.Input.SimulationSettings
                    /// ("Simulation Settings", "SimSettings"), so this output reads the same as the
                    /// case input it feeds.
                    /// </summary>
                    public const string Settings = "Simulation Settings";
                    public const string SettingsNick = "SimSettings";
                    public const string SettingsDesc = "Simulation control settings.";
                }
            }

            /// <summary>
            /// Strings for the template picker. Unlike most Descriptions in this group, this one
            /// has no trailing "\nEvvaNor" line and uses a blank line (two \n) to separate its
            /// sentences.
            /// </summary>
            public static class Templates
            {
                public const string Name = "Select Template";
                public const string NickName = "Select";
                public const string Description = "Load example Grasshopper definitions for common workflows.\n\nTemplates include microclimate simulations, outdoor comfort studies, and CFD analysis setups.";

                public static class Input
                {
                    public const string AdditionalFolders = "Additional Folders";
                    public const string AdditionalFoldersNick = "Dirs";
                    /// <summary>
                    /// The text sets an ordering rule. A wired source becomes the picker's default:
                    /// its templates are listed first, and the built-in templates move to a
                    /// submenu. Sources may be local or network folders or repository URLs, and
                    /// files are picked up by the .gh and .ghx extensions.
                    /// </summary>
                    public const string AdditionalFoldersDesc = "Optional: Additional folder paths (local or network) or GitHub URLs to search for .gh/.ghx templates. A wired source becomes the picker's default: its templates are listed first and the built-in GalreDor templates move to a submenu.\nExample URL: https://github.com/Evlara/GalreDor-Templates/tree/main/Outdoor";
                    public const string HfToken = "HF Token";
                    public const string HfTokenNick = "HFToken";
                    /// <summary>
                    /// The input accepts either the token text itself or the path to a .txt file
                    /// that holds it. Per the text, a suitable token unlocks internal templates for
                    /// the current Rhino session only.
                    /// </summary>
                    public const string HfTokenDesc = "Optional Hugging Face access token (starts with hf_) or path to a .txt file containing one. A token authorized for GalreDor's private models also unlocks internal templates for this Rhino session.";
                }

                public static class Output
                {
                    public const string TemplatePaths = "Template Paths";
                    public const string TemplatePathsNick = "Paths";
                    public const string TemplatePathsDesc = "Full paths to discovered template files (.gh/.ghx)";
                }
            }

            /// <summary>
            /// Strings for the timing tool. Its inputs use three index conventions that must be
            /// kept apart: Start Day is 0-based, Start Hour runs from 0 to 23, and Hour of Year is
            /// 1-based from 1 to 8760.
            /// </summary>
            public static class TimingParameters
            {
                public const string Name = "Timing Parameters";
                public const string NickName = "Timing";
                public const string Description = "Define simulation timing and optional weather-driven time series.\nEvvaNor";

                public static class Input
                {
                    public const string Weather = "Weather";
                    public const string WeatherNick = "Weather";
                    public const string WeatherDesc = "Optional Weather object or EPW file path for weather-driven time series.";
                    public const string StartDay = "Start Day";
                    public const string StartDayNick = "StartDay";
                    /// <summary>
                    /// Under these conventions the start hour of year is StartDay × 24 + StartHour
                    /// + 1. Day 0, hour 0 maps to 1; day 31, hour 12 maps to 31 × 24 + 12 + 1 =
                    /// 757; and day 364, hour 23 maps to 8760, the last hour of a 365-day year.
                    /// </summary>
                    public const string StartDayDesc = "Day-of-year index to start (0-based). Optional; default is 0.";
                    public const string StartHour = "Start Hour";
                    public const string StartHourNick = "StartHour";
                    public const string StartHourDesc = "Hour of day to start (0-23). Optional; default is 0.";
                    public const string Duration = "Duration (Hours)";
                    public const string DurationNick = "Hours";
                    /// <summary>
                    /// Duration counts hours. With the default of 24 and a start at hour of year
                    /// 757, the period covers hours 757 to 780.
                    /// </summary>
                    public const string DurationDesc = "Simulation duration in hours. Optional; default is 24.";
                    public const string HourOfYear = "Hour of Year";
                    public const string HourOfYearNick = "HOY";
                    /// <summary>
                    /// When Hour of Year is connected, it overrides Start Day and Start Hour
                    /// entirely. Wiring HOY = 757 together with Start Day = 0 therefore starts at
                    /// hour 757, not at hour 1.
                    /// </summary>
                    public const string HourOfYearDesc = "Optional 1-based start hour of year (1-8760). When connected, overrides Start Day and Start Hour.";
                }

                public static class Output
                {
                    public const string TimingSettings = "Timing Settings";
                    public const string TimingSettingsNick = "Timing";
                    public const string TimingSettingsDesc = "Simulation timing settings.";
                    public const string HoursOfYear = "Hours of Year";
                    public const string HoursOfYearNick = "HOY";
                    /// <summary>
                    /// Per its text, this output is the resolved 1-based sequence, one entry per
                    /// simulated hour. For the example above it runs 757, 758, … 780.
                    /// </summary>
                    public const string HoursOfYearDesc = "Resolved 1-based hour-of-year sequence for the simulated period.";
                    public const string AirTemperature = "Air Temperature";
                    public const string AirTemperatureNick = "Tair";
                    /// <summary>
                    /// Air Temperature and Relative Humidity carry the EPW values for those same
                    /// resolved hours, so they are listed against Hours of Year. The "°C" in this
                    /// text is a non-ASCII character, so the source file must stay in an encoding
                    /// that keeps it intact, or the help text shows garbled characters.
                    /// </summary>
                    public const string AirTemperatureDesc = "EPW dry-bulb temperature (°C) for the resolved hours; useful as a weather fallback for UTCI.";
                    public const string RelativeHumidity = "Relative Humidity";
                    public const string RelativeHumidityNick = "RH";
                    public const string RelativeHumidityDesc = "EPW relative humidity (%) for the resolved hours; useful as a weather fallback for UTCI.";
                }
            }

            /// <summary>
            /// Strings for the view-factor discretisation used in radiation modelling. The five
            /// inputs set the face count of the coarsest level separately for domain sides, domain
            /// top, terrain, buildings and vegetation. None of their texts states a default.
            /// </summary>
            public static class ViewFactors
            {
                /// <summary>
                /// Name and NickName are both "ViewFactors", written as one word. The Output label,
                /// by contrast, is "View Factor Settings", with spaces.
                /// </summary>
                public const string Name = "ViewFactors";
                public const string NickName = "ViewFactors";
                public const string Description = "Configure the view-factor discretization for radiation modeling.\nEvvaNor";

                public static class Input
                {
                    public const string DomainSidesCoarseFaces = "Domain Sides Coarse Faces";
                    public const string DomainSidesCoarseFacesNick = "SideFaces";
                    public const string DomainSidesCoarseFacesDesc = "Number of faces in the coarsest level for domain side walls.";
                    public const string DomainTopCoarseFaces = "Domain Top Coarse Faces";
                    public const string DomainTopCoarseFacesNick = "TopFaces";
                    public const string DomainTopCoarseFacesDesc = "Number of faces in the coarsest level for the domain top.";
                    public const string TerrainCoarseFaces = "Terrain Coarse Faces";
                    public const string TerrainCoarseFacesNick = "TerrainFaces";
                    public const string TerrainCoarseFacesDesc = "Number of faces in the coarsest level for terrain.";
                    public const string BuildingCoarseFaces = "Building Coarse Faces";
                    public const string BuildingCoarseFacesNick = "BuildingFaces";
                    public const string BuildingCoarseFacesDesc = "Number of faces in the coarsest level for buildings.";
                    public const string VegetationCoarseFaces = "Vegetation Coarse Faces";
                    public const string VegetationCoarseFacesNick = "VegFaces";
                    public const string VegetationCoarseFacesDesc = "Number of faces in the coarsest level for vegetation.";
                }

                public static class Output
                {
                    public const string ViewFactorSettings = "View Factor Settings";
                    public const string ViewFactorSettingsNick = "ViewFactors";
                    public const string ViewFactorSettingsDesc = "View-factor settings.";
                }
            }

            /// <summary>
            /// Strings for the EPW reader. Its output label "Weather" is the same as the Weather
            /// input of DeWeather and TimingParameters, and both of those also accept a file path
            /// directly.
            /// </summary>
            public static class Weather
            {
                public const string Name = "Weather";
                public const string NickName = "Weather";
                public const string Description = "Read an EPW file and create a Weather object for the simulation.\nEvvaNor";

                public static class Input
                {
                    public const string EPWFilePath = "EPW File Path";
                    public const string EPWFilePathNick = "Path";
                    public const string EPWFilePathDesc = "Full path to the EPW weather file.";
                }

                public static class Output
                {
                    public const string Weather = "Weather";
                    public const string WeatherNick = "Weather";
                    public const string WeatherDesc = "Weather object containing EPW data.";
                }
            }

            /// <summary>
            /// The class is named WebViewer, but its Name is "Plot Residuals", and only Name and
            /// NickName reach the user. General.Messages.ResidualsFolderNotExist holds the related
            /// message for a residuals folder that does not exist.
            /// </summary>
            public static class WebViewer
            {
                public const string Name = "Plot Residuals";
                public const string NickName = "Residuals";
                public const string Description = "Open the Streamlit residual viewer and the residuals folder.\nEvvaNor";

                public static class Input
                {
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "Case to open residuals for.";
                }
            }
        }

        /// <summary>
        /// Groups the air-region tools under the same category and subcategory as Simulation. The
        /// values are repeated, not referenced, so Air.SubCategory and Simulation.SubCategory drift
        /// apart if only one of them is edited.
        /// </summary>
        public static class Air
        {
            public const string Category = "GalreDor";
            public const string SubCategory = "03 | Outdoor+";

            /// <summary>
            /// Strings for the atmospheric boundary layer settings. Every input here is optional
            /// and states its default: wind speed 1 m/s at a 10 m reference height, direction (0,
            /// 1, 0), roughness length 1 m and ground height 0 m.
            /// </summary>
            public static class ABLCondition
            {
                public const string Name = "ABL Condition";
                public const string NickName = "ABL";
                public const string Description = "Define atmospheric boundary layer settings for the air region.\nEvvaNor";

                public static class Input
                {
                    public const string WindSpeed = "Wind Speed";
                    public const string WindSpeedNick = "WS";
                    public const string WindSpeedDesc = "Wind speed at the reference height (m/s). Optional; default is 1.";
                    public const string ReferenceHeight = "Reference Height";
                    public const string ReferenceHeightNick = "Zref";
                    public const string ReferenceHeightDesc = "Reference height for wind speed (m). Optional; default is 10.";
                    public const string WindDirection = "Wind Direction";
                    public const string WindDirectionNick = "WD";
                    /// <summary>
                    /// (0, 1, 0) is the unit vector along +Y. The text asks for a unit vector, so
                    /// (0, 2, 0) does not meet it, even though it points the same way.
                    /// </summary>
                    public const string WindDirectionDesc = "Wind direction as a unit vector. Optional; default is (0, 1, 0).";
                    public const string RoughnessLength = "Roughness Length (z0)";
                    public const string RoughnessLengthNick = "z0";
                    /// <summary>
                    /// The text requires z0 to be greater than zero. One value feeds both the inlet
                    /// profiles (U, k, epsilon) and the terrain rough-wall function, so changing it
                    /// changes both at once.
                    /// </summary>
                    public const string RoughnessLengthDesc = "Aerodynamic roughness length z0 (m), applied to the ABL inlet profiles (U, k, epsilon) and the terrain's rough-wall function together. Must be > 0. Optional; default is 1 (the template default).";
                    public const string GroundHeight = "Ground Height (zGround)";
                    public const string GroundHeightNick = "zGround";
                    /// <summary>
                    /// zGround moves where the log-law profile starts. With zGround = 5, the
                    /// profile begins at z = 5 m instead of at zero, per the text.
                    /// </summary>
                    public const string GroundHeightDesc = "Ground elevation zGround (m) of the ABL inlet profiles — the z where the log-law profile starts. Optional; default is 0.";
                }

                public static class Output
                {
                    public const string ABLSettings = "ABL Settings";
                    public const string ABLSettingsNick = "ABL";
                    public const string ABLSettingsDesc = "Atmospheric boundary layer settings for the air region.";
                }
            }

            public static class AirRegion
            {
                public const string Name = "Air Region";
                public const string NickName = "Air";
                public const string Description = "Create an air region for the UMF case.\nEvvaNor";

                public static class Input
                {
                    public const string ABLSettings = "ABL Settings";
                    public const string ABLSettingsNick = "ABL";
                    /// <summary>
                    /// Per this text, only the first direction and speed of a wired
                    /// boundary-condition list is used, because one air region is one case. A list
                    /// of eight wind directions therefore drives a single case, the one for the
                    /// first direction.
                    /// </summary>
                    public const string ABLSettingsDesc = "Optional atmospheric boundary layer inflow for the air region: wire the Atmospheric Boundary Layer component's Boundary Conditions output (the first direction/speed is used — one Air Region is one UMCF case).";
                }

                public static class Output
                {
                    public const string AirRegion = "Air Region";
                    public const string AirRegionNick = "Air";
                    public const string AirRegionDesc = "Air region object for the case.";
                }
            }
        }

        /// <summary>
        /// Groups the building tools: the external mesher, materials, mesh settings and the solid
        /// building region. Category and SubCategory repeat the Simulation values as separate
        /// constants.
        /// </summary>
        public static class Building
        {
            public const string Category = "GalreDor";
            public const string SubCategory = "03 | Outdoor+";

            /// <summary>
            /// Strings and settings for the external gmsh mesher. Besides labels, it holds a
            /// Version string and a DownloadUrl composite format string with one {0} placeholder.
            /// string.Format(DownloadUrl, Version) would put the version into that slot. The Status
            /// strings below name a download step and an extraction step.
            /// </summary>
            public static class Gmsh
            {
                public const string Name = "Gmsh Mesh";
                public const string NickName = "GMSH";
                public const string Description = "Creates a STL mesh from geometry using the gmsh application. Useful to create healthy mesh topologies for building elements.";
                public const string Version = "4.15.0";
                /// <summary>
                /// Because {0} is a composite-format placeholder, formatting this string with no
                /// argument throws a FormatException, and showing it unformatted leaves "{0}" in
                /// the text.
                /// </summary>
                public const string DownloadUrl = "https://gmsh.info/bin/Windows/gmsh-{0}-Windows64.zip";

                public static class Input
                {
                    public const string Brep = "Brep";
                    public const string BrepNick = "B";
                    public const string BrepDesc = "Brep geometry to mesh";
                    public const string MaxSize = "Max Size";
                    public const string MaxSizeNick = "Max";
                    public const string MaxSizeDesc = "Maximum element size. Default value: 1.0.";
                    public const string MinSize = "Min Size";
                    public const string MinSizeNick = "Min";
                    /// <summary>
                    /// Max Size defaults to 1.0 and Min Size to 0.5, so by default element sizes
                    /// span a factor of two. Both defaults exist only in the help text.
                    /// </summary>
                    public const string MinSizeDesc = "Minimum element size. Default value: 0.5.";
                    public const string Run = "Run";
                    public const string RunNick = "Run";
                    public const string RunDesc = "Run the gmsh process";
                    public const string RemoveBottomFaces = "Remove bottom faces";
                    public const string RemoveBottomFacesNick = "RBF";
                    /// <summary>
                    /// Only faces lying on the XY plane at Z = 0 are targeted. A model whose ground
                    /// sits at Z = 2 keeps its bottom faces, per the text.
                    /// </summary>
                    public const string RemoveBottomFacesDesc = "If true, delete bottom faces located on the XY plane (Z=0).";
                }

                /// <summary>
                /// GmshNotFound, RhinoExportFailed and GmshFailedProduceStl have the same text as
                /// General.Messages.GmshNotFound, RhinoStepExportFailed and GmshStlExportFailed.
                /// They are separate constants, so rewording one set leaves the other as it was.
                /// </summary>
                public static class Messages
                {
                    /// <summary>
                    /// The sentence quotes the input label 'Run' in single quotes. If Input.Run is
                    /// relabelled, this message still names the old label.
                    /// </summary>
                    public const string SetRunTrue = "Set 'Run' to true to start meshing.";
                    /// <summary>
                    /// Takes one format argument, the location that was searched, as in
                    /// string.Format(GmshNotFound, path).
                    /// </summary>
                    public const string GmshNotFound = "gmsh.exe not found at {0}";
                    public const string RhinoExportFailed = "Rhino failed to export STEP file.";
                    public const string GmshFailedProduceStl = "GMSH failed to produce an STL file.";
                }

                public static class Output
                {
                    public const string Mesh = "Mesh";
                    public const string MeshNick = "M";
                    public const string MeshDesc = "The resulting STL mesh";
                    public const string Log = "Logs";
                    public const string LogNick = "L";
                    public const string LogDesc = "Execution logs from gmsh";
                }

                /// <summary>
                /// Six status words cover the tool's life cycle: idle, downloading, extracting,
                /// done, and two failure forms (a general Error and Export Failed). Downloading and
                /// Extracting end in "..." so they read as work in progress.
                /// </summary>
                public static class Status
                {
                    public const string Idle = "Idle";
                    public const string Downloading = "Downloading GMSH...";
                    public const string Extracting = "Extracting GMSH...";
                    public const string Error = "Error";
                    public const string ExportFailed = "Export Failed";
                    public const string Done = "Done";
                }
            }

            /// <summary>
            /// Strings for choosing a preset building material and overriding it. The texts give
            /// defaults of density 1600, heat capacity 1000, lambda1 0.682 and lambda2 0.0. Per the
            /// Description, the four numeric inputs override the properties of the material picked
            /// in the list.
            /// </summary>
            public static class Material
            {
                public const string Name = "Building Material";
                public const string NickName = "Material";
                public const string Description = "Select a building material from the list and override its properties.";

                public static class Input
                {
                    public const string Material = "Material";
                    public const string MaterialNick = "Mat";
                    public const string MaterialDesc = "Select a material from the list.";
                    public const string Rho = "Density (rho)";
                    public const string RhoNick = "Rho";
                    public const string RhoDesc = "Material density (rho). Optional; default is 1600.";
                    public const string Cap = "Heat Capacity (cap)";
                    public const string CapNick = "Cap";
                    public const string CapDesc = "Heat capacity (cap). Optional; default is 1000.";
                    public const string Lam1 = "Thermal Conductivity 1 (lambda1)";
                    public const string Lam1Nick = "Lam1";
                    public const string Lam1Desc = "Primary thermal conductivity (lambda1). Optional; default is 0.682.";
                    public const string Lam2 = "Thermal Conductivity 2 (lambda2)";
                    public const string Lam2Nick = "Lam2";
                    public const string Lam2Desc = "Secondary thermal conductivity (lambda2). Optional; default is 0.0.";
                }

                public static class Output
                {
                    public const string Mat = "Material Settings";
                    public const string MatNick = "Mat";
                    public const string MatDesc = "Building material settings.";
                }
            }

            /// <summary>
            /// Description-only entries, one per preset building material, with no Input or Output
            /// classes. Each Description follows one layout: a "Create … settings." sentence, then
            /// "Concise technical summary:" and "User-friendly use case:" sections separated by
            /// blank lines (\n\n), and a closing "Reference:" line ending in \n. Keep that layout
            /// if the text is ever split into sections.
            /// </summary>
            public static class Materials
            {
                public static class AsphaltConcrete
                {
                    public const string Name = "Asphalt Concrete Material";
                    public const string NickName = "AsphaltConc";
                    public const string Description = "Create Asphalt Concrete building material settings. \n\nConcise technical summary:\nImplements a standard asphalt concrete model for urban heat island simulations. \n\nUser-friendly use case:\nTypically used for modeling roads and pavements with standard thermal properties.\n\nReference: urbanMicroclimateFoam Building Material Library.\n";
                }

                public static class CalciumSilicate
                {
                    public const string Name = "Calcium Silicate Material";
                    public const string NickName = "CalcSilicate";
                    public const string Description = "Create Calcium Silicate building material settings. \n\nConcise technical summary:\nImplements a highly porous insulation material model as defined in the HAMSTAD benchmarks. \n\nUser-friendly use case:\nIdeal for modeling internal insulation or lightweight masonry with significant moisture buffering.\n\nReference: HAMSTAD (2004) Benchmark Case 1.\n";
                }

                /// <summary>
                /// Hamstad5Brick and HamstadBrick are distinct presets with distinct nicknames,
                /// Ham5Brick and HamBrick. The digit is the only thing that tells them apart in the
                /// nickname.
                /// </summary>
                public static class Hamstad5Brick
                {
                    public const string Name = "Hamstad 5 Brick Material";
                    public const string NickName = "Ham5Brick";
                    public const string Description = "Create Hamstad 5 Brick building material settings. \n\nConcise technical summary:\nA specific ceramic brick model used in the HAMSTAD Benchmark #5, focusing on capillary suction and moisture transport. \n\nUser-friendly use case:\nUse this for modeling traditional European brick masonry in humid environments.\n\nReference: HAMSTAD (2004) Benchmark Case 5.\n";
                }

                public static class Hamstad5Insulation
                {
                    public const string Name = "Hamstad 5 Insulation Material";
                    public const string NickName = "Ham5Insul";
                    public const string Description = "Create Hamstad 5 Insulation building material settings. \n\nConcise technical summary:\nA lightweight mineral wool or board insulation model used in HAMSTAD Benchmark #5. \n\nUser-friendly use case:\nSpecifically designed for multi-layered wall configurations in HAM benchmarks.\n\nReference: HAMSTAD (2004) Benchmark Case 5.\n";
                }

                public static class Hamstad5Mortar
                {
                    public const string Name = "Hamstad 5 Mortar Material";
                    public const string NickName = "Ham5Mortar";
                    public const string Description = "Create Hamstad 5 Mortar building material settings. \n\nConcise technical summary:\nImplements mortar properties specified in the HAMSTAD Benchmark #5, linking brick and insulation layers. \n\nUser-friendly use case:\nUsed to represent the jointing material in masonry simulations according to HAMSTAD standards.\n\nReference: HAMSTAD (2004) Benchmark Case 5.\n";
                }

                public static class HamstadBrick
                {
                    public const string Name = "Hamstad Brick Material";
                    public const string NickName = "HamBrick";
                    public const string Description = "Create Hamstad Brick building material settings. \n\nConcise technical summary:\nGeneral brick material model with moisture storage capabilities. \n\nUser-friendly use case:\nStandard brick used in building envelopes where moisture transport is enabled.\n\nReference: urbanMicroclimateFoam wiki (HamstadBrick).\n";
                }

                public static class HamstadCase2
                {
                    public const string Name = "Hamstad Case 2 Material";
                    public const string NickName = "HamCase2";
                    public const string Description = "Create Hamstad Case 2 building material settings. \n\nConcise technical summary:\nConstitutive model for the HAMSTAD Benchmark Case 2, testing moisture distribution under variable boundary conditions. \n\nUser-friendly use case:\nEducational or validation cases for HAM transport.\n\nReference: HAMSTAD (2004) Benchmark Case 2.\n";
                }

                public static class HamstadConcrete
                {
                    public const string Name = "Hamstad Concrete Material";
                    public const string NickName = "HamConc";
                    public const string Description = "Create Hamstad Concrete building material settings. \n\nConcise technical summary:\nA heavy concrete material model used in the HAMSTAD benchmark suite for heat and moisture exchange. \n\nUser-friendly use case:\nIdeal for modeling high-mass urban structures like foundations or concrete walls.\n\nReference: urbanMicroclimateFoam Building Material Library.\n";
                }

                public static class HamstadPlaster
                {
                    public const string Name = "Hamstad Plaster Material";
                    public const string NickName = "HamPlaster";
                    public const string Description = "Create Hamstad Plaster building material settings. \n\nConcise technical summary:\nA finishing material model with high vapor permeability and moderate liquid transport. \n\nUser-friendly use case:\nUse for exterior or interior wall finishes to simulate the thin moisture-active layer.\n\nReference: urbanMicroclimateFoam wiki (HamstadPlaster).\n";
                }

                /// <summary>
                /// According to its summary, this is the simplified preset: heat conduction with
                /// zero moisture transport.
                /// </summary>
                public static class Impermeable
                {
                    public const string Name = "Impermeable Material";
                    public const string NickName = "Impermeable";
                    public const string Description = "Create Impermeable building material settings. \n\nConcise technical summary:\nA simplified heat conduction model with zero moisture transport. \n\nUser-friendly use case:\nRecommended for glass, metal, or highly sealed surfaces where moisture effects are negligible.\n\nReference: urbanMicroclimateFoam documentation.\n";
                }

                public static class PorousAsphalt
                {
                    public const string Name = "Porous Asphalt Material";
                    public const string NickName = "PorAsphalt";
                    public const string Description = "Create Porous Asphalt building material settings. \n\nConcise technical summary:\nImplements a permeability-enhanced asphalt model for drainage and evaporative cooling studies. \n\nUser-friendly use case:\nUsed for modeling Sustainable Urban Drainage Systems (SUDS) or cooling pavements.\n\nReference: urbanMicroclimateFoam Building Material Library.\n";
                }

                public static class SabaBrick
                {
                    public const string Name = "Saba Brick Material";
                    public const string NickName = "SabaBrick";
                    public const string Description = "Create Saba Brick building material settings. \n\nConcise technical summary:\nA specialized brick model implementing moisture transport properties from Saba Saneinejad's PhD thesis (2013). \n\nUser-friendly use case:\nHighly accurate model for urban heat island simulations involving traditional masonry.\n\nReference: Saneinejad (2013), Section 4.3.\n";
                }

                /// <summary>
                /// SabaBrickMod shares its reference with SabaBrick. Its summary says only the
                /// moisture retention curves are adjusted.
                /// </summary>
                public static class SabaBrickMod
                {
                    public const string Name = "Saba Brick Mod Material";
                    public const string NickName = "SabaBrickMod";
                    public const string Description = "Create Saba Brick Mod building material settings. \n\nConcise technical summary:\nA modified version of the Saba Brick model with adjusted moisture retention curves. \n\nUser-friendly use case:\nUsed for comparative studies or specific masonry types defined in Saba's work.\n\nReference: Saneinejad (2013), Section 4.3.\n";
                }

                /// <summary>
                /// Name uses "Savonniéres" with an accented é, while the class name and NickName
                /// use plain ASCII "Savonnieres". Code refers to the class; users see the accented
                /// form, which needs a file encoding that keeps the é intact.
                /// </summary>
                public static class Savonnieres
                {
                    public const string Name = "Savonniéres Material";
                    public const string NickName = "Savonnieres";
                    public const string Description = "Create Savonniéres building material settings. \n\nConcise technical summary:\nImplements the SAVO constitutive relationship for one-dimensional infiltration in limestone. \n\nUser-friendly use case:\nSpecifically for modeling historical buildings made of Savonniéres stone.\n\nReference: Savonnieres et al. (1977).\n";
                }

                public static class Soil
                {
                    public const string Name = "Soil Material";
                    public const string NickName = "Soil";
                    public const string Description = "Create Soil building material settings. \n\nConcise technical summary:\nGeneral-purpose porous soil model with moisture storage and heat absorption. \n\nUser-friendly use case:\nIdeal for modeling ground surfaces, parks, or unpaved urban areas.\n\nReference: urbanMicroclimateFoam wiki (Soil).\n";
                }

                public static class VanGenuchten
                {
                    public const string Name = "Van Genuchten Material";
                    public const string NickName = "VanG";
                    public const string Description = "Create Van Genuchten building material settings. \n\nConcise technical summary:\nImplements the standard Van Genuchten water retention and permeability relationships for single pore systems. \n\nUser-friendly use case:\nTheoretical soil model used widely in hydrology and groundwater studies.\n\nReference: Van Genuchten (1980).\n";
                }

                /// <summary>
                /// VanGenuchtenVapDiff is the VanGenuchten preset with an explicit vapour diffusion
                /// term added, per its summary. Their nicknames, VanG and VanGVap, differ only by
                /// the suffix.
                /// </summary>
                public static class VanGenuchtenVapDiff
                {
                    public const string Name = "Van Genuchten VapDiff Material";
                    public const string NickName = "VanGVap";
                    public const string Description = "Create Van Genuchten VapDiff building material settings. \n\nConcise technical summary:\nVan Genuchten model with an explicit term for vapor diffusion coefficient in porous media. \n\nUser-friendly use case:\nAdvanced modeling of moisture transport where vapor phase movement is dominant.\n\nReference: Ferrari (VanGenuchtenVapDiff).\n";
                }
            }

            /// <summary>
            /// Building refinement defaults from the texts: feature level 4, surface levels from 3
            /// to 3, and 2 prism layers. With the minimum and maximum both at 3, surfaces are
            /// refined to a single level; vegetation's defaults, 4 to 5, span two.
            /// </summary>
            public static class MeshSettings
            {
                public const string Name = "Building Mesh Settings";
                public const string NickName = "BldgMesh";
                public const string Description = "Configure mesh refinement for building regions.";

                public static class Input
                {
                    public const string FeatureRefinement = "Feature Refinement";
                    public const string FeatureRefinementNick = "FeatLvl";
                    public const string FeatureRefinementDesc = "Feature refinement level for extracted edges. Optional; default is 4.";
                    public const string SurfaceMin = "Surface Level Min";
                    public const string SurfaceMinNick = "SurfMin";
                    public const string SurfaceMinDesc = "Minimum surface refinement level. Optional; default is 3.";
                    public const string SurfaceMax = "Surface Level Max";
                    public const string SurfaceMaxNick = "SurfMax";
                    public const string SurfaceMaxDesc = "Maximum surface refinement level. Optional; default is 3.";
                    public const string Layers = "Layer Count";
                    public const string LayersNick = "Layers";
                    public const string LayersDesc = "Number of prism layers to add. Optional; default is 2.";
                }

                public static class Output
                {
                    public const string Settings = "Building Mesh Settings";
                    public const string SettingsNick = "Mesh";
                    public const string SettingsDesc = "Building mesh settings for snappyHexMesh.";
                }
            }

            /// <summary>
            /// Strings for the solid building region. Two material layers are extruded inward from
            /// the façade surface meshes, so, as MeshDesc says, the input must be open outer
            /// surfaces and not closed solids. The "ç" in "façade" is non-ASCII and depends on the
            /// file encoding.
            /// </summary>
            public static class Region
            {
                public const string Name = "Building Region";
                public const string NickName = "Building";
                public const string Description = "Build a solid building region for the UMF case: from the façade surface meshes, two material wall layers (outer + inner) are extruded inward to model heat and moisture transport through the building envelope.";

                public static class Input
                {
                    public const string Mesh = "Building Mesh";
                    public const string MeshNick = "Mesh";
                    public const string MeshDesc = "Building façade surface meshes. The wall layers are extruded inward from these surfaces, so supply the outer building surfaces (not closed solids).";
                    public const string OuterMat = "Outer Material";
                    public const string OuterMatNick = "OM";
                    public const string OuterMatDesc = "Material of the outer wall layer — the façade-side layer extruded inward from the mesh.";
                    public const string InnerMat = "Inner Material";
                    public const string InnerMatNick = "IM";
                    public const string InnerMatDesc = "Material of the inner wall layer — the interior-side layer behind the outer layer.";
                    public const string OuterThick = "Outer Thickness";
                    public const string OuterThickNick = "OT";
                    public const string OuterThickDesc = "Thickness of the outer wall layer, in meters. Optional; default is 0.1.";
                    public const string InnerThick = "Inner Thickness";
                    public const string InnerThickNick = "IT";
                    /// <summary>
                    /// Both thicknesses are in metres and default to 0.1, so by default the wall
                    /// reaches 0.1 + 0.1 = 0.2 m inward from the façade. With 0.15 outer and 0.05
                    /// inner, it is still 0.2 m deep, but the façade-side layer is thicker.
                    /// </summary>
                    public const string InnerThickDesc = "Thickness of the inner wall layer, in meters. Optional; default is 0.1.";
                    public const string MeshSet = "Mesh Settings";
                    public const string MeshSetNick = "MeshSet";
                    public const string MeshSetDesc = "Mesh refinement settings for the building region (from the Building Mesh Settings component).";
                    public const string Temp = "Building Temperature";
                    public const string TempNick = "BT";
                    /// <summary>
                    /// The building temperature is a constant interior value for the whole run, in
                    /// °C, default 22, imposed as the inner-wall boundary condition. Terrain
                    /// Temperature, by contrast, is described as an initial value.
                    /// </summary>
                    public const string TempDesc = "Constant interior room temperature (°C), imposed as the inner-wall boundary condition for the whole run. Optional; default is 22.";
                }

                public static class Output
                {
                    public const string Region = "Building Region";
                    public const string RegionNick = "Building";
                    /// <summary>
                    /// This label, "Building Region", is the same as
                    /// EvvaNorCase.Input.BuildingRegion, which the text names as the destination
                    /// socket.
                    /// </summary>
                    public const string RegionDesc = "The building solid region; connect it to the UMF Case component's Building Region input.";
                }
            }
        }

        /// <summary>
        /// Shared message texts with no category of their own. Several of them are composite format
        /// strings for string.Format, where each placeholder must get an argument, or the call
        /// throws a FormatException.
        /// </summary>
        public static class General
        {
            public static class Messages
            {
                /// <summary>
                /// The prefix ends in a space, so ErrorPrefix + "file not found" reads "An error
                /// occurred: file not found" without adding a separator.
                /// </summary>
                public const string ErrorPrefix = "An error occurred: ";
                public const string CaseMeshRequired = "GalreDor Case and Mesh must be provided.";
                /// <summary>
                /// LogFileNotFound and ErrorReadingLog each take a single format argument, placed
                /// at {0}.
                /// </summary>
                public const string LogFileNotFound = "Log file not found: {0}";
                public const string ErrorReadingLog = "Error reading log file: {0}";
                public const string InvalidCaseRegion = "Invalid GalreDor Case or Region.";
                public const string MeshCreationFailed = "Mesh creation failed: {0}";
                public const string CouldNotOpenFolder = "Could not open folder: {0}";
                public const string CaseDirNotExist = "Case directory does not exist: {0}";
                public const string GmshNotFound = "gmsh.exe not found at {0}";
                public const string RhinoStepExportFailed = "Rhino failed to export STEP file.";
                public const string GmshStlExportFailed = "GMSH failed to produce an STL file.";
                public const string InputCaseInvalid = "Input case is null or invalid.";
                public const string NoLogFilesFound = "No log files (.txt) found in case directory.";
                /// <summary>
                /// Takes two arguments in order: {0} is the error count and {1} the log-file count.
                /// string.Format(FoamErrorsFound, 3, 2) gives "Found 3 FOAM error(s) in 2 log
                /// file(s). Check Errors output for details." Swapping the arguments silently swaps
                /// the numbers.
                /// </summary>
                public const string FoamErrorsFound = "Found {0} FOAM error(s) in {1} log file(s). Check Errors output for details.";
                public const string NoValidCaseConnected = "No valid Case connected.";
                /// <summary>
                /// The \" escapes put literal double quotes around the folder.
                /// string.Format(ResidualsFolderNotExist, "res") gives: The residuals folder "res"
                /// does not exist.
                /// </summary>
                public const string ResidualsFolderNotExist = "The residuals folder \"{0}\" does not exist.";
            }
        }

        /// <summary>
        /// Setup-category tools for building addresses, entry keys, entries and settings, for
        /// taking them apart again, plus the debugger and the engine installer. "00 | Setup" sorts
        /// first among the prefixes used here. DeRegion overrides it with its own value.
        /// </summary>
        public static class Meta
        {
            public const string Category = "GalreDor";
            public const string SubCategory = "00 | Setup";

            public static class CreateAddress
            {
                public const string Name = "Create Address";
                public const string NickName = "Address";
                public const string Description = "Create a GalsaNex Address for entries and settings.";

                public static class Input
                {
                    public const string TopFolder = "Top Folder";
                    public const string TopFolderNick = "Top";
                    /// <summary>
                    /// The top folder is an integer with five meanings stated in the text: 0
                    /// undefined, 1 root, 2 system, 3 constant and 4 zero. Users type these
                    /// numbers, so the text has to change together with any change to the mapping.
                    /// </summary>
                    public const string TopFolderDesc = "Top folder index: 0=undefined, 1=root, 2=system, 3=constant, 4=zero.";
                    public const string Region = "Region";
                    public const string RegionNick = "Region";
                    public const string RegionDesc = "Region name.";
                    public const string MiddleFolders = "Middle Folders";
                    public const string MiddleFoldersNick = "Folders";
                    /// <summary>
                    /// Read together, these texts describe an address as top folder, region,
                    /// optional middle folders and file name, in that order.
                    /// </summary>
                    public const string MiddleFoldersDesc = "Optional subfolders between region and file.";
                    public const string FileName = "File Name";
                    public const string FileNameNick = "File";
                    public const string FileNameDesc = "Target file name.";
                }

                public static class Output
                {
                    public const string Address = "Address";
                    public const string AddressNick = "Address";
                    public const string AddressDesc = "Created address.";
                }
            }

            public static class CreateEntryKey
            {
                public const string Name = "Create Entry Key";
                public const string NickName = "EntryKey";
                public const string Description = "Create a GalsaNex EntryKey from key segments.";

                public static class Input
                {
                    public const string Keys = "Keys";
                    public const string KeysNick = "Keys";
                    /// <summary>
                    /// Key segments are order-sensitive. The example boundaryField, inlet, type
                    /// walks from the outer dictionary to the inner entry, so the reversed order
                    /// would name a different key.
                    /// </summary>
                    public const string KeysDesc = "Key segments in order (e.g., boundaryField, inlet, type).";
                }

                public static class Output
                {
                    public const string EntryKey = "Entry Key";
                    public const string EntryKeyNick = "Key";
                    public const string EntryKeyDesc = "EntryKey instance.";
                }
            }

            public static class CreateEntryKeyValue
            {
                public const string Name = "Entry from a Key and Value";
                public const string NickName = "Entry";
                public const string Description = "Create an Entry from an address, key, and value.";

                public static class Input
                {
                    public const string Address = "Address";
                    public const string AddressNick = "Address";
                    /// <summary>
                    /// An entry either modifies existing content or adds new content at its
                    /// address, per the text. Address, Key and Value are the three parts that make
                    /// up an entry.
                    /// </summary>
                    public const string AddressDesc = "Address where the entry will modify or add content.";
                    public const string Key = "Key";
                    public const string KeyNick = "Key";
                    public const string KeyDesc = "Entry key.";
                    public const string Value = "Value";
                    public const string ValueNick = "Value";
                    public const string ValueDesc = "Entry value.";
                }

                public static class Output
                {
                    public const string Entry = "Entry";
                    public const string EntryNick = "Entry";
                    public const string EntryDesc = "Created entry.";
                }
            }

            public static class CreateSetting
            {
                public const string Name = "Create Setting";
                public const string NickName = "Setting";
                public const string Description = "Create a Setting from a list of entries.";

                public static class Input
                {
                    public const string Entries = "Entries";
                    public const string EntriesNick = "Entries";
                    public const string EntriesDesc = "Entries to add to the Setting.";
                }

                public static class Output
                {
                    public const string Setting = "Setting";
                    public const string SettingNick = "Setting";
                    public const string SettingDesc = "Created Setting instance.";
                }
            }

            public static class DeEntry
            {
                public const string Name = "Deconstruct Entry";
                public const string NickName = "DeEntry";
                public const string Description = "Deconstructs an Entry instance.";

                public static class Input
                {
                    public const string Entry = "Entry";
                    public const string EntryNick = "Entry";
                    public const string EntryDesc = "Entry to deconstruct.";
                }

                public static class Output
                {
                    public const string Address = "Address";
                    public const string AddressNick = "Address";
                    public const string AddressDesc = "Entry address.";
                    public const string Content = "Content";
                    public const string ContentNick = "Content";
                    /// <summary>
                    /// Content is given as key/value pairs, while Address is a separate output,
                    /// which mirrors how an entry is built from an address, key and value.
                    /// </summary>
                    public const string ContentDesc = "Content of the entry as key/value pairs.";
                }
            }

            public static class DeFileContainer
            {
                public const string Name = "Deconstruct FileContainer";
                public const string NickName = "DeFileContainer";
                public const string Description = "Deconstructs a FileContainer instance.";

                public static class Input
                {
                    public const string FileContainer = "File Container";
                    public const string FileContainerNick = "FC";
                    public const string FileContainerDesc = "FileContainer instance to deconstruct.";
                }

                public static class Output
                {
                    public const string Address = "Address";
                    public const string AddressNick = "Address";
                    public const string AddressDesc = "File container address.";
                    public const string FileType = "File Type";
                    public const string FileTypeNick = "Type";
                    public const string FileTypeDesc = "File container file type.";
                    public const string Keys = "Keys";
                    public const string KeysNick = "Keys";
                    public const string KeysDesc = "File container keys.";
                    public const string Values = "Values";
                    public const string ValuesNick = "Values";
                    public const string ValuesDesc = "File container values.";
                    public const string RawContent = "Raw Content";
                    public const string RawContentNick = "Raw";
                    /// <summary>
                    /// Raw Content and Total Raw Content are separate outputs. The second is
                    /// described as the full raw content of the file.
                    /// </summary>
                    public const string RawContentDesc = "Raw content of the file.";
                    public const string TotalRawContent = "Total Raw Content";
                    public const string TotalRawContentNick = "RawAll";
                    public const string TotalRawContentDesc = "Full raw content of the file.";
                }
            }

            public static class DeRegion
            {
                public const string Name = "Deconstruct Region";
                public const string NickName = "DeRegion";
                public const string Description = "Deconstruct a GalsaNex Region instance.";
                /// <summary>
                /// DeRegion declares its own SubCategory, "03 | Outdoor+", which hides
                /// Meta.SubCategory inside this class. An unqualified SubCategory here means the
                /// DeRegion value, and Meta.SubCategory must be written in full to reach "00 |
                /// Setup".
                /// </summary>
                public const string SubCategory = "03 | Outdoor+";

                public static class Input
                {
                    public const string Region = "Region";
                    public const string RegionNick = "Region";
                    public const string RegionDesc = "Region to deconstruct.";
                }

                public static class Output
                {
                    /// <summary>
                    /// This socket label "Name" is a separate member from DeRegion.Name
                    /// ("Deconstruct Region"). Inside Output, an unqualified Name means this one.
                    /// </summary>
                    public const string Name = "Name";
                    public const string NameNick = "Name";
                    public const string NameDesc = "Region name.";
                    public const string Type = "Type";
                    public const string TypeNick = "Type";
                    public const string TypeDesc = "Region type.";
                    public const string FileContainers = "File Containers";
                    public const string FileContainersNick = "Files";
                    public const string FileContainersDesc = "File containers in the region.";
                    public const string Setting = "Setting";
                    public const string SettingNick = "Setting";
                    /// <summary>
                    /// The text says "if available", so a region may come out with no setting on
                    /// this output.
                    /// </summary>
                    public const string SettingDesc = "Region setting (if available).";
                }
            }

            public static class DeSettings
            {
                public const string Name = "Deconstruct Setting";
                public const string NickName = "DeSetting";
                public const string Description = "Deconstruct a Setting instance into its entries.";

                public static class Input
                {
                    public const string Setting = "Setting";
                    public const string SettingNick = "Setting";
                    public const string SettingDesc = "Setting to deconstruct.";
                }

                public static class Output
                {
                    public const string Entries = "Entries";
                    public const string EntriesNick = "Entries";
                    public const string EntriesDesc = "Entries contained in the setting.";
                }
            }

            /// <summary>
            /// An internal helper. Its output texts name what it reports: the startFace value
            /// parsed from an OpenFOAM dictionary file, a summary with startFace and nFaces, and,
            /// when an Aux Path is given, that file's existence and line count.
            /// </summary>
            public static class Debugger
            {
                public const string Name = "Debugger";
                public const string NickName = "Debugger";
                public const string Description = "Internal debugging helper (not for general use).";

                public static class Input
                {
                    public const string FilePath = "File Path";
                    public const string FilePathNick = "Path";
                    public const string FilePathDesc = "Path to an OpenFOAM dictionary file.";
                    public const string AuxPath = "Aux Path";
                    public const string AuxPathNick = "Aux";
                    public const string AuxPathDesc = "Optional secondary file path; when provided, its existence and line count are reported in the Debug output.";
                }

                public static class Output
                {
                    public const string StartFace = "Start Face";
                    public const string StartFaceNick = "StartFace";
                    public const string StartFaceDesc = "Parsed startFace value.";
                    public const string Debug = "Debug";
                    public const string DebugNick = "Debug";
                    public const string DebugDesc = "Diagnostic summary of the parsed file (startFace, nFaces) and, if provided, the Aux Path status.";
                }
            }

            /// <summary>
            /// Strings for the installer tool. Each input is a separate action switch: CFD engine
            /// setup in several forms, a snapshot and restore pair, solver installs and rebuilds, a
            /// container-engine check, image pulls and extra tools. The single Logs output collects
            /// their output and status.
            /// </summary>
            public static class InstallEngine
            {
                public const string Name = "Install Engines";
                public const string NickName = "Install";
                public const string Description = "Check and install the simulation engines: the CFD engine (BlueCFD, WSL, or a container engine) with urbanMicroclimateFoam, plus Radiance, EnergyPlus v26.1.0 (MRT + UTCI pipeline) and the FluidX3D GPU solver source.";

                public static class Input
                {
                    public const string InstallBlueCFD = "Install BlueCFD";
                    public const string InstallBlueCFDNick = "BlueCFD";
                    public const string InstallBlueCFDDesc = "Install BlueCFD-Core 2024 (OpenFOAM 12, Windows).";
                    public const string InstallWSL = "Install WSL";
                    public const string InstallWSLNick = "WSL";
                    public const string InstallWSLDesc = "Install WSL with Ubuntu-24.04.";
                    public const string SnapshotWsl = "Snapshot Engine";
                    public const string SnapshotWslNick = "Snap";
                    /// <summary>
                    /// Snapshot and Restore form a pair. Snapshot exports the installed engine to a
                    /// local tarball, and Restore re-creates the engine from that tarball,
                    /// replacing any current distro, so Restore depends on an earlier Snapshot.
                    /// </summary>
                    public const string SnapshotWslDesc = "Export the fully installed WSL engine (distro + OpenFOAM + UMF) to a local tarball. Restoring from it later takes seconds, works offline, and never asks for admin rights.";
                    public const string RestoreWsl = "Restore Engine";
                    public const string RestoreWslNick = "Restore";
                    public const string RestoreWslDesc = "Re-create the WSL engine from the local snapshot tarball (replaces the current distro if one exists). User-specific, offline, no admin rights.";
                    public const string InstallOpenFOAM12 = "Install OpenFOAM";
                    public const string InstallOpenFOAM12Nick = "OF12";
                    public const string InstallOpenFOAM12Desc = "Install OpenFOAM 12 (WSL).";
                    public const string InstallUMF = "Install UMF";
                    public const string InstallUMFNick = "UMF";
                    public const string InstallUMFDesc = "Install the urbanMicroclimateFoam solver.";
                    public const string ReinstallUMF = "Reinstall UMF";
                    public const string ReinstallUMFNick = "ReUMF";
                    /// <summary>
                    /// Reinstall rebuilds the urbanMicroclimateFoam solver, while Install UMF
                    /// installs it. Both are separate switches.
                    /// </summary>
                    public const string ReinstallUMFDesc = "Rebuild the urbanMicroclimateFoam solver.";
                    public const string CheckContainer = "Check Container Engine";
                    public const string CheckContainerNick = "Check";
                    /// <summary>
                    /// This input only checks whether a container engine is running. The Install
                    /// LBM text is the one that states a running container engine as a requirement.
                    /// </summary>
                    public const string CheckContainerDesc = "Check if a container engine (Podman or Docker) is running.";
                    public const string PullImage = "Pull Image";
                    public const string PullImageNick = "Pull";
                    public const string PullImageDesc = "Pull the OpenFOAM container image.";
                    public const string InstallRadiance = "Install Radiance";
                    public const string InstallRadianceNick = "Rad";
                    public const string InstallRadianceDesc = "Download and install Radiance.";
                    public const string InstallEnergyPlus = "Install EnergyPlus";
                    public const string InstallEnergyPlusNick = "EP";
                    public const string InstallEnergyPlusDesc = "Download and launch the EnergyPlus v26.1.0 installer.";
                    public const string InstallFluidX3D = "Install FluidX3D";
                    public const string InstallFluidX3DNick = "Fx3D";
                    public const string InstallFluidX3DDesc = "Clone the FluidX3D GPU solver source (requires git). Free for NON-COMMERCIAL use only.";
                    public const string InstallLBM = "Install LBM";
                    public const string InstallLBMNick = "LBM";
                    /// <summary>
                    /// Per the text, the CPU image is pulled every time, and the GPU image only
                    /// when a suitable GPU is present. A machine without such a GPU therefore ends
                    /// up with one image.
                    /// </summary>
                    public const string InstallLBMDesc = "Pull the OpenLB LBM solver container images (needs Podman or Docker running). Pulls the CPU image, and the CUDA image too when an NVIDIA GPU is present — so the first LBM Run starts solving instead of downloading. On Windows with Podman, also reports when NVIDIA Container Toolkit/CDI setup is required.";
                    public const string InstallLBMNative = "Install LBM (Native)";
                    public const string InstallLBMNativeNick = "LBMn";
                    /// <summary>
                    /// The native path needs no container runtime and runs on the CPU only, using
                    /// OpenMP. After it, the text tells users to set Runtime = Native on 'LBM Run
                    /// Settings'; the GPU build ships only as a container image.
                    /// </summary>
                    public const string InstallLBMNativeDesc = "Install the OpenLB solver as a plain executable — NO container runtime, no daemon, no image. This is the Windows path when neither Podman nor Docker Desktop is an option. Then set Runtime = Native on 'LBM Run Settings'. CPU (OpenMP) only; the CUDA build ships as a container image.";
                }

                public static class Output
                {
                    public const string Log = "Logs";
                    public const string LogNick = "L";
                    public const string LogDesc = "Installation output and status.";
                }
            }
        }

        /// <summary>
        /// Comfort-metric tools. Unlike the other groups, their tools carry Default classes with
        /// typed constants (double, int, string), so code can use these numbers as values and not
        /// only as text.
        /// </summary>
        public static class Metrics
        {
            public const string Category = "GalreDor";
            /// <summary>
            /// The label contains a middle dot (·), a non-ASCII character. Any other place that
            /// writes this label has to match it exactly, including the spaces around the dot.
            /// </summary>
            public const string SubCategory = "08 | Post · Comfort";

            public static class CalcHeatIndex
            {
                public const string Name = "CalcHeatIndex";
                public const string NickName = "HI";
                public const string Description = "Calculate Heat Index using the NOAA/NWS equation (air temperature + relative humidity).";

                /// <summary>
                /// Defaults are 30 °C and 70 %. The Input Desc strings repeat 30 and 70 as plain
                /// text, so changing a Default constant leaves the help text showing the old number
                /// until it is edited too.
                /// </summary>
                public static class Default
                {
                    /// <summary>
                    /// As const double values, these can serve as optional-parameter defaults or
                    /// attribute arguments.
                    /// </summary>
                    public const double AirTemperature = 30.0;
                    public const double RelativeHumidity = 70.0;
                }

                public static class Input
                {
                    public const string AirTemperature = "Air Temperature";
                    public const string AirTemperatureNick = "Ta";
                    public const string AirTemperatureDesc = "Air temperature (deg C). Optional; default is 30.";
                    public const string RelativeHumidity = "Relative Humidity";
                    public const string RelativeHumidityNick = "RH";
                    public const string RelativeHumidityDesc = "Relative humidity (%). Optional; default is 70.";
                }

                public static class Output
                {
                    public const string HeatIndex = "Heat Index";
                    /// <summary>
                    /// HI_C and HI_F give one Heat Index in two scales. By the standard conversion
                    /// F = C × 9/5 + 32, a 40 °C value appears as 104 °F.
                    /// </summary>
                    public const string HeatIndexNick = "HI_C";
                    public const string HeatIndexDesc = "Heat Index (deg C).";
                    public const string HeatIndexFahrenheit = "Heat Index (F)";
                    public const string HeatIndexFahrenheitNick = "HI_F";
                    public const string HeatIndexFahrenheitDesc = "Heat Index (deg F).";
                    public const string HeatStress = "Heat Stress";
                    public const string HeatStressNick = "Stress";
                    public const string HeatStressDesc = "Heat stress category and guidance based on Heat Index.";
                    public const string Details = "Details";
                    public const string DetailsNick = "Details";
                    public const string DetailsDesc = "Detailed Heat Index calculation values.";
                }
            }

            public static class CalcPET
            {
                public const string Name = "CalcPET";
                public const string NickName = "PET";
                public const string Description = "Calculate PET (Physiological Equivalent Temperature) from environmental and personal inputs.";

                /// <summary>
                /// Defaults mix types: doubles for the physical inputs, an int for Age, and strings
                /// for Sex, BodyPosition and ClimateType. Each string default must be one of the
                /// options named in the matching Desc ('Average', 'Standing', 'Temperate'), letter
                /// for letter.
                /// </summary>
                public static class Default
                {
                    public const double AirTemperature = 20.0;
                    public const double MRT = 20.0;
                    public const double RelativeHumidity = 50.0;
                    public const double WindSpeed = 0.1;
                    /// <summary>
                    /// 1013.25 hPa is standard sea-level pressure. The same pressure in Pa (101325)
                    /// would be a hundred times too large for this input's unit.
                    /// </summary>
                    public const double Pressure = 1013.25;
                    public const int Age = 35;
                    public const string Sex = "Average";
                    public const double Height = 1.75;
                    public const double Weight = 75.0;
                    public const string BodyPosition = "Standing";
                    public const double ClothingInsulation = 0.9;
                    /// <summary>
                    /// The metabolic rate is given in watts, default 80 W, and clothing in clo,
                    /// default 0.9. Both units appear only in the Input texts.
                    /// </summary>
                    public const double MetabolicRate = 80.0;
                    public const string ClimateType = "Temperate";
                }

                public static class Input
                {
                    public const string AirTemperature = "Air Temperature";
                    public const string AirTemperatureNick = "Ta";
                    public const string AirTemperatureDesc = "Air temperature (deg C). Optional; default is 20.";
                    public const string MRT = "Mean Radiant Temperature";
                    public const string MRTNick = "MRT";
                    public const string MRTDesc = "Mean radiant temperature (deg C). Optional; default is 20.";
                    public const string RelativeHumidity = "Relative Humidity";
                    public const string RelativeHumidityNick = "RH";
                    public const string RelativeHumidityDesc = "Relative humidity (%). Optional; default is 50.";
                    public const string WindSpeed = "Wind Speed";
                    public const string WindSpeedNick = "WS";
                    public const string WindSpeedDesc = "Wind speed (m/s). Optional; default is 0.1.";
                    public const string Pressure = "Pressure";
                    public const string PressureNick = "P";
                    public const string PressureDesc = "Atmospheric pressure (hPa). Optional; default is 1013.25.";
                    public const string Age = "Age";
                    public const string AgeNick = "Age";
                    public const string AgeDesc = "Age in years. Optional; default is 35.";
                    public const string Sex = "Sex";
                    public const string SexNick = "Sex";
                    public const string SexDesc = "Sex ('Male', 'Female', or 'Average'). Optional; default is Average.";
                    public const string Height = "Height";
                    public const string HeightNick = "Ht";
                    public const string HeightDesc = "Height (m). Optional; default is 1.75.";
                    public const string Weight = "Weight";
                    public const string WeightNick = "Wt";
                    public const string WeightDesc = "Weight (kg). Optional; default is 75.";
                    public const string BodyPosition = "Body Position";
                    public const string BodyPositionNick = "Pos";
                    /// <summary>
                    /// Body Position accepts three words and Climate Type two. The quoted spellings
                    /// are the contract with the user.
                    /// </summary>
                    public const string BodyPositionDesc = "Body position ('Standing', 'Sitting', or 'Crouching'). Optional; default is Standing.";
                    public const string ClothingInsulation = "Clothing Insulation";
                    public const string ClothingInsulationNick = "Icl";
                    public const string ClothingInsulationDesc = "Clothing insulation (clo). Optional; default is 0.9.";
                    public const string MetabolicRate = "Metabolic Rate";
                    public const string MetabolicRateNick = "Met";
                    public const string MetabolicRateDesc = "Metabolic rate (W). Optional; default is 80.";
                    public const string ClimateType = "Climate Type";
                    public const string ClimateTypeNick = "Climate";
                    public const string ClimateTypeDesc = "Climate type ('Temperate' or 'Humid'). Optional; default is Temperate.";
                }

                public static class Output
                {
                    public const string PET = "PET";
                    public const string PETNick = "PET";
                    public const string PETDesc = "Physiological Equivalent Temperature (deg C).";
                    public const string ThermalStress = "Thermal Stress";
                    public const string ThermalStressNick = "Stress";
                    /// <summary>
                    /// Thermal Stress and Comfort are two separate category outputs, both derived
                    /// from the PET value, and Details holds the intermediate results.
                    /// </summary>
                    public const string ThermalStressDesc = "Thermal stress category based on PET.";
                    public const string Comfort = "Comfort";
                    public const string ComfortNick = "Comfort";
                    public const string ComfortDesc = "Thermal comfort category.";
                    public const string Details = "Details";
                    public const string DetailsNick = "Details";
                    public const string DetailsDesc = "Detailed calculation results.";
                }
            }

            public static class ComfortHours
            {
                public const string Name = "Comfort Hours";
                public const string NickName = "Hours";
                /// <summary>
                /// Bins each point's hourly series into one band or into the UTCI stress
                /// categories, separately for each analysis period. It reports hours and percent
                /// per band. With Analysis Periods unwired, the whole series counts as one period
                /// named "Annual".
                /// </summary>
                public const string Description = "Bin an hourly point-specific series (e.g. UTCI) into a comfort range or the UTCI thermal-stress categories, per analysis period, and report hours/percent in each band. Feed it a point-specific DataTree (e.g. the UTCI component's output) and, optionally, one Analysis Period per branch (see the Analysis Period / Analysis Period To Hours components); an unwired period covers the whole series as one implicit Annual period.";

                /// <summary>
                /// Low 9 and High 26 bound the default band. ModeCustomRange and ModeUtciCategories
                /// are the two mode labels, so code comparing the Mode input can use these
                /// constants instead of repeating the literals.
                /// </summary>
                public static class Default
                {
                    public const double Low = 9.0;
                    public const double High = 26.0;
                    public const string ModeCustomRange = "Custom Range";
                    public const string ModeUtciCategories = "UTCI Categories";
                    public const string AnnualPeriodName = "Annual";
                    /// <summary>
                    /// The prefix ends in a space, so appending a number gives "Period 2" and not
                    /// "Period2". AnnualPeriodName is used instead when no periods are wired.
                    /// </summary>
                    public const string PeriodNamePrefix = "Period ";
                }

                public static class Input
                {
                    public const string Values = "Values";
                    public const string ValuesNick = "Values";
                    public const string ValuesDesc = "Hourly point-specific series to bin (DataTree, one branch per point, e.g. UTCI 8760h).";
                    public const string AnalysisPeriods = "Analysis Periods";
                    public const string AnalysisPeriodsNick = "Periods";
                    /// <summary>
                    /// Periods are 1-based hour-of-year lists, one branch per period. Period Names
                    /// are matched to them in branch order.
                    /// </summary>
                    public const string AnalysisPeriodsDesc = "Hour-of-year lists (DataTree, one branch per period, 1-based hours). Unwired = one Annual period covering the whole series.";
                    public const string PeriodNames = "Period Names";
                    public const string PeriodNamesNick = "Names";
                    public const string PeriodNamesDesc = "Optional label per analysis-period branch, in branch order. Defaults to \"Period N\" (or \"Annual\" when Analysis Periods is unwired).";
                    public const string Mode = "Mode";
                    public const string ModeNick = "Mode";
                    /// <summary>
                    /// In UTCI mode, values fall into 11 fixed thermal-stress categories and
                    /// Low/High are ignored. Custom Range uses one band.
                    /// </summary>
                    public const string ModeDesc = "Custom Range bins Low-High; UTCI Categories bins into the 11 UTCI thermal-stress categories instead (Low/High are ignored).";
                    public const string Low = "Low";
                    public const string LowNick = "Low";
                    public const string LowDesc = "Band lower bound, inclusive. Ignored in UTCI Categories mode.";
                    public const string High = "High";
                    public const string HighNick = "High";
                    /// <summary>
                    /// The band is half-open, [Low, High). With the defaults, 9.0 counts, 25.9
                    /// counts and 26.0 does not. Two adjacent bands such as [9, 26) and [26, 32)
                    /// therefore never count the same hour twice.
                    /// </summary>
                    public const string HighDesc = "Band upper bound, exclusive. Ignored in UTCI Categories mode.";
                }

                public static class Output
                {
                    public const string Point = "Point";
                    public const string PointNick = "Point";
                    /// <summary>
                    /// The point index is 0-based and follows the branch order of Values, so the
                    /// first branch of a UTCI tree is point 0.
                    /// </summary>
                    public const string PointDesc = "Index of the point/probe (0-based, branch order of Values).";
                    public const string Period = "Period";
                    public const string PeriodNick = "Period";
                    public const string PeriodDesc = "Analysis-period name this row was evaluated over.";
                    public const string PercentInBand = "% In Band";
                    public const string PercentInBandNick = "Pct";
                    /// <summary>
                    /// The percentage is taken over Hours Evaluated, not over the period length. A
                    /// point with 8760 hours, 60 of them NaN, evaluates 8700 hours, and 4350 of
                    /// them in band gives 50 %.
                    /// </summary>
                    public const string PercentInBandDesc = "Percent of evaluated hours falling in the band/category.";
                    public const string HoursInBand = "Hours In Band";
                    public const string HoursInBandNick = "InBand";
                    public const string HoursInBandDesc = "Count of evaluated hours falling in the band/category.";
                    public const string HoursEvaluated = "Hours Evaluated";
                    public const string HoursEvaluatedNick = "Evaluated";
                    public const string HoursEvaluatedDesc = "Count of hours evaluated for this point/period (present, non-NaN samples).";
                    public const string Label = "Label";
                    public const string LabelNick = "Label";
                    public const string LabelDesc = "Band label (Custom Range) or UTCI category name (UTCI Categories).";
                }
            }
        }

        /// <summary>
        /// Strings for tools grouped as obsolete. The category values repeat the live ones as
        /// separate constants, and MetaSubCategory repeats "00 | Setup" for the setup-type entries.
        /// </summary>
        public static class Obsolete
        {
            public const string Category = "GalreDor";
            public const string SubCategory = "03 | Outdoor+";
            public const string MetaSubCategory = "00 | Setup";

            /// <summary>
            /// Member names and labels differ here: VegetationRegions shows "Vegetation Region" in
            /// the singular, and SolidRegions shows "Building Region". Code uses the member names,
            /// while users see the labels.
            /// </summary>
            public static class DeCase
            {
                public const string Name = "Deconstruct Case";
                public const string NickName = "DeCase";
                public const string Description = "Deconstruct a case instance and expose its regions and file containers.";

                public static class Input
                {
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "Case to deconstruct.";
                }

                public static class Output
                {
                    public const string Name = "Name";
                    public const string NameNick = "Name";
                    public const string NameDesc = "Case name.";
                    public const string AirRegion = "Air Region";
                    public const string AirRegionNick = "Air";
                    public const string AirRegionDesc = "Air region in the case.";
                    public const string VegetationRegions = "Vegetation Region";
                    public const string VegetationRegionsNick = "Vegetation";
                    public const string VegetationRegionsDesc = "Vegetation region in the case.";
                    public const string SolidRegions = "Building Region";
                    public const string SolidRegionsNick = "Building";
                    public const string SolidRegionsDesc = "Building region in the case.";
                    public const string InitDicts = "Initial Condition Dictionaries";
                    public const string InitDictsNick = "InitDicts";
                    public const string InitDictsDesc = "Initial condition dictionaries stored as file containers.";
                    public const string Dictionaries = "Dictionaries";
                    public const string DictionariesNick = "Dicts";
                    public const string DictionariesDesc = "OpenFOAM dictionaries stored as file containers.";
                    public const string Lists = "Lists";
                    public const string ListsNick = "Lists";
                    public const string ListsDesc = "OpenFOAM lists stored as file containers.";
                    public const string Scripts = "Scripts";
                    public const string ScriptsNick = "Scripts";
                    public const string ScriptsDesc = "Scripts stored as file containers.";
                    public const string Meshes = "Meshes";
                    public const string MeshesNick = "Meshes";
                    public const string MeshesDesc = "Meshes stored as mesh containers.";
                    public const string Text = "Text";
                    public const string TextNick = "Text";
                    /// <summary>
                    /// Text is the catch-all output for files that fit none of the other
                    /// categories, from initial-condition dictionaries to meshes.
                    /// </summary>
                    public const string TextDesc = "Files that do not meet other categories.";
                    public const string PatchNames = "Patch Names";
                    public const string PatchNamesNick = "Patches";
                    /// <summary>
                    /// Patch names are taken from the initial conditions, per the text.
                    /// </summary>
                    public const string PatchNamesDesc = "Patch names found in the initial conditions.";
                }
            }

            public static class OFDictionary
            {
                public const string Name = "OpenFOAM Dictionary";
                public const string NickName = "OFDictionary";
                public const string Description = "Create an OpenFOAM dictionary for file modification inputs.";

                public static class Input
                {
                    public const string Keys = "Keys";
                    public const string KeysNick = "Keys";
                    public const string KeysDesc = "Keys to store in the OpenFOAM dictionary.";
                    public const string Values = "Values";
                    public const string ValuesNick = "Values";
                    /// <summary>
                    /// Keys and Values are separate inputs that together form one dictionary, so
                    /// the n-th key goes with the n-th value.
                    /// </summary>
                    public const string ValuesDesc = "Values to store in the OpenFOAM dictionary.";
                }

                public static class Output
                {
                    public const string Dictionary = "Dictionary";
                    public const string DictionaryNick = "Dict";
                    public const string DictionaryDesc = "Created dictionary object.";
                }
            }

            public static class OFList
            {
                public const string Name = "OpenFOAM List";
                public const string NickName = "OFList";
                public const string Description = "Create an OpenFOAM list for file modification inputs.";

                public static class Input
                {
                    public const string Values = "Values";
                    public const string ValuesNick = "Values";
                    public const string ValuesDesc = "Values to store in the OpenFOAM list.";
                }

                public static class Output
                {
                    public const string List = "List";
                    public const string ListNick = "List";
                    public const string ListDesc = "Created list object.";
                }
            }

            public static class ReadCase
            {
                public const string Name = "Read OpenFOAM Case";
                public const string NickName = "ReadCase";
                public const string Description = "Read an OpenFOAM case directory and list its file containers.";

                public static class Input
                {
                    public const string Directory = "Directory";
                    public const string DirectoryNick = "Dir";
                    public const string DirectoryDesc = "Directory containing the OpenFOAM case.";
                }

                public static class Output
                {
                    public const string FileContainers = "File Containers";
                    public const string FileContainersNick = "Files";
                    public const string FileContainersDesc = "File containers found in the case.";
                    public const string IgnoredFiles = "Ignored Files";
                    public const string IgnoredFilesNick = "I";
                    /// <summary>
                    /// Lists the names of files found in the directory that were not added to the
                    /// case. Its nickname is the single letter "I".
                    /// </summary>
                    public const string IgnoredFilesDesc = "Names of files in the directory that were not added to the case.";
                }
            }

            /// <summary>
            /// Six value kinds: calculated, constant and uniform scalars; calculated and uniform
            /// vectors; and zeroGradient. Each has its own Name, NickName and Description, and all
            /// but ZeroGradient define one Scalar or Vector input.
            /// </summary>
            public static class Values
            {
                public static class Calculated
                {
                    public const string Name = "Calculated Value";
                    public const string NickName = "Calculated";
                    public const string Description = "Create a calculated scalar Value.";

                    public static class Input
                    {
                        public const string Scalar = "Scalar";
                        public const string ScalarNick = "S";
                        public const string ScalarDesc = "Scalar value to assign.";
                    }

                    public static class Output
                    {
                        public const string Value = "Value";
                        public const string ValueNick = "Value";
                        public const string ValueDesc = "Calculated Value instance.";
                    }
                }

                public static class CalculatedVec
                {
                    public const string Name = "Calculated Vector Value";
                    public const string NickName = "CalculatedVec";
                    public const string Description = "Create a calculated vector Value.";

                    public static class Input
                    {
                        public const string Vector = "Vector";
                        public const string VectorNick = "Vec";
                        public const string VectorDesc = "Vector value to assign.";
                    }

                    public static class Output
                    {
                        public const string Value = "Value";
                        public const string ValueNick = "Value";
                        public const string ValueDesc = "Calculated Vector Value instance.";
                    }
                }

                public static class Constant
                {
                    public const string Name = "Constant Value";
                    public const string NickName = "Constant";
                    public const string Description = "Create a constant scalar Value.";

                    public static class Input
                    {
                        public const string Scalar = "Scalar";
                        public const string ScalarNick = "S";
                        public const string ScalarDesc = "Scalar value to assign.";
                    }

                    public static class Output
                    {
                        public const string Value = "Value";
                        public const string ValueNick = "Value";
                        public const string ValueDesc = "Constant Value instance.";
                    }
                }

                public static class Uniform
                {
                    public const string Name = "Uniform Value";
                    public const string NickName = "Uniform";
                    public const string Description = "Create a uniform scalar Value.";

                    public static class Input
                    {
                        public const string Scalar = "Scalar";
                        public const string ScalarNick = "S";
                        public const string ScalarDesc = "Scalar value to assign.";
                    }

                    public static class Output
                    {
                        public const string Value = "Value";
                        public const string ValueNick = "Value";
                        public const string ValueDesc = "Uniform Value instance.";
                    }
                }

                public static class UniformVec
                {
                    public const string Name = "Uniform Vector Value";
                    public const string NickName = "UniformVec";
                    public const string Description = "Create a uniform vector Value.";

                    public static class Input
                    {
                        public const string Vector = "Vector";
                        public const string VectorNick = "Vec";
                        public const string VectorDesc = "Vector value to assign.";
                    }

                    public static class Output
                    {
                        public const string Value = "Value";
                        public const string ValueNick = "Value";
                        public const string ValueDesc = "Uniform Vector Value instance.";
                    }
                }

                /// <summary>
                /// Only Output strings are defined here. The name follows OpenFOAM's zeroGradient
                /// boundary type, which sets a zero normal gradient and needs no value.
                /// </summary>
                public static class ZeroGradient
                {
                    public const string Name = "Zero Gradient Value";
                    public const string NickName = "ZeroGradient";
                    public const string Description = "Create a zeroGradient Value.";

                    public static class Output
                    {
                        public const string Value = "Value";
                        public const string ValueNick = "Value";
                        public const string ValueDesc = "zeroGradient Value instance.";
                    }
                }
            }
        }

        /// <summary>
        /// Groups the terrain tools: terrain mesh, grass, materials, mesh settings and the terrain
        /// region. Category and SubCategory repeat the Simulation values.
        /// </summary>
        public static class Terrain
        {
            public const string Category = "GalreDor";
            public const string SubCategory = "03 | Outdoor+";

            public static class AdvancedTerrain
            {
                public const string Name = "Advanced Terrain Mesh";
                public const string NickName = "AdvTerrain";
                /// <summary>
                /// Generates a terrain mesh with a high-detail inner part, a low-detail outer part
                /// and a solid base. The defaults are inner 0.5, outer 1.2 and a base height of 10,
                /// all stated only in the texts.
                /// </summary>
                public const string Description = "Generate a multi-resolution terrain mesh from input geometry with a solid base.\nEvvaNor";

                public static class Input
                {
                    public const string Geometry = "Geometry";
                    public const string GeometryNick = "Geo";
                    public const string GeometryDesc = "Input geometry used to generate the terrain mesh.";
                    public const string InnerScale = "Inner Scale";
                    public const string InnerScaleNick = "Inner";
                    public const string InnerScaleDesc = "Scale factor for the high-detail inner region. Optional; default is 0.5.";
                    public const string OuterScale = "Outer Scale";
                    public const string OuterScaleNick = "Outer";
                    public const string OuterScaleDesc = "Scale factor for the low-detail outer region. Optional; default is 1.2.";
                    public const string BaseHeight = "Base Height";
                    public const string BaseHeightNick = "Base";
                    public const string BaseHeightDesc = "Height of the solid base below the terrain. Optional; default is 10.";
                }

                public static class Output
                {
                    public const string Mesh = "Terrain Mesh";
                    public const string MeshNick = "Mesh";
                    public const string MeshDesc = "Generated terrain mesh.";
                }
            }

            /// <summary>
            /// Grass defaults from the texts: Cd 0.2, LAI 2, LAD 20, one evaporating side, beta
            /// 0.5, betaLW 1000, soil albedo 0.4 and rs 250 s/m. If leaf density is uniform over
            /// the grass height, LAI = LAD × height, so the default pair implies a layer 2 / 20 =
            /// 0.1 m high; LAD 40 with LAI 2 would give 0.05 m.
            /// </summary>
            public static class Grass
            {
                public const string Name = "Grass";
                public const string NickName = "Grass";
                public const string Description = "Define grass patches and parameters for the terrain.\nEvvaNor";

                public static class Input
                {
                    public const string Boundary = "Boundary";
                    public const string BoundaryNick = "Boundary";
                    /// <summary>
                    /// The curves must be closed, and they are projected onto the terrain mesh.
                    /// Their shape defines the grass areas in plan.
                    /// </summary>
                    public const string BoundaryDesc = "Closed curves for grass areas (projected onto the terrain mesh).";
                    public const string Cd = "Drag Coefficient (Cd)";
                    public const string CdNick = "Cd";
                    public const string CdDesc = "Grass drag coefficient (Cd). Optional; default is 0.2.";
                    public const string LAI = "Leaf Area Index (LAI)";
                    public const string LAINick = "LAI";
                    public const string LAIDesc = "Leaf area index (LAI). Optional; default is 2.";
                    public const string LAD = "Leaf Area Density (LAD)";
                    public const string LADNick = "LAD";
                    public const string LADDesc = "Leaf area density (LAD). Optional; default is 20.";
                    public const string EvapSides = "Evaporation Sides";
                    public const string EvapSidesNick = "EvapSides";
                    public const string EvapSidesDesc = "Evaporation sides parameter (nEvapSides). Optional; default is 1.";
                    public const string Beta = "Beta";
                    public const string BetaNick = "Beta";
                    public const string BetaDesc = "Beta parameter. Optional; default is 0.5.";
                    public const string BetaLW = "Beta Longwave";
                    public const string BetaLWNick = "BetaLW";
                    public const string BetaLWDesc = "Longwave beta parameter (betaLW). Optional; default is 1000.";
                    public const string Albedo = "Soil Albedo";
                    public const string AlbedoNick = "Albedo";
                    public const string AlbedoDesc = "Soil albedo (albedoSoil). Optional; default is 0.4.";
                    public const string Rs = "Surface Resistance (rs)";
                    public const string RsNick = "rs";
                    public const string RsDesc = "Grass surface resistance to evapotranspiration (rs) [s/m]. Optional; default is 250 (matches the OpenFOAM 12 urbanMicroclimateFoam tutorials).";
                }

                public static class Output
                {
                    public const string Settings = "Grass Settings";
                    public const string SettingsNick = "Grass";
                    public const string SettingsDesc = "Grass settings for the case.";
                }
            }

            /// <summary>
            /// Description-only entry with no Input or Output classes. Its NickName "Grass" is the
            /// same text as Terrain.Grass.NickName, so the two tools differ only by Name ("Grass
            /// Material" vs "Grass").
            /// </summary>
            public static class GrassMaterial
            {
                public const string Name = "Grass Material";
                public const string NickName = "Grass";
                public const string Description = "Create a soil-backed grass surface material for the urbanMicroclimateFoam terrain heat, radiation, and evapotranspiration model.\nEvvaNor";
            }

            public static class MeshSettings
            {
                public const string Name = "Terrain Mesh Settings";
                public const string NickName = "TerrainMesh";
                public const string Description = "Configure mesh settings for terrain and underground regions.\nEvvaNor";

                public static class Input
                {
                    public const string SrfLayerCount = "Surface Layer Count";
                    public const string SrfLayerCountNick = "SrfLC";
                    public const string SrfLayerCountDesc = "Number of layers in the terrain surface. Optional; default is 4.";
                    public const string SrfExpansionRatio = "Surface Expansion Ratio";
                    public const string SrfExpansionRatioNick = "SrfER";
                    /// <summary>
                    /// An expansion ratio of 1.2 makes each layer 1.2 times as thick as the one
                    /// before. Four layers then measure t, 1.2t, 1.44t and 1.728t, 5.368t in all,
                    /// with the last about 1.73 times the first. A ratio of 1 gives equal layers.
                    /// Soil layers follow the same rule with their own count and ratio.
                    /// </summary>
                    public const string SrfExpansionRatioDesc = "Expansion ratio of terrain surface. Optional; default is 1.2.";
                    public const string SoilLayerCount = "Soil Layer Count";
                    public const string SoilLayerCountNick = "SoLC";
                    public const string SoilLayerCountDesc = "Number of layers in the terrain soil. Optional; default is 4.";
                    public const string SoilExpansionRatio = "Soil Expansion Ratio";
                    public const string SoilExpansionRatioNick = "SoER";
                    public const string SoilExpansionRatioDesc = "Expansion ratio of terrain soil. Optional; default is 1.2.";
                }

                public static class Output
                {
                    public const string Settings = "Terrain Mesh Settings";
                    public const string SettingsNick = "Mesh";
                    public const string SettingsDesc = "Mesh settings for terrain and underground regions.";
                }
            }

            public static class Region
            {
                public const string Name = "Terrain Region";
                public const string NickName = "Terrain";
                /// <summary>
                /// The depth defaults are 0.1 m for the surface layer and 1.9 m for the soil layer,
                /// 2.0 m in total. The terrain temperature of 25 °C is an initial value, per its
                /// text.
                /// </summary>
                public const string Description = "Create a terrain region with materials and depth settings.\nEvvaNor";

                public static class Input
                {
                    public const string SurfMat = "Surface Material";
                    public const string SurfMatNick = "SurfMat";
                    /// <summary>
                    /// One material applies to every Geometry piece, or else one per piece in the
                    /// same order, with branches flattened. With branch {0} holding two pieces and
                    /// branch {1} one piece, materials 0 and 1 go to branch {0}'s pieces and
                    /// material 2 to branch {1}'s piece.
                    /// </summary>
                    public const string SurfMatDesc = "Material settings for the surface layer. One material applies to every Geometry piece; one per piece (same order, branches flattened) gives each piece its own material zone.";
                    public const string SoilMat = "Soil Material";
                    public const string SoilMatNick = "SoilMat";
                    public const string SoilMatDesc = "Material settings for the soil layer.";
                    public const string SurfDepth = "Surface Depth";
                    public const string SurfDepthNick = "SurfDepth";
                    public const string SurfDepthDesc = "Surface layer depth. Optional; default is 0.1.";
                    public const string SoilDepth = "Soil Depth";
                    public const string SoilDepthNick = "SoilDepth";
                    public const string SoilDepthDesc = "Soil layer depth. Optional; default is 1.9.";
                    public const string Temp = "Terrain Temperature";
                    public const string TempNick = "Temp";
                    public const string TempDesc = "Initial terrain temperature (deg C). Optional; default is 25.";
                    public const string MeshSet = "Mesh Settings";
                    public const string MeshSetNick = "MeshSet";
                    public const string MeshSetDesc = "Optional meshing settings for the terrain region.";
                    public const string WaterBody = "Water Body";
                    public const string WaterBodyNick = "Water";
                    /// <summary>
                    /// Takes a Box. Surface-layer cells inside it become a saturated open-water
                    /// zone, clipped to the surface layer. With the default 0.1 m surface depth, a
                    /// 1 m deep box still affects only the top 0.1 m.
                    /// </summary>
                    public const string WaterBodyDesc = "Optional pond/basin footprint (a Box). Cells of the terrain surface layer inside it become an always-saturated open-water material zone: the solver's existing coupled moisture boundary then evaporates from it at the potential rate. Keep it shallow — it is clipped to the surface layer.";
                }

                public static class Output
                {
                    public const string Region = "Terrain Region";
                    public const string RegionNick = "Terrain";
                    public const string RegionDesc = "Terrain region object for the case.";
                }
            }

            public static class SoilMaterial
            {
                public const string Name = "Soil Material";
                public const string NickName = "Soil";
                /// <summary>
                /// Unlike the building and surface materials, these four inputs give units but no
                /// defaults. The units [kg/m³] use a non-ASCII superscript that depends on the file
                /// encoding.
                /// </summary>
                public const string Description = "Define soil material properties for terrain layers.\nEvvaNor";

                public static class Input
                {
                    public const string Rho = "Density (rho)";
                    public const string RhoNick = "Rho";
                    public const string RhoDesc = "Material density (rho) [kg/m³].";
                    public const string Cap = "Heat Capacity (cap)";
                    public const string CapNick = "Cap";
                    public const string CapDesc = "Specific heat capacity (cap) [J/kgK].";
                    public const string Lam1 = "Thermal Conductivity 1 (lambda1)";
                    public const string Lam1Nick = "Lam1";
                    /// <summary>
                    /// Conductivity varies linearly with moisture content ws. With lambda1 1.35 and
                    /// lambda2 0.5, ws 0.2 gives 1.35 + 0.5 × 0.2 = 1.45 W/mK; with lambda2 0 it
                    /// stays at lambda1 whatever the moisture.
                    /// </summary>
                    public const string Lam1Desc = "First coefficient of thermal conductivity (lambda1) [W/mK]. Used in the formula: lambda = lambda1 + lambda2 * ws (where ws is moisture content).";
                    public const string Lam2 = "Thermal Conductivity 2 (lambda2)";
                    public const string Lam2Nick = "Lam2";
                    public const string Lam2Desc = "Second coefficient of thermal conductivity (lambda2) [W/mK]. Used in the formula: lambda = lambda1 + lambda2 * ws (where ws is moisture content).";
                }

                public static class Output
                {
                    public const string Mat = "Soil Material Settings";
                    public const string MatNick = "Mat";
                    public const string MatDesc = "Soil material settings for terrain layers.";
                }
            }

            public static class SurfaceMaterial
            {
                public const string Name = "Terrain Surface Material";
                public const string NickName = "Surface";
                public const string Description = "Select a terrain surface material from the list and override its properties.\nEvvaNor";

                public static class Input
                {
                    public const string Material = "Material";
                    public const string MaterialNick = "Mat";
                    public const string MaterialDesc = "Select a material from the list.";
                    public const string Rho = "Density (rho)";
                    public const string RhoNick = "Rho";
                    /// <summary>
                    /// Surface defaults are density 1980, heat capacity 820, lambda1 1.35 and
                    /// lambda2 0.0. They differ from the building material defaults (1600, 1000,
                    /// 0.682), so these numbers are not shared between the two tools.
                    /// </summary>
                    public const string RhoDesc = "Material density (rho). Optional; default is 1980.";
                    public const string Cap = "Heat Capacity (cap)";
                    public const string CapNick = "Cap";
                    public const string CapDesc = "Heat capacity (cap). Optional; default is 820.";
                    public const string Lam1 = "Thermal Conductivity 1 (lambda1)";
                    public const string Lam1Nick = "Lam1";
                    public const string Lam1Desc = "Primary thermal conductivity (lambda1). Optional; default is 1.35.";
                    public const string Lam2 = "Thermal Conductivity 2 (lambda2)";
                    public const string Lam2Nick = "Lam2";
                    public const string Lam2Desc = "Secondary thermal conductivity (lambda2). Optional; default is 0.0.";
                }

                public static class Output
                {
                    public const string Mat = "Surface Material Settings";
                    public const string MatNick = "Mat";
                    public const string MatDesc = "Terrain surface material settings.";
                }
            }
        }

        /// <summary>
        /// Groups the vegetation tools: mesh settings, property coefficients and the crown region.
        /// Category and SubCategory repeat the Simulation values.
        /// </summary>
        public static class Vegetation
        {
            public const string Category = "GalreDor";
            public const string SubCategory = "03 | Outdoor+";

            public static class MeshSettings
            {
                public const string Name = "Vegetation Mesh Settings";
                public const string NickName = "VegMesh";
                /// <summary>
                /// The defaults are a feature level of 2 and surface refinement from 4 to 5, so
                /// vegetation surfaces span two levels by default. They are stated only in the
                /// texts.
                /// </summary>
                public const string Description = "Configure mesh refinement for vegetation regions.\nEvvaNor";

                public static class Input
                {
                    public const string FeatureRefinement = "Feature Refinement";
                    public const string FeatureRefinementNick = "FR";
                    public const string FeatureRefinementDesc = "Feature refinement level. Optional; default is 2.";
                    public const string MinSurfaceRefinement = "Minimum Surface Refinement";
                    public const string MinSurfaceRefinementNick = "MnSR";
                    public const string MinSurfaceRefinementDesc = "Minimum refinement on surfaces. Optional; default is 4.";
                    public const string MaxSurfaceRefinement = "Maximum Surface Refinement";
                    public const string MaxSurfaceRefinementNick = "MxSR";
                    public const string MaxSurfaceRefinementDesc = "Maximum refinement on surfaces. Optional; default is 5.";
                }

                public static class Output
                {
                    public const string MeshSettings = "Vegetation Mesh Settings";
                    public const string MeshSettingsNick = "MeshSet";
                    public const string MeshSettingsDesc = "Mesh refinement settings for vegetation regions.";
                }
            }

            public static class Properties
            {
                public const string Name = "Vegetation Properties";
                public const string NickName = "VegProperties";
                /// <summary>
                /// The Description and ShowAllCoefficientsMenu describe two display states. By
                /// default the recommended coefficients (Leaf Length, rsMin, kc) are shown; after a
                /// right-click, all six are shown, adding Cd, C and nEvapSides. The menu label
                /// lists those three, so changing which coefficients are hidden means editing both
                /// strings.
                /// </summary>
                public const string Description = "Define vegetation property coefficients for canopy modeling. Shows the recommended coefficients (Leaf Length, rsMin, kc) by default; right-click to show all coefficients (Cd, C, nEvapSides).\nEvvaNor";
                public const string ShowAllCoefficientsMenu = "Show All Coefficients (Cd, C, nEvapSides)";

                public static class Input
                {
                    public const string Cd = "Drag Coefficient (Cd)";
                    public const string CdNick = "Cd";
                    public const string CdDesc = "Vegetation drag coefficient (Cd). Used in momentum sink and turbulence model.";
                    public const string C = "Aerodynamic Resistance (C)";
                    public const string CNick = "C";
                    public const string CDesc = "Proportionality factor for aerodynamic resistance calculation.";
                    public const string LeafLength = "Leaf Length (l)";
                    public const string LeafLengthNick = "l";
                    public const string LeafLengthDesc = "Characteristic leaf length (l) for aerodynamic resistance.";
                    /// <summary>
                    /// rsMin and kc are lowercase member names. C# is case-sensitive, so RsMin or
                    /// Kc would not resolve to them.
                    /// </summary>
                    public const string rsMin = "Stomatal Resistance Min";
                    public const string rsMinNick = "rsMin";
                    public const string rsMinDesc = "Minimum stomatal resistance (rsMin).";
                    public const string EvapSides = "Evaporation Sides";
                    public const string EvapSidesNick = "EvapSides";
                    public const string EvapSidesDesc = "Number of evaporation sides for transpiration calculation.";
                    public const string kc = "Radiation Extinction (kc)";
                    public const string kcNick = "kc";
                    public const string kcDesc = "Radiation extinction coefficient (kc).";
                }

                public static class Output
                {
                    public const string Props = "Vegetation Properties";
                    public const string PropsNick = "Props";
                    public const string PropsDesc = "Vegetation properties as a Setting instance.";
                }
            }

            public static class Region
            {
                public const string Name = "Vegetation Region";
                public const string NickName = "VegRegion";
                /// <summary>
                /// The Description gives the literature behind the preset values and warns against
                /// mixing a Cd normalised by total projected area with the Cd·LAD convention used
                /// here. Its text contains several non-ASCII characters (ö, ², ³, ≈, —) that depend
                /// on the file encoding.
                /// </summary>
                public const string Description = "Create a vegetation region from tree crown solids. Pick a Tree Type preset for a typical leaf area density and foliage drag coefficient, or choose Custom and wire your own LAD. The output drives BOTH the Outdoor+ (OpenFOAM/UMF) case and the LBM Run component's Vegetation input, with consistent canopy drag.\n\nLibrary sources — LAD (crown-average, m²/m³): Sjöman et al. (2021) Arboricult. Urban For. 47(6), plant area index of 64 urban species; Klingberg et al. (2017) Urban For. Urban Green. 26, Gothenburg leaf area mapping; ENVI-met Albero plant database conventions; Zhang et al. (2018) Atmosphere 9(5):198 and Beijing For. Univ. J. (2017) ENVI-met validations for subtropical evergreens. Cd (per frontal leaf area, 0.1–0.3): Katul et al. (2004) Boundary-Layer Meteorol. 113; Mayhead (1973) Agric. Meteorol. 12, conifer wind-tunnel drag; Gillies et al. (2002) J. Geophys. Res. 107(D24), drag vs. wind speed and crown streamlining. Note: NIST TN 2039 (2019) reports Cd ≈ 2.8 against total projected area per volume — a different normalization; do not mix it with the Cd·LAD convention used here.\nEvvaNor";

                public static class Input
                {
                    public const string Mesh = "Vegetation Mesh";
                    public const string MeshNick = "Mesh";
                    public const string MeshDesc = "Tree crown / vegetation solids (closed meshes). Model the canopy volume, not the trunk.";
                    public const string LAD = "Leaf Area Density";
                    public const string LADNick = "LAD";
                    /// <summary>
                    /// LAD is used only when Tree Type is Custom. With any preset, the preset's own
                    /// LAD and Cd apply in its place, per the texts.
                    /// </summary>
                    public const string LADDesc = "Leaf area density (m2 of leaf per m3 of crown). Only used when Tree Type is Custom; presets bring their own typical value.";
                    public const string Props = "Vegetation Properties";
                    public const string PropsNick = "Props";
                    public const string PropsDesc = "Optional vegetation property settings (from the Vegetation Properties component). Carries Cd and the transpiration/radiation coefficients; defaults are used when unwired.";
                    public const string MeshSettings = "Mesh Settings";
                    public const string MeshSettingsNick = "MeshSet";
                    public const string MeshSettingsDesc = "Optional meshing settings for vegetation.";
                    public const string TreeType = "Tree Type";
                    public const string TreeTypeNick = "Type";
                    /// <summary>
                    /// A preset sets both leaf area density and drag coefficient for both engines,
                    /// as shown on the banner. Custom falls back to the LAD input and the
                    /// Vegetation Properties Cd.
                    /// </summary>
                    public const string TreeTypeDesc = "Vegetation library preset — archetypes and common urban species — that sets a typical leaf area density AND foliage drag coefficient for both engines (shown on the component banner). Custom uses the LAD input and Vegetation Properties Cd instead.";
                }

                public static class Output
                {
                    public const string Region = "Vegetation Region";
                    public const string RegionNick = "Vegetation";
                    /// <summary>
                    /// One region object feeds two destinations: the Outdoor+ case, as a UMF canopy
                    /// region, and the LBM Run Vegetation input, as porous drag cells.
                    /// </summary>
                    public const string RegionDesc = "Vegetation region object: wire into the Outdoor+ case (UMF canopy region) and/or the LBM Run component's Vegetation input (porous drag cells).";
                }
            }
        }

        /// <summary>
        /// Groups the mesh and result-reading tools. "07 | Post" sorts just before the Metrics
        /// label "08 | Post · Comfort" when compared as text.
        /// </summary>
        public static class Visualization
        {
            public const string Category = "GalreDor";
            public const string SubCategory = "07 | Post";

            public static class CreateMesh
            {
                public const string Name = "Create Mesh";
                public const string NickName = "CreateMesh";
                /// <summary>
                /// Builds a visualisation mesh from polyMesh point and face data. Face Indices are
                /// optional, and nothing is generated until Run is true, per the texts.
                /// </summary>
                public const string Description = "Create a visualization mesh from polyMesh point/face data.\nEvvaNor";

                public static class Input
                {
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "UMF case used to locate the mesh data.";
                    public const string Region = "Region";
                    public const string RegionNick = "Region";
                    public const string RegionDesc = "Region name to visualize.";
                    public const string Faces = "Face Indices";
                    public const string FacesNick = "Faces";
                    public const string FacesDesc = "Optional face indices to visualize.";
                    public const string Run = "Run";
                    public const string RunNick = "Run";
                    public const string RunDesc = "Generate the mesh when true.";
                }

                public static class Output
                {
                    public const string Mesh = "Unified Mesh";
                    public const string MeshNick = "Mesh";
                    public const string MeshDesc = "Generated unified mesh.";
                    public const string Data = "Mesh Data";
                    public const string DataNick = "Data";
                    /// <summary>
                    /// Mesh Data is the label that CreateOBJ and ReadCheckMesh use for their own
                    /// input, with the same nickname "Data", so this output can be wired straight
                    /// into them.
                    /// </summary>
                    public const string DataDesc = "Geometric and topological mesh data.";
                    public const string FaceCount = "Number of Faces";
                    public const string FaceCountNick = "FaceCount";
                    /// <summary>
                    /// Face and point counts describe the whole polyMesh, per their texts, not only
                    /// the faces selected by Face Indices.
                    /// </summary>
                    public const string FaceCountDesc = "Total face count in the polyMesh.";
                    public const string PointCount = "Number of Points";
                    public const string PointCountNick = "PointCount";
                    public const string PointCountDesc = "Total point count in the polyMesh.";
                }
            }

            public static class CreateOBJ
            {
                public const string Name = "Create OBJ";
                public const string NickName = "OBJ";
                /// <summary>
                /// Exports an OBJ file from polyMesh data. The file is written only when Write is
                /// true, and File accepts a bare name or a full path.
                /// </summary>
                public const string Description = "Export an OBJ mesh from a polyMesh description.\nEvvaNor";

                public static class Input
                {
                    public const string Data = "Mesh Data";
                    public const string DataNick = "Data";
                    public const string DataDesc = "Geometric and topological mesh data (UMFMesh).";
                    public const string File = "File Name";
                    public const string FileNick = "File";
                    public const string FileDesc = "Output OBJ file name or path.";
                    public const string Faces = "Face Indices";
                    public const string FacesNick = "Faces";
                    public const string FacesDesc = "Optional face indices to include in the OBJ.";
                    public const string Write = "Write";
                    public const string WriteNick = "Write";
                    public const string WriteDesc = "Write the OBJ file when true.";
                }

                public static class Output
                {
                    public const string Info = "Output Info";
                    public const string InfoNick = "Info";
                    public const string InfoDesc = "OBJ export result message.";
                    public const string Data = "Mesh Data";
                    public const string DataNick = "Data";
                    /// <summary>
                    /// The output repeats the input label and nickname ("Mesh Data", "Data"), so
                    /// the mesh data passes through under the same name.
                    /// </summary>
                    public const string DataDesc = "Geometric and topological mesh data.";
                }
            }

            public static class ReadCellZones
            {
                public const string Name = "Read Cells";
                public const string NickName = "Cells";
                /// <summary>
                /// Reads cell connectivity and cell zones for one region. The owner and neighbour
                /// files are read in chunks, 500 per chunk from offset 0 by default.
                /// </summary>
                public const string Description = "Read cell connectivity and cell zones for a region.\nEvvaNor";

                public static class Input
                {
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "UMF case containing the region data.";
                    public const string Region = "Region";
                    public const string RegionNick = "Region";
                    public const string RegionDesc = "Region name to read.";
                    public const string Chunk = "Chunk Size";
                    public const string ChunkNick = "Chunk";
                    public const string ChunkDesc = "Chunk size for reading owner/neighbour files. Optional; default is 500.";
                    public const string Offset = "Chunk Offset";
                    public const string OffsetNick = "Offset";
                    public const string OffsetDesc = "Chunk offset for reading owner/neighbour files. Optional; default is 0.";
                }

                public static class Output
                {
                    public const string Cells = "Cells by Face Indices";
                    public const string CellsNick = "Cells";
                    /// <summary>
                    /// Cells come as a tree whose entries are face indices. Zones and Zone Indices
                    /// are parallel outputs that name each zone and give its indices.
                    /// </summary>
                    public const string CellsDesc = "Tree of cells containing face indices.";
                    public const string Zones = "Cell Zone Names";
                    public const string ZonesNick = "Zones";
                    public const string ZonesDesc = "Cell zone names.";
                    public const string ZoneIndices = "Cell Zone Indices";
                    public const string ZoneIndicesNick = "ZoneIndices";
                    public const string ZoneIndicesDesc = "Indices for each cell zone.";
                }
            }

            public static class ReadCheckMesh
            {
                public const string Name = "Read checkMesh";
                public const string NickName = "ReadCM";
                /// <summary>
                /// Only Input strings are defined for this tool. It reads the set files that
                /// checkMesh produced, using the mesh data to pick out faces and points.
                /// </summary>
                public const string Description = "Read and visualize sets produced by checkMesh.\nEvvaNor";

                public static class Input
                {
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "UMF case containing checkMesh set files.";
                    public const string Mesh = "Mesh Data";
                    public const string MeshNick = "Data";
                    public const string MeshDesc = "UMF mesh data used to extract faces and points.";
                }
            }

            public static class ReadTetWarnings
            {
                public const string Name = "Face Warnings";
                public const string NickName = "Face Warning";
                /// <summary>
                /// Name is "Face Warnings" in the plural, while NickName "Face Warning" contains a
                /// space. The tool reads the prepare log and flags faces that fail tet
                /// decomposition during topoSet.
                /// </summary>
                public const string Description = "Visualize faces that fail tet decomposition during topoSet.\nEvvaNor";

                public static class Input
                {
                    public const string Case = "Case";
                    public const string CaseNick = "Case";
                    public const string CaseDesc = "UMF case containing the prepare log.";
                    public const string Mesh = "Mesh";
                    public const string MeshNick = "Mesh";
                    public const string MeshDesc = "Simulation domain mesh.";
                }

                public static class Output
                {
                    public const string Faces = "Warning Faces";
                    public const string FacesNick = "Faces";
                    public const string FacesDesc = "Mesh faces flagged in warning logs.";
                    public const string Indices = "Face Indices";
                    public const string IndicesNick = "Indices";
                    /// <summary>
                    /// The indices are those of faces for which no base point gives a valid tet
                    /// decomposition. Warning Faces shows the same faces as mesh geometry.
                    /// </summary>
                    public const string IndicesDesc = "Face indices with no base point found for a valid tet decomposition.";
                }
            }
        }
    }
}
