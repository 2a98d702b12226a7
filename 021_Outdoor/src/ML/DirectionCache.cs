using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Outdoor.ML;

/// <summary>Output fields of one wind direction.</summary>
internal sealed class DirectionOutput
{
    public float[] U { get; init; }
    public float[] K { get; init; }
    public float[] URoof { get; init; }
    public float[] KRoof { get; init; }

    /// <summary>4 with roof fields, 2 with turbulence, otherwise 1.</summary>
    public int Channels
    {
        get
        {
            if (URoof != null) return 4;
            return K != null ? 2 : 1;
        }
    }
}

/// <summary>Outputs per wind direction, for one model.</summary>
internal sealed class DirectionCache
{
    /// <summary>
    /// Keyed by exact double equality: 45 and 45.0000001 are different directions.
    /// </summary>
    private readonly Dictionary<double, DirectionOutput> _outputs = new();

    public DirectionCache(string modelKey)
    {
        // A null key becomes empty so ModelKey is never null.
        ModelKey = modelKey ?? "";
    }

    public string ModelKey { get; }

    public int Count => _outputs.Count;

    public bool TryGet(double direction, [MaybeNullWhen(false)] out DirectionOutput output) =>
        _outputs.TryGetValue(direction, out output);

    public void Set(double direction, DirectionOutput output)
    {
        if (output == null) throw new ArgumentNullException(nameof(output));
        // Overwrites any output already held for this direction.
        _outputs[direction] = output;
    }

    /// <summary>The directions not cached yet, each once, in the given order.</summary>
    public List<double> Missing(IReadOnlyList<double> directions)
    {
        var missing = new List<double>();
        var seen = new HashSet<double>();
        foreach (var direction in directions)
        {
            // The seen set drops duplicates in the request, so each missing direction is computed
            // once.
            if (!_outputs.ContainsKey(direction) && seen.Add(direction))
                missing.Add(direction);
        }
        return missing;
    }

    /// <summary>Path, size and write time of the model file; the path alone if the file cannot be read.</summary>
    public static string ModelKeyFor(string modelPath)
    {
        // A missing file or a bad path falls back to the bare path, so a changed model file may
        // then share a key with its old outputs.
        try
        {
            var info = new FileInfo(modelPath);
            // Size and write time in ticks make an overwritten model file give a new key, so old
            // directions are not reused.
            return $"{modelPath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        }
        catch
        {
            return modelPath ?? "";
        }
    }
}
