using System.Globalization;

namespace Radiance
{
    /// <summary>
    /// One reported variable of an EnergyPlus ESO file: its key (a zone or surface name), the
    /// variable name and unit, and its values in report order.
    /// </summary>
    public sealed class EsoResult
    {
        public string Zone { get; set; } = "";
        public string Tag { get; set; } = "";
        public string Units { get; set; } = "";
        public List<double> Values { get; } = new();

        public float[] ToFloatArray()
        {
            var values = new float[Values.Count];
            for (int i = 0; i < values.Length; i++) values[i] = (float)Values[i];
            return values;
        }
    }

    /// <summary>Reads the variables of an EnergyPlus ESO output file.</summary>
    public static class EsoReader
    {
        /// <summary>
        /// Every variable of the data dictionary with the values of the last environment in the
        /// file (design days come first, the run period last). The time-stamp and environment
        /// records (ids 1 to 6) are not variables.
        /// </summary>
        public static List<EsoResult> LoadEsoFile(string path)
        {
            var results = new List<EsoResult>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return results;
            var byId = new Dictionary<int, EsoResult>();
            bool inData = false;
            foreach (string line in File.ReadLines(path))
            {
                if (!inData)
                {
                    if (line.StartsWith("End of Data Dictionary", StringComparison.Ordinal)) { inData = true; continue; }
                    // "7,1,S_0,Surface Outside Face Temperature [C] !Hourly"
                    string[] f = line.Split(',');
                    if (f.Length < 4 || !int.TryParse(f[0], out int id) || id <= 6) continue;
                    string variable = f[3].Split('!')[0].Trim();
                    int open = variable.LastIndexOf('[');
                    var result = new EsoResult
                    {
                        Zone = f[2].Trim(),
                        Tag = open > 0 ? variable[..open].Trim() : variable,
                        Units = open > 0 ? variable[(open + 1)..].TrimEnd(']', ' ') : "",
                    };
                    byId[id] = result;
                    results.Add(result);
                    continue;
                }
                if (line.StartsWith("End of Data", StringComparison.Ordinal)) break;
                int comma = line.IndexOf(',');
                if (comma <= 0 || !int.TryParse(line.AsSpan(0, comma), out int key)) continue;
                if (key == 1)
                {
                    // A new environment: only the last one's values are kept.
                    foreach (var r in results) r.Values.Clear();
                    continue;
                }
                if (!byId.TryGetValue(key, out var target)) continue;
                string rest = line[(comma + 1)..];
                int next = rest.IndexOf(',');
                if (double.TryParse(next < 0 ? rest : rest[..next], NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    target.Values.Add(v);
            }
            return results;
        }
    }
}
