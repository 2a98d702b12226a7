/*
 * Reassigns output instance GUIDs after outputs are reordered. It reads the saved GUIDs in their
 * old order and maps each one by name to its slot in the output layout captured by the
 * constructor. It then writes the captured names, nicknames and descriptions back onto the
 * outputs.
 */
using System;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;

namespace GUI
{
    /// <summary>
    /// Rebuilds saved GH_Component output order from upstream, while preserving Rhino params
    /// when their instance GUID identifies a moved output.
    /// </summary>
    public sealed class OutputLayoutMigration
    {
        private readonly IGH_Component _owner;
        /// <summary>
        /// Snapshot taken at construction. Migrate matches old names against these indices and
        /// writes them back.
        /// </summary>
        private readonly (string Name, string NickName, string Description)[] _canonical;

        public OutputLayoutMigration(IGH_Component owner)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _canonical = owner.Params?.Output
                ?.Select(p => (p.Name, p.NickName, p.Description))
                .ToArray() ?? Array.Empty<(string, string, string)>();
        }

        public int Migrate(GH_IReader reader, System.Collections.Generic.IReadOnlyList<string> previousOrder)
        {
            if (previousOrder == null) throw new ArgumentNullException(nameof(previousOrder));
            var outputs = _owner.Params?.Output;
            if (outputs == null || _canonical.Length == 0) return 0;

            // If no saved GUIDs can be read, the current GUIDs are used and treated as the old
            // order.
            var savedGuids = ReadSavedOutputGuids(reader)
                ?? outputs.Select(p => p.InstanceGuid).ToArray();
            var adoptedGuids = new Guid[outputs.Count];
            int unmatched = 0;
            for (int oldIndex = 0; oldIndex < savedGuids.Length && oldIndex < previousOrder.Count; oldIndex++)
            {
                // For example, previousOrder [B, A] with a snapshot of [A, B] puts the first saved
                // GUID into slot 1. A repeated old name targets the same slot, so the last GUID
                // wins.
                int newIndex = Array.FindIndex(
                    _canonical, c => c.Name == previousOrder[oldIndex]);
                if (newIndex < 0 || newIndex >= outputs.Count)
                    ++unmatched;
                else
                    adoptedGuids[newIndex] = savedGuids[oldIndex];
            }
            // Slots that nothing mapped to, or that got an empty GUID, receive a fresh one.
            for (int i = 0; i < outputs.Count; i++)
                outputs[i].NewInstanceGuid(
                    adoptedGuids[i] == Guid.Empty ? Guid.NewGuid() : adoptedGuids[i]);
            for (int i = 0; i < outputs.Count && i < _canonical.Length; i++)
            {
                outputs[i].Name = _canonical[i].Name;
                outputs[i].NickName = _canonical[i].NickName;
                outputs[i].Description = _canonical[i].Description;
            }
            _owner.Params.OnParametersChanged();
            // Counts old names that are missing from the snapshot or that point past the current
            // output count.
            return unmatched;
        }

        private static Guid[] ReadSavedOutputGuids(GH_IReader reader)
        {
            if (reader == null) return null;
            try
            {
                // Tries OutputParam chunks under ParameterData first, then top-level param_output
                // chunks. Any read exception yields null.
                return ReadGuids(
                    reader.FindChunk("ParameterData"), "OutputParam")
                    ?? ReadGuids(reader, "param_output");
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Guid[] ReadGuids(GH_IReader reader, string chunkName)
        {
            if (reader == null) return null;
            var guids = new System.Collections.Generic.List<Guid>();
            // Reads indexed chunks until the first gap, up to 256. A single chunk without
            // InstanceGuid discards the whole list.
            for (int i = 0; i < 256; i++)
            {
                var chunk = reader.FindChunk(chunkName, i);
                if (chunk == null) break;
                if (!chunk.ItemExists("InstanceGuid")) return null;
                guids.Add(chunk.GetGuid("InstanceGuid"));
            }
            // Returns null instead of an empty array so the caller's fallback applies.
            return guids.Count > 0 ? guids.ToArray() : null;
        }
    }
}
