using GalsaNex;

namespace Radiance;

/// <summary>
/// One solar position with its duration. <c>Direction</c> points towards the sun.
/// <c>ElevationDeg</c> is solar elevation and is positive above the horizon;
/// <c>AzimuthDeg</c> is measured clockwise from north.
/// </summary>
public readonly record struct SunSample(
    Vec3 Direction,
    double Hours,
    DateTime Local,
    double ElevationDeg,
    double AzimuthDeg);
