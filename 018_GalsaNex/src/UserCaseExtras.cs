using System.Text;

namespace GalsaNex
{
    /// <summary>
    /// The user-defined extension layer of an <see cref="GalreDorCase"/>: refinement regions and
    /// function objects that the application does not know by name.
    ///
    /// They are staged here and written by <see cref="Apply"/> into the case's snappyHexMeshDicts
    /// and controlDicts: refinement regions as <c>geometry</c> and
    /// <c>castellatedMeshControls.refinementRegions</c> entries plus one STL surface each, and
    /// function objects as entries of <c>functions{}</c> or, for verbatim bodies, through an
    /// included sidecar file.
    /// </summary>
    public sealed class UserCaseExtras
    {
        /// <summary>
        /// Name of the system file the verbatim function-object bodies are written to; it is
        /// included from controlDict's <c>functions{}</c> block.
        /// </summary>
        public const string RawFunctionsFileName = "galredorUserFunctions";

        /// <summary>Refinement boxes, one per <c>geometry{}</c> sub-dictionary in snappyHexMeshDict.</summary>
        public System.Collections.Generic.List<UserRefinementRegion> Regions { get; } = new System.Collections.Generic.List<UserRefinementRegion>();

        /// <summary>Function objects, one per object inside controlDict's <c>functions{}</c>.</summary>
        public System.Collections.Generic.List<UserFunctionObject> Functions { get; } = new System.Collections.Generic.List<UserFunctionObject>();

        /// <summary>
        /// True only when there are no regions and no functions; Apply returns straight away in
        /// that case.
        /// </summary>
        public bool IsEmpty => Regions.Count == 0 && Functions.Count == 0;

        /// <summary>Adopt the extras of another case, replacing recorded ones of the same name.</summary>
        public void Adopt(UserCaseExtras other)
        {
            // Adopting itself would remove and re-add entries while iterating the same lists, so
            // that case returns early.
            if (other == null || ReferenceEquals(other, this))
                return;
            foreach (UserRefinementRegion region in other.Regions)
            {
                // Region names are matched case-sensitively, so "Box" and "box" both stay.
                Regions.RemoveAll(existing => string.Equals(existing.Name, region.Name, System.StringComparison.Ordinal));
                Regions.Add(region);
            }

            foreach (UserFunctionObject function in other.Functions)
            {
                // Function objects count as duplicates only when name and region both match, so
                // one name may exist once per region.
                Functions.RemoveAll(existing =>
                    string.Equals(existing.Name, function.Name, System.StringComparison.Ordinal) &&
                    string.Equals(existing.Region, function.Region, System.StringComparison.Ordinal));
                // The incoming object is appended at the end, so a replaced entry moves after
                // those that were kept.
                Functions.Add(function);
            }
        }

        /// <summary>
        /// Record one already-prepared refinement region, replacing any previously recorded region of
        /// the same name.
        /// </summary>
        public void Add(UserRefinementRegion region)
        {
            // Null is ignored rather than thrown.
            if (region == null) return;
            // Case-sensitive match; a later region with the same name replaces the earlier one and
            // moves to the end of the list.
            Regions.RemoveAll(existing => string.Equals(existing.Name, region.Name, System.StringComparison.Ordinal));
            Regions.Add(region);
        }

        /// <summary>Record one already-prepared function object, replacing any previously recorded
        /// object of the same name in the same region.</summary>
        public void Add(UserFunctionObject function)
        {
            // Null is ignored rather than thrown.
            if (function == null) return;
            Functions.RemoveAll(existing =>
                string.Equals(existing.Name, function.Name, System.StringComparison.Ordinal) &&
                string.Equals(existing.Region, function.Region, System.StringComparison.Ordinal));
            Functions.Add(function);
        }

        /// <summary>
        /// The key <paramref name="function"/> is written under in <c>functions{}</c>: its name, with
        /// <c>_region</c> appended when another recorded object of that name belongs to a different
        /// region, since one <c>functions{}</c> block holds a single object per key.
        /// </summary>
        public string FunctionKey(UserFunctionObject function)
            => !string.IsNullOrEmpty(function.Region) && System.Linq.Enumerable.Any(Functions, other =>
                   string.Equals(other.Name, function.Name, System.StringComparison.Ordinal) &&
                   !string.Equals(other.Region, function.Region, System.StringComparison.Ordinal))
                ? $"{function.Name}_{function.Region}"
                : function.Name;

        /// <summary>
        /// Write these extras into the given snappyHexMeshDicts and controlDicts of
        /// <paramref name="target"/>. A no-op when there are no extras.
        /// </summary>
        public void Apply(DirectoryContainer target,
                          System.Collections.Generic.IReadOnlyList<Address> snappyDicts,
                          System.Collections.Generic.IReadOnlyList<Address> controlDicts,
                          StringBuilder log)
        {
            // A null target also makes this a no-op, with no log line.
            if (target == null || IsEmpty)
                return;
            // A null log gets a private builder, so lines are still produced but the caller never
            // sees them.
            if (log == null)
                log = new StringBuilder();

            // Regions go before functions; the two touch different files and share only the log.
            ApplyRegions(target, snappyDicts, log);
            ApplyFunctions(target, controlDicts, log);
        }

        private void ApplyRegions(DirectoryContainer target, System.Collections.Generic.IReadOnlyList<Address> snappyDicts, StringBuilder log)
        {
            // No regions means no note and no surface files.
            if (Regions.Count == 0)
                return;

            // This branch only logs; it does not return, and the surface-writing step below still
            // runs.
            if (snappyDicts == null || snappyDicts.Count == 0)
            {
                // A case without snappyHexMeshDict legitimately has nowhere to put the regions,
                // so this is not an error — but it must not be silent.
                log.AppendLine(
                    $"NOTE: {Regions.Count} user refinement region(s) were not applied — this case has no " +
                    "snappyHexMeshDict (it is not a meshing case).");
            }

            // The null check above does not return, so a null list is turned into an empty one
            // here.
            foreach (Address location in snappyDicts ?? System.Array.Empty<Address>())
            {
                // useFileName: true lets the lookup accept a container that does not sit at
                // exactly this address.
                if (!target.TryGetFileContainer(location, out FileContainer fileContainer, out _, useFileName: true) || fileContainer == null)
                {
                    log.AppendLine($"FAILED MODIFICATION: snappyHexMeshDict '{location}' was not found.");
                    continue;
                }

                // Every region is written into every snappyHexMeshDict that was passed in.
                foreach (UserRefinementRegion region in Regions)
                {
                    // Both blocks have to exist before their entry can be written.
                    bool geometryReady = FoamPath.EnsureBlock(fileContainer, log, "geometry");
                    // EnsureBlock runs once per region, but after the first region the blocks
                    // exist and nothing new is logged.
                    bool refinementReady = FoamPath.EnsureBlock(fileContainer, log, "castellatedMeshControls", "refinementRegions");
                    // A clash with an existing value stops only this region in this file; the
                    // other regions and files are still tried.
                    if (!geometryReady || !refinementReady)
                    {
                        log.AppendLine(
                            $"FAILED MODIFICATION: could not prepare the blocks for refinement region " +
                            $"'{region.Name}' in '{location}'.");
                        continue;
                    }

                    // The geometry entry and the refinementRegions entry use the same region name
                    // as key, so the two refer to each other.
                    string geometryLog = new Entry(location, new EntryKey("geometry", region.Name), region.GeometryEntry(), false).Modify(target);
                    // This is written even when the geometry write failed; the check below reports
                    // it as a partial write.
                    string refinementRegionLog = new Entry(location, new EntryKey("castellatedMeshControls", "refinementRegions", region.Name), region.RefinementRegionEntry(), false).Modify(target);
                    log.AppendLine(geometryLog);
                    log.AppendLine(refinementRegionLog);

                    // Failure is found by scanning the log text, so the wording from Entry.Modify
                    // and from Failed must stay in step.
                    if (Failed(geometryLog) || Failed(refinementRegionLog))
                    {
                        log.AppendLine(
                            $"FAILED MODIFICATION: refinement region '{region.Name}' was only partly written " +
                            $"into '{location}'. The mesh will not match the requested refinement.");
                    }
                }
            }

            // The surface each region reads must exist as a file, independent of any snappyHexMeshDict.
            foreach (UserRefinementRegion region in Regions)
            {
                // A region without a mesh gets dictionary entries but no surface file.
                if (region.Mesh == null)
                    continue;
                // The surface is stored at the region's own StlAddress, which MeshContainer writes
                // with the .stl extension added.
                MeshContainer mesh = new MeshContainer(region.StlAddress(), region.Mesh);
                // An existing surface at that address is replaced in place, so writing again does
                // not duplicate the file.
                if (target.TryGetFileContainer(region.StlAddress(), out _, out int existing, useFileName: true))
                    target.ReplaceFileContainer(mesh, existing);
                else
                    target.AddFileContainer(mesh);
                log.AppendLine($"ADDED refinement region surface '{region.Name}.stl'");
            }
        }

        /// <summary>
        /// Function objects go into every controlDict that was passed in.
        /// </summary>
        private void ApplyFunctions(DirectoryContainer target, System.Collections.Generic.IReadOnlyList<Address> controlDicts, StringBuilder log)
        {
            if (Functions.Count == 0)
                return;

            // Unlike the region path, this returns, so no sidecar file is written when there is no
            // controlDict.
            if (controlDicts == null || controlDicts.Count == 0)
            {
                log.AppendLine(
                    $"NOTE: {Functions.Count} user function object(s) were not applied — this case exposes " +
                    "no controlDict to write them into.");
                return;
            }

            // Verbatim bodies all go into the one sidecar file; parsed bodies become members of
            // functions{} directly.
            System.Collections.Generic.List<UserFunctionObject> child = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Functions, f => f.IsRaw));
            System.Collections.Generic.List<UserFunctionObject> member = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(Functions, f => !f.IsRaw));

            foreach (Address location in controlDicts)
            {
                if (!target.TryGetFileContainer(location, out FileContainer fileContainer, out _, useFileName: true) || fileContainer == null)
                {
                    log.AppendLine($"FAILED MODIFICATION: controlDict '{location}' was not found.");
                    continue;
                }

                // When functions is an existing value and not a block, this file is skipped and
                // the other controlDicts are still processed.
                if (!FoamPath.EnsureBlock(fileContainer, log, "functions"))
                {
                    log.AppendLine($"FAILED MODIFICATION: could not prepare the functions block in '{location}'.");
                    continue;
                }

                // A parsed body is written under its FunctionKey; a second write with the same key
                // goes through Entry.Modify on the same key.
                foreach (UserFunctionObject function in member)
                    log.AppendLine(new Entry(location, new EntryKey("functions", FunctionKey(function)), function.BodyForWrite(), false).Modify(target));

                // One include per file regardless of how many verbatim bodies there are — they all
                // share the same sidecar container.
                if (child.Count > 0)
                    log.AppendLine(new Entry(location, new EntryKey("functions", "#include"), $"\"{RawFunctionsFileName}\"", false).Modify(target));
            }

            // The sidecar is written only when there is at least one verbatim body.
            if (child.Count == 0)
                return;

            StringBuilder raw = new StringBuilder();
            raw.AppendLine("// User-defined function objects written by GalreDor.");
            raw.AppendLine("// Included from controlDict's functions block; bodies are kept verbatim so a");
            raw.AppendLine("// coded function object's #{ ... #} block survives.");
            raw.AppendLine();
            foreach (UserFunctionObject function in child)
            {
                // Each verbatim object is written as a full name { ... } block, and the blocks are
                // separated by blank lines.
                raw.AppendLine(function.BlockText(FunctionKey(function)));
                raw.AppendLine();
            }

            // There is one sidecar per case in system, shared by every controlDict that includes
            // it.
            Address location2 = new Address(TopFolder.system, $"{RawFunctionsFileName}");
            RawDictContainer container = new RawDictContainer(location2, raw.ToString());

            // An existing sidecar is replaced as a whole, so objects dropped since the last write
            // disappear from it.
            if (target.TryGetFileContainer(location2, out _, out int existing, useFileName: true))
                target.ReplaceFileContainer(container, existing);
            else
                target.AddFileContainer(container);
            log.AppendLine($"ADDED verbatim function-object include '{RawFunctionsFileName}' ({child.Count} object(s))");
        }

        /// <summary>True when a modification log line reports a failed modification or a missing
        /// target.</summary>
        private static bool Failed(string logLine)
            => logLine != null &&
               (logLine.Contains("FAILED MODIFICATION", System.StringComparison.Ordinal) ||
                logLine.Contains("was not found", System.StringComparison.Ordinal));

        /// <summary>
        /// Only the counts are shown, not the names.
        /// </summary>
        public override string ToString() => $"{Regions.Count} refinement region(s), {Functions.Count} function object(s)";
    }
}
