using GalsaNex;

namespace EvvaNor
{
    /// <summary>Writes one mesh-setting entry into several snappyHexMesh dictionaries at once.</summary>
    public static class MeshDictHelper
    {
        /// <summary>The air and vegetation meshing dictionaries, which both mesh around the buildings.</summary>
        public static readonly string[] AirVeg = { "snappyHexMeshDict.air", "snappyHexMeshDict.veg" };

        /// <summary>Adds <paramref name="value"/> under <paramref name="key"/> to each of the system dictionaries named.</summary>
        public static void Add(Setting setting, EntryKey key, Foamonary value, bool addToLast, params string[] dictionaries)
        {
            foreach (var dictionary in dictionaries)
                setting.AddEntry(new Entry(new Address(TopFolder.system, dictionary), key, value, addToLast));
        }
    }
}
