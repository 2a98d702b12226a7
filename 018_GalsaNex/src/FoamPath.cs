using System.Text;

namespace GalsaNex
{
    /// <summary>
    /// Small helpers over <see cref="Foamonary"/> block paths, shared by every component that adds
    /// things that are NOT already part of a template's parser contract.
    /// </summary>
    public static class FoamPath
    {
        /// <summary>
        /// Ensures the nested block <paramref name="path"/> exists under <paramref name="fc"/>'s own
        /// foamonary, creating any blocks along the way.
        ///
        /// Returns <c>false</c> when an element along the way is present but is <b>not</b> a block,
        /// or when the path itself is malformed. Logs what was created, or what could not be done
        /// and why.
        /// </summary>
        public static bool EnsureBlock(FileContainer fc, StringBuilder log, params string[] path)
        {
            // A null container, a foamonary of null, or an empty or null path creates nothing and
            // reports failure without logging.
            if (fc?.Foamonary == null || path == null || path.Length == 0)
                return false;

            Foamonary current = fc.Foamonary;
            foreach (string step in path)
            {
                // A blank step stops the walk, but blocks created by earlier steps stay in place.
                if (string.IsNullOrWhiteSpace(step))
                    return false;

                if (current.TryGetValue(step, out object existing))
                {
                    // An existing value under this key is never replaced by a block; the caller
                    // gets false and a log line instead.
                    if (existing is not Foamonary block)
                    {
                        log?.AppendLine(
                            $"FAILED MODIFICATION: '{step}' in File '{fc.Address}' is a value, not a dictionary; " +
                            "cannot create the block beneath it.");
                        return false;
                    }

                    // A block that is already there is reused as it is, so calling again with the
                    // same path adds nothing and logs nothing.
                    current = block;
                    continue;
                }

                // Only a missing step is created, and the walk continues inside the new empty
                // block.
                Foamonary created = new Foamonary();
                current.AddFoamanary(step, created);
                log?.AppendLine($"ADDED empty block '{step}' in File '{fc.Address}'");
                current = created;
            }

            return true;
        }
    }
}
