namespace GalsaNex
{
    /// <summary>
    /// Name rules for refinement regions:
    ///
    /// <list type="bullet">
    /// <item><description>No <c>.stl</c> suffix. <c>MeshContainer</c> appends the extension when it
    /// writes, so the written surface would not match the name in the dictionary.</description></item>
    /// <item><description>No <c>rough_</c>, <c>Tree_</c> or <c>PolSrc_</c> prefix. The workflows'
    /// own generated surfaces use these, and they are deleted before every case write, so such a
    /// region would disappear on the next re-write.</description></item>
    /// <item><description>No name the workflow's own geometry already uses, and, where the template
    /// reserves <c>walls</c>, no <c>wall_</c> prefix.</description></item>
    /// </list>
    /// </summary>
    public static class UserExtrasNames
    {
        /// <summary>Prefixes the workflows' own generated surfaces use.</summary>
        public static readonly string[] GeneratedPrefixes = { "rough_", "Tree_", "PolSrc_" };

        /// <summary>Geometry names the wind/compare workflows own.</summary>
        public static readonly string[] WindReserved = { "building", "buildings", "building_edges", "ground", "ground_perim", "refinementBox" };

        /// <summary>Geometry names the UMF workflow owns.</summary>
        public static readonly string[] UmfReserved =
        {
            "buildings", "buildings_box", "vegetation", "terrain", "refineBox", "refinementBox",
            "water_surface"
        };

        /// <summary>Geometry names the indoor writer owns. The <c>wall_</c> prefix is refused as well
        /// by <see cref="Validate"/> when <c>walls</c> is reserved, since it names solid wall
        /// patches.</summary>
        public static readonly string[] IndoorReserved = { "walls", "inlet", "outlet", "mouthZone" };

        /// <summary>
        /// Checks that <paramref name="name"/> is a valid region name, given the reserved geometry names
        /// of the template it will be written into.
        /// </summary>
        /// <exception cref="System.ArgumentException">
        /// The name ends in <c>.stl</c>, uses a workflow-owned prefix, repeats a reserved geometry
        /// name, or uses the indoor <c>wall_</c> prefix.
        /// </exception>
        public static void Validate(string name, params string[] reserved)
        {
            // The general identifier check runs first; the rules below are specific to this
            // workflow.
            Util.ValidateIdentifier(name);

            // ".STL" is refused as well, since the suffix check ignores letter case.
            if (name.EndsWith(".stl", System.StringComparison.OrdinalIgnoreCase))
                throw new System.ArgumentException(
                    $"'{name}' must not end in .stl — MeshContainer appends the extension, which would write " +
                    "'<name>.stl.stl' while the dictionary points at '<name>.stl'.");

            foreach (string prefix in GeneratedPrefixes)
            {
                // The prefix match is case-sensitive: "tree_x" is allowed, "Tree_x" is not.
                if (name.StartsWith(prefix, System.StringComparison.Ordinal))
                    throw new System.ArgumentException(
                        $"'{name}' uses the '{prefix}' prefix, which GalreDor's own generated surfaces use. " +
                        "Those files are deleted before every case write, so this region would disappear on " +
                        "the next re-write. Pick another name.");
            }

            if (reserved != null)
            {
                foreach (string r in reserved)
                {
                    // Reserved names match without regard to case, and null or empty entries in
                    // the list are ignored.
                    if (!string.IsNullOrEmpty(r) && string.Equals(name, r, System.StringComparison.OrdinalIgnoreCase))
                        throw new System.ArgumentException(
                            $"'{name}' is already used by this workflow's own geometry. Pick another name.");
                }
            }

            // The wall_ prefix is refused only when the reserved list contains "walls", in any
            // letter case.
            if (name.StartsWith("wall_", System.StringComparison.OrdinalIgnoreCase) && reserved != null &&
                System.Linq.Enumerable.Contains(reserved, "walls", System.StringComparer.OrdinalIgnoreCase))
            {
                throw new System.ArgumentException(
                    $"'{name}' uses the indoor 'wall_' prefix, which names solid wall patches. A refinement " +
                    "region with that name would be meshed as a wall with no field data. Pick another name.");
            }
        }

        /// <summary>Non-throwing form of <see cref="Validate"/> for UI validation.</summary>
        public static bool IsValid(string name, params string[] reserved)
        {
            // Any exception counts as invalid, including ones thrown by Util.ValidateIdentifier.
            try
            {
                Validate(name, reserved);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
