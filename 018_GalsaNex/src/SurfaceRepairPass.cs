using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaNex
{
    /// <summary>
    /// What the geometry-repair pass did to one building surface. Kept per surface, because
    /// "changed" and "checked clean" are not the same thing.
    /// </summary>
    public sealed class SurfaceRepairOutcome
    {
        /// <summary>The surface name, without the .stl — empty for the aggregated STL.</summary>
        public string Surface { get; internal set; }
        public GeometryRepairMode Mode { get; internal set; }

        /// <summary>The mesh actually written. Equal to the input when the pass was off or the
        /// surface was empty.</summary>
        public STLMesh Mesh { get; internal set; }

        public MeshRepairReport Repair { get; internal set; }

        /// <summary>Null when the repair alone was enough, or when no wrap was asked for or
        /// possible.</summary>
        public MeshWrapResult Wrap { get; internal set; }

        /// <summary>Why the mode asked for a wrap but none happened — the pass says so rather than
        /// failing the export.</summary>
        public string WrapSkipped { get; internal set; }

        /// <summary>
        /// A wrap counts as a change even if the repair itself changed nothing.
        /// </summary>
        public bool Changed => (Repair?.Changed ?? false) || Wrap != null;

        /// <summary>The check on what was actually written.</summary>
        public MeshCheck Final => Wrap?.Check ?? Repair?.After;

        /// <summary>Still not watertight after the pass — genuinely unresolved, not just unknown.</summary>
        public bool StillLeaky => Final is { Faces: > 0 } f && !f.IsWatertight;

        /// <summary>The log lines for this surface: the repair itself, the wrap decision (or why it
        /// was skipped), and the check that then ran on the written result.</summary>
        public IEnumerable<string> LogLines()
        {
            // Surface is empty for the aggregated STL, which makes the name here just ".stl".
            string name = Surface + ".stl";
            if (Mode == GeometryRepairMode.Off)
            {
                yield return $"Geometry repair off: {name} written as given.";
                yield break;
            }
            yield return $"Geometry repair ({name}): {Repair?.Summary() ?? "no change needed"}.";
            if (Wrap != null)
                yield return $"Geometry repair ({name}): not watertight after repair — {Wrap.Summary}.";
            if (WrapSkipped != null)
                yield return $"WARNING: Geometry repair ({name}): {WrapSkipped}";
            if (Final != null)
                yield return $"Geometry check ({name}): {Final.Summary()}.";
        }

        /// <summary>
        /// The remark for the export result, or null when nothing was changed.
        /// </summary>
        public string? Remark()
        {
            // With no wrap, Changed can only be true through the repair, so Repair is set at this
            // point.
            if (!Changed) return null;
            string what = Wrap == null
                ? Repair!.Summary()
                : $"repaired and wrapped at h = {Wrap.CellSize.ToString("0.###", CultureInfo.InvariantCulture)} m " +
                  $"({Repair?.Summary() ?? "no repair"}; wrap: {Wrap.Check.Faces} faces, watertight)";
            return $"Geometry repair ({Surface}.stl): {what}.";
        }
    }

    /// <summary>
    /// The export-time geometry-repair pass. It runs once per building surface: a safe repair in
    /// every mode but Off, followed by a wrap when the mode asks for one and the repaired surface
    /// is still not watertight.
    /// </summary>
    public static class SurfaceRepairPass
    {
        /// <param name="surfaceName">For messages and remarks only.</param>
        /// <param name="orientation">The orientation the safe repair enforces.</param>
        /// <param name="wrapCellSize">The domain's background cell size h, in metres — only
        /// <see cref="GeometryRepairMode.SafeThenWrap"/> uses it. A value that is not positive
        /// skips the wrap with a logged reason rather than inventing a resolution.</param>
        public static SurfaceRepairOutcome Apply(string surfaceName, STLMesh mesh,
                                                 GeometryRepairMode mode,
                                                 MeshOrientation orientation = MeshOrientation.Outward,
                                                 double wrapCellSize = 0)
        {
            var outcome = new SurfaceRepairOutcome { Surface = surfaceName, Mode = mode, Mesh = mesh };
            // An Off mode, a null mesh or one with no faces leaves Repair null, so Final and
            // StillLeaky report nothing for it.
            if (mode == GeometryRepairMode.Off || mesh == null || mesh.Faces.Count == 0)
                return outcome;

            // Safe is the floor in every non-Off mode.
            MeshRepairResult result = MeshRepair.Repair(mesh, MeshRepairOptions.Safe(orientation));
            // The repaired mesh replaces the input even when a wrap follows, so the wrap starts
            // from it.
            outcome.Repair = result.Report;
            outcome.Mesh = result.Mesh;

            // A wrap is tried only in SafeThenWrap, and only when the repair left the surface not
            // watertight.
            if (mode != GeometryRepairMode.SafeThenWrap || result.Report.After.IsWatertight)
                return outcome;

            // Written as a negated test so that NaN, as well as zero and negatives, skips the
            // wrap.
            if (!(wrapCellSize > 0))
            {
                outcome.WrapSkipped = "no wrap cell size was available, so the surface was not wrapped.";
                return outcome;
            }

            // Only these three exception types are caught; any other wrap failure stops the
            // export.
            try
            {
                MeshWrapResult wrap = MeshWrap.Wrap(result.Mesh,
                    new MeshWrapOptions { CellSize = wrapCellSize });
                if (wrap.Succeeded)
                    outcome.Wrap = wrap;
                else
                    outcome.WrapSkipped = "the wrap did not verify (" + wrap.Check.Summary() +
                                          "); the repaired surface was written instead.";
            }
            catch (Exception e) when (e is ArgumentException or OutOfMemoryException or InvalidOperationException)
            {
                outcome.WrapSkipped = "the wrap failed (" + e.Message +
                                      "); the repaired surface was written instead.";
            }

            // Mesh is swapped only after a verified wrap, so a failed or skipped wrap still writes
            // the repaired surface.
            if (outcome.Wrap != null)
                outcome.Mesh = outcome.Wrap.Mesh;
            return outcome;
        }
    }
}
