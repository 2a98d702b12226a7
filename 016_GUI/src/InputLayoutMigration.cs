using System;
using System.Collections.Generic;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace GUI
{
    /// <summary>
    /// Moves an upgraded component's wires and held values from a saved input
    /// order onto its current, canonical input layout, matching inputs by name.
    /// </summary>
    public sealed class InputLayoutMigration
    {
        readonly IGH_Component _owner;
        readonly (string Name, string NickName, string Description, bool Optional)[] _canonical;
        readonly List<object>[] _canonicalData;

        /// <summary>Saved input names beyond the number of inputs the component had when migrated.</summary>
        public int UnreachableOldInputs { get; private set; }

        public InputLayoutMigration(IGH_Component owner)
        {
            // The inputs as they stand when this object is built become the canonical layout and
            // defaults, so it must be constructed before the saved layout is applied.
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _canonical = owner.Params?.Input
                ?.Select(p => (p.Name, p.NickName, p.Description, p.Optional))
                .ToArray() ?? Array.Empty<(string, string, string, bool)>();
            _canonicalData = owner.Params?.Input?.Select(SnapshotPersistentData).ToArray()
                ?? Array.Empty<List<object>>();
        }

        public int Migrate(IReadOnlyList<string> previousOrder) => Migrate(previousOrder, null);

        /// <summary>
        /// Attaches every saved source and held value to its migrated input slot.
        /// With a reader, values an input did not keep are read back from the
        /// saved chunk. Returns the number of wired inputs that had no slot.
        /// </summary>
        public int Migrate(IReadOnlyList<string> previousOrder, GH_IReader reader)
        {
            if (previousOrder == null) throw new ArgumentNullException(nameof(previousOrder));

            var inputs = _owner.Params?.Input;
            if (inputs == null || _canonical.Length == 0) return 0;

            // Wires and held values are copied here, before the loop below clears them; without
            // this copy they would be lost.
            var sources = inputs.Select(p => p.Sources.ToArray()).ToArray();
            var data = inputs.Select(SnapshotPersistentData).ToArray();

            foreach (var input in inputs)
            {
                input.RemoveAllSources();
                ClearPersistentData(input);
            }

            int unreachable = 0;
            var restored = new bool[inputs.Count];
            // Saved names past the live input count are only counted, at the end. Live inputs past
            // the saved names are left cleared.
            for (int oldIndex = 0; oldIndex < sources.Length && oldIndex < previousOrder.Count; oldIndex++)
            {
                var held = data[oldIndex];
                bool hasData = held != null && held.Count > 0;
                // A slot with neither a wire nor a value has nothing to carry over.
                if (sources[oldIndex].Length == 0 && !hasData) continue;

                // Names are matched case-sensitively to the first canonical entry, so two saved
                // slots with the same name land on one input and its sources pile up.
                int newIndex = Array.FindIndex(_canonical, c => c.Name == previousOrder[oldIndex]);
                // Canonical entries beyond the live input count have no slot. Only lost wires are
                // counted; lost values are dropped silently.
                if (newIndex < 0 || newIndex >= inputs.Count)
                {
                    if (sources[oldIndex].Length > 0) unreachable++;
                    continue;
                }

                foreach (var source in sources[oldIndex]) inputs[newIndex].AddSource(source);

                // Copy only the values this input can hold - text into text,
                // a number into a number.
                var copied = hasData ? HoldableBy(inputs[newIndex], held) : null;
                // A value list of the wrong type leaves the slot unrestored, unless it is wired.
                if (copied != null && copied.Count > 0)
                {
                    RestorePersistentData(inputs[newIndex], copied);
                    restored[newIndex] = true;
                }
                else if (sources[oldIndex].Length > 0)
                {
                    // A wired input counts as restored, so the canonical
                    // fallback below leaves it alone.
                    restored[newIndex] = true;
                }
            }

            // For example, 7 saved names against 5 live inputs gives 2.
            UnreachableOldInputs = Math.Max(0, previousOrder.Count - sources.Length);

            // Values that could not be restored above are read back from the
            // saved chunk itself.
            if (reader != null)
            {
                // This pass is not limited to the live input count. It reads each saved slot by
                // its saved index.
                for (int oldIndex = 0; oldIndex < previousOrder.Count; oldIndex++)
                {
                    int newIndex = Array.FindIndex(_canonical, c => c.Name == previousOrder[oldIndex]);
                    // Slots already filled above are skipped, so saved chunks never overwrite
                    // carried-over values.
                    if (newIndex < 0 || newIndex >= inputs.Count || restored[newIndex]) continue;

                    var chunk = SavedPersistentDataChunk(reader, oldIndex);
                    if (chunk != null && ReadPersistentData(inputs[newIndex], chunk))
                        restored[newIndex] = true;
                }
            }

            // Last resort: an input that got no wire, carried value or saved value gets back the
            // default captured at construction.
            for (int i = 0; i < inputs.Count && i < _canonicalData.Length; i++)
            {
                if (restored[i]) continue;
                var canonical = _canonicalData[i];
                if (canonical != null && canonical.Count > 0) RestorePersistentData(inputs[i], canonical);
            }

            // Bring each dropdown's selection in line with its restored values.
            for (int i = 0; i < inputs.Count; i++)
                if (inputs[i] is GH_DropdownParam dropdown) ResyncSelection(dropdown);

            // Labels are reset by position after the data moves, since matching used the saved
            // names, not the live labels. Inputs beyond the canonical list keep their labels.
            for (int i = 0; i < inputs.Count && i < _canonical.Length; i++)
            {
                inputs[i].Name = _canonical[i].Name;
                inputs[i].NickName = _canonical[i].NickName;
                inputs[i].Description = _canonical[i].Description;
                inputs[i].Optional = _canonical[i].Optional;
            }

            // Notified once, after every wire, value and label change.
            _owner.Params.OnParametersChanged();
            return unreachable;
        }

        /// <summary>
        /// Resets the name, nickname and description of every input whose labels
        /// differ from the canonical ones. Returns how many inputs were changed.
        /// </summary>
        public int RestoreCanonicalLabels()
        {
            var inputs = _owner.Params?.Input;
            // A count mismatch means positions cannot be trusted, so nothing is changed.
            if (inputs == null || inputs.Count != _canonical.Length) return 0;
            int restored = 0;
            for (int i = 0; i < inputs.Count; i++)
            {
                // Only Name and NickName are compared; a differing Description alone does not
                // trigger a reset, and Optional is never touched.
                if (inputs[i].Name == _canonical[i].Name && inputs[i].NickName == _canonical[i].NickName) continue;
                inputs[i].Name = _canonical[i].Name;
                inputs[i].NickName = _canonical[i].NickName;
                inputs[i].Description = _canonical[i].Description;
                restored++;
            }
            if (restored > 0) _owner.Params.OnParametersChanged();
            return restored;
        }

        /// <summary>Copies an input's retained value before those buffers are cleared.</summary>
        public static List<object> SnapshotPersistentData(IGH_Param param)
        {
            try
            {
                // PersistentData is found by reflection because it sits on the typed parameter
                // classes, not on IGH_Param.
                var data = param?.GetType().GetProperty("PersistentData")
                    ?.GetValue(param) as Grasshopper.Kernel.Data.IGH_Structure;
                if (data == null || data.DataCount == 0) return null;
                // All branches are flattened into one list, so tree paths are not kept. An empty
                // structure yields null, not an empty list.
                return data.AllData(false).Cast<object>().ToList();
            }
            catch { return null; }
        }

        /// <summary>Total saved input slots, independent of known input names.</summary>
        public static int SavedInputCount(GH_IReader reader)
        {
            return SavedParameterCount(reader, "InputParam", "param_input");
        }

        /// <summary>Total saved output slots, independent of known output names.</summary>
        public static int SavedOutputCount(GH_IReader reader)
        {
            return SavedParameterCount(reader, "OutputParam", "param_output");
        }

        static int SavedParameterCount(GH_IReader reader, string wrappedName, string directName)
        {
            // -1 means unknown, as opposed to a real count of zero.
            if (reader == null) return -1;
            try
            {
                int wrapped = CountIndexedChunks(reader.FindChunk("ParameterData"), wrappedName);
                // The wrapped "ParameterData" layout wins; the top-level form is used only when it
                // yields no slots.
                return wrapped > 0 ? wrapped : CountIndexedChunks(reader, directName);
            }
            catch (Exception)
            {
                // Best-effort structural read; an unreadable chunk must not
                // prevent already-migrated wires from being preserved.
                return -1;
            }
        }

        internal static int CountIndexedChunks(GH_IReader reader, string name)
        {
            if (reader == null) return -1;
            // Counts contiguous indices from 0 and stops at the first gap. 256 or more slots gives
            // -1.
            for (int i = 0; i < 256; i++)
                if (reader.FindChunk(name, i) == null) return i;
            return -1;
        }

        /// <summary>
        /// Reads the input name recorded for a saved slot, found under
        /// "ParameterData" or as a top-level "param_input" chunk.
        /// </summary>
        public static string SavedInputName(GH_IReader reader, int index)
        {
            try
            {
                var chunk = SavedInputChunk(reader, index);
                return chunk != null && chunk.ItemExists("Name") ? chunk.GetString("Name") : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static GH_IReader SavedInputChunk(GH_IReader reader, int index)
        {
            if (reader == null) return null;
            // Same preference as the count: wrapped form first, then top-level.
            return reader.FindChunk("ParameterData")?.FindChunk("InputParam", index)
                ?? reader.FindChunk("param_input", index);
        }

        /// <summary>The "PersistentData" chunk of a saved input slot, or null.</summary>
        static GH_IReader SavedPersistentDataChunk(GH_IReader reader, int index)
        {
            try { return SavedInputChunk(reader, index)?.FindChunk("PersistentData"); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Feeds a parameter's persistent data its own saved chunk. True when the
        /// read succeeded and the parameter then holds values.
        /// </summary>
        static bool ReadPersistentData(IGH_Param param, GH_IReader chunk)
        {
            try
            {
                var data = param?.GetType().GetProperty("PersistentData")?.GetValue(param);
                var read = data?.GetType().GetMethod("Read", new[] { typeof(GH_IO.Serialization.GH_IReader) });
                if (read == null) return false;
                // Success needs both a true return from Read and at least one value afterwards.
                return read.Invoke(data, new object[] { chunk }) is true
                    && data is Grasshopper.Kernel.Data.IGH_Structure filled && filled.DataCount > 0;
            }
            catch (Exception) { return false; }
        }

        public static void ClearPersistentData(IGH_Param param)
        {
            try
            {
                // Parameters without this method are left as they are.
                param?.GetType()
                    .GetMethod("Script_ClearPersistentData", Type.EmptyTypes)
                    ?.Invoke(param, null);
            }
            catch { }
        }

        /// <summary>
        /// The part of a preserved value list that the input can still hold, or null
        /// if it can hold none of it. A value is kept only when it is an instance of
        /// the input's persistent data type.
        /// </summary>
        internal static List<object> HoldableBy(IGH_Param param, List<object> data)
        {
            if (data == null || data.Count == 0) return null;
            try
            {
                var held = param?.GetType().GetProperty("PersistentData")?.PropertyType;
                // The value type is the persistent data structure's only type argument.
                var valueType = held is { IsGenericType: true } ? held.GetGenericArguments()[0] : null;
                if (valueType == null) return null;

                // Null entries are dropped too, since they are no instance of any type.
                var kept = data.Where(valueType.IsInstanceOfType).ToList();
                return kept.Count > 0 ? kept : null;
            }
            catch { return null; }
        }

        /// <summary>Rebuilds a dropdown's selection from its restored values unless the two already match.</summary>
        internal static void ResyncSelection(GH_DropdownParam dropdown)
        {
            try
            {
                if (dropdown?.Options == null || dropdown.PersistentDataCount == 0) return;

                // Non-text values are dropped before comparing.
                var heldValues = dropdown.PersistentData.AllData(true)
                    .Select(goo => goo != null && goo.CastTo<string>(out var s) ? s : null)
                    .Where(s => s != null)
                    .ToList();
                // The comparison is order-sensitive, so the same values in another order still
                // trigger a rebuild.
                bool ownSelection = Enumerable.SequenceEqual(heldValues, dropdown.SelectedValues);
                if (ownSelection) return;

                dropdown.ClearSelection();
                dropdown.CollectMissingPersistentData();
            }
            catch { /* data-only fix-up must not stop the rest of the migration */ }
        }

        static void RestorePersistentData(IGH_Param param, List<object> data)
        {
            try
            {
                // Applied by reflection for the same reason as the snapshot; a parameter without
                // the method receives nothing.
                param?.GetType()
                    .GetMethod("Script_AddPersistentData", new[] { typeof(List<object>) })
                    ?.Invoke(param, new object[] { data });
            }
            catch { }
        }
    }
}
