namespace GalsaNex
{
    /// <summary>
    /// snappyHexMesh and surface-feature-extraction settings for the UMF mesh regions. Every
    /// snappyHexMesh entry is written to the dictionary of each region in <see cref="AllRegions"/>;
    /// the defaults below are the values used when nothing is tuned.
    /// </summary>
    public static class UmfMeshSetting
    {
        /// <summary>The mesh regions, each with its own snappyHexMeshDict.</summary>
        public static readonly string[] AllRegions = new[] { "air", "veg", "terrain" };

        /// <summary>
        /// Every default below matches a parameter of Build, in the same order.
        /// </summary>
        public const bool DefaultAddLayers = true;
        /// <summary>
        /// Written as the level in "((1E15 level))", so 2 gives "((1E15 2))".
        /// </summary>
        public const int DefaultBoxRefinementLevel = 2;            // refinementBox levels
        public const int DefaultMinRefinementCells = 0;
        public const double DefaultMaxLoadUnbalance = 0.1;
        public const int DefaultCellsBetweenLevels = 2;
        public const double DefaultResolveFeatureAngle = 10;
        public const double DefaultSnapTolerance = 1;
        public const int DefaultSnapSolverIterations = 80;
        public const int DefaultSnapRelaxIterations = 8;
        public const int DefaultSnapFeatureIterations = 20;
        /// <summary>
        /// This one goes to surfaceFeaturesDict, not to any snappyHexMeshDict.
        /// </summary>
        public const double DefaultIncludedAngle = 90;             // surfaceFeaturesDict — feature extraction's own dict.

        /// <summary>Builds the full snappyHexMesh/surfaceFeatures setting set for a case.</summary>
        /// <param name="addLayers">addLayers ("on"/"off"), written to the air region only.</param>
        /// <param name="boxRefLevel">The level in refinementBox.levels ((1E15 level)).</param>
        /// <param name="minRefinementCells">castellatedMeshControls.minRefinementCells.</param>
        /// <param name="maxLoadUnbalance">castellatedMeshControls.maxLoadUnbalance.</param>
        /// <param name="nCellsBetweenLevels">castellatedMeshControls.nCellsBetweenLevels.</param>
        /// <param name="resolveFeatureAngle">castellatedMeshControls.resolveFeatureAngle (degrees).</param>
        /// <param name="snapTolerance">snapControls.tolerance.</param>
        /// <param name="snapNSolverIter">snapControls.nSolveIter.</param>
        /// <param name="snapNRelaxIter">snapControls.nRelaxIter.</param>
        /// <param name="snapNFeatureSnapIter">snapControls.nFeatureSnapIter.</param>
        /// <param name="includeAngle">surfaceFeaturesDict.includedAngle.</param>
        /// <returns>A fresh setting with every entry recorded for each region in
        /// <see cref="AllRegions"/>.</returns>
        public static Setting Build(bool addLayers,
                                    int boxRefLevel,
                                    int minRefinementCells,
                                    double maxLoadUnbalance,
                                    int nCellsBetweenLevels,
                                    double resolveFeatureAngle,
                                    double snapTolerance,
                                    int snapNSolverIter,
                                    int snapNRelaxIter,
                                    int snapNFeatureSnapIter,
                                    double includeAngle)
        {
            // Each call returns a new Setting, so two builds never share entries.
            Setting setting = new Setting();
            // Only the air region gets addLayers; veg and terrain keep whatever their dictionaries
            // already hold.
            setting.AddEntry(new Entry(SnappyDict("air"), new EntryKey("addLayers"), addLayers ? "on" : "off", false));
            // The level is formatted into the text of the levels list: boxRefLevel 3 writes
            // "((1E15 3))" into all three regions.
            AddAll(setting, new EntryKey("castellatedMeshControls", "refinementRegions", "refinementBox", "levels"), $"((1E15 {boxRefLevel}))");
            // An int argument has no overload of its own and goes through the double overload of
            // AddAll.
            AddAll(setting, new EntryKey("castellatedMeshControls", "minRefinementCells"), minRefinementCells);
            AddAll(setting, new EntryKey("castellatedMeshControls", "maxLoadUnbalance"), maxLoadUnbalance);
            AddAll(setting, new EntryKey("castellatedMeshControls", "nCellsBetweenLevels"), nCellsBetweenLevels);
            AddAll(setting, new EntryKey("castellatedMeshControls", "resolveFeatureAngle"), resolveFeatureAngle);
            AddAll(setting, new EntryKey("snapControls", "tolerance"), snapTolerance);
            AddAll(setting, new EntryKey("snapControls", "nSolveIter"), snapNSolverIter);
            AddAll(setting, new EntryKey("snapControls", "nRelaxIter"), snapNRelaxIter);
            AddAll(setting, new EntryKey("snapControls", "nFeatureSnapIter"), snapNFeatureSnapIter);
            // One entry, not one per region, because surfaceFeaturesDict is a single shared file.
            setting.AddEntry(new Entry(new Address(TopFolder.system, "surfaceFeaturesDict"), new EntryKey("includedAngle"), includeAngle, false));
            return setting;
        }

        /// <summary>Address of the <c>system\snappyHexMeshDict.&lt;region&gt;</c> dictionary.</summary>
        public static Address SnappyDict(string region) =>
            new Address(TopFolder.system, "snappyHexMeshDict." + region);

        /// <summary>
        /// String values, such as the levels list, are recorded unchanged for each region.
        /// </summary>
        private static void AddAll(Setting setting, EntryKey key, string value)
        {
            // One entry per region, so the three regions always receive the same value.
            foreach (string region in AllRegions)
                setting.AddEntry(new Entry(SnappyDict(region), key, value, false));
        }

        /// <summary>
        /// Numeric values, including the ints passed by Build, are recorded once per region.
        /// </summary>
        private static void AddAll(Setting setting, EntryKey key, double value)
        {
            foreach (string region in AllRegions)
                setting.AddEntry(new Entry(SnappyDict(region), key, value, false));
        }
    }
}
