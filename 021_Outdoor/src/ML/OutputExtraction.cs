using System;

namespace Outdoor.ML;

/// <summary>
/// Gathering field values out of an inference output tensor.
/// </summary>
internal static class OutputExtraction
{
    /// <summary>
    /// Field values for one output channel. Points flagged <c>false</c> in
    /// <paramref name="valid"/> get <c>NaN</c>.
    /// </summary>
    public static float[] Gather(ReadOnlySpan<float> output, int channel, int plane,
                                 int[] flatIndex, bool[] valid)
    {
        // One value per requested point; flatIndex and valid must have the same length.
        var field = new float[flatIndex.Length];
        // The output holds channels back to back, each plane values long; channel 2 with a plane
        // of 1000 starts at 2000.
        var channelOffset = channel * plane;
        for (var i = 0; i < flatIndex.Length; i++)
            field[i] = valid[i] ? output[channelOffset + flatIndex[i]] : float.NaN;
        return field;
    }
}
