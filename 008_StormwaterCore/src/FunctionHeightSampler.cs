using System;

namespace Stormwater.Core;

/// <summary>
/// Wraps a plain terrain-height function as an IHeightSampler.
/// </summary>
public sealed class FunctionHeightSampler : IHeightSampler
{
    private readonly Func<double, double, double?> _f;
    public FunctionHeightSampler(Func<double, double, double?> f) { _f = f; }

    /// <summary>Wraps a function that has a height at every location.</summary>
    public static FunctionHeightSampler Everywhere(Func<double, double, double> f) =>
        new FunctionHeightSampler((x, y) => f(x, y));

    public bool TrySampleHeight(double x, double y, out double z)
    {
        // A null height means no data at that location; the out value is then zero and must not be
        // used.
        double? v = _f(x, y);
        z = v ?? 0.0;
        return v.HasValue;
    }
}
