using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using GH_IO.Serialization;

namespace GUI
{
    // Load support for components whose input lineup changed between releases.
    // Grasshopper reads a definition's component inputs by name, so an archived input
    // the component no longer declares makes the load fail. The fix is load-time:
    // hold each such archived input as a placeholder so the archive reads, then
    // retire it in-app. Held inputs are generic params and stay unwired.
    public static class RetiredInput
    {
        // Archived input names persist as "Name" item strings in the param_input chunks.
        public static int HoldArchivedSlots(IGH_Component owner, GH_IReader reader, params string[] retiredNames)
        {
            if (owner?.Params?.Input == null || reader == null || retiredNames == null) return 0;
            int held = 0;
            // The loop has no upper bound; it ends at the first index with no param_input chunk,
            // so the archive is walked up to the first gap.
            for (int index = 0; ; index++)
            {
                GH_IReader child = reader.FindChunk("param_input", index);
                if (child == null) break;
                string name = child.ItemExists("Name") ? child.GetString("Name") : null;
                // Chunks with no Name, or with a name outside the retired list, are left to
                // Grasshopper's own reader untouched.
                if (name == null || System.Array.IndexOf(retiredNames, name) < 0) continue;
                bool declared = System.Linq.Enumerable.Any(owner.Params.Input, p => p.Name == name);
                if (declared) continue; // still served by the component: archive reads it as-is
                var held_param = new Param_GenericObject
                {
                    Name = name,
                    NickName = name,
                    Description = "retired input (load-time placeholder)",
                };
                // Optional so the placeholder, which nothing wires here, does not count as missing
                // input.
                held_param.Optional = true;
                // Inserted at its archived index so the chunks after it line up with their slots.
                // Clamped to Count because the current lineup can be shorter than the archived
                // one.
                owner.Params.Input.Insert(System.Math.Min(index, owner.Params.Input.Count), held_param);
                held++;
            }
            return held;
        }

        // Removes held input params (the in-app retirement path). Returns how many
        // were actually wired; callers may warn.
        public static int Remove(IGH_Component owner, params string[] retiredNames)
        {
            if (owner?.Params?.Input == null || retiredNames == null) return 0;
            int wired = 0;
            // ToList snapshots the matches first, because unregistering changes the Input list
            // that would otherwise be enumerated.
            foreach (IGH_Param param in System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Where(owner.Params.Input, p => System.Array.IndexOf(retiredNames, p.Name) >= 0)))
            {
                // Counted before unregistering, since the param is isolated from its sources as it
                // is removed.
                if (param.SourceCount > 0) wired++;
                owner.Params.UnregisterInputParameter(param, true);
            }
            return wired;
        }
    }
}
