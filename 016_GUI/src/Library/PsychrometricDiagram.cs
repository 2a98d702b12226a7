/*
 * Two immutable records carry psychrometric data: a labelled series of parallel per-reading lists,
 * and one aggregated bin with its count.
 */
using System.Collections.Generic;

namespace GUI.Library;

/// <summary>
/// Optional lists default to null; nothing here checks that list lengths match.
/// </summary>
public sealed record PsychrometricSeries(string Label, IReadOnlyList<double> DryBulbC, IReadOnlyList<double> RelativeHumidityPercent, IReadOnlyList<double>? PressurePa = null, double ElevationM = 0, IReadOnlyList<int>? Month = null, IReadOnlyList<int>? Hour = null, IReadOnlyList<double>? WindSpeed = null, IReadOnlyList<double>? WindDirection = null);

public sealed record PsychrometricBin(double TempC, double HumidityRatio, int Count, int Strategy);
