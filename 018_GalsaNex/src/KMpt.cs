#nullable enable

using System;
using GalsaNex;

namespace GalsaNex;

/// <summary>Marks a property to be used in calculation of KMeans clusters</summary>
[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
public sealed class KMeansValueAttribute : Attribute { }

/// <summary>KMeans point having X, Y, Z properties</summary>
public class KMpt
{
    public int Id { get; set; }

    [KMeansValue]
    public double X { get; set; }

    [KMeansValue]
    public double Y { get; set; }

    [KMeansValue]
    public double Z { get; set; }

    /// <summary>
    /// With no arguments every field is -1, so an unset point sits at (-1, -1, -1), not at the
    /// origin.
    /// </summary>
    public KMpt()
    {
        Id = -1;
        X = -1;
        Y = -1;
        Z = -1;
    }

    /// <summary>
    /// Points built without an id keep Id at -1.
    /// </summary>
    public KMpt(double _x, double _y, double _z)
    {
        Id = -1;
        X = _x;
        Y = _y;
        Z = _z;
    }

    public KMpt(int _id, double _x, double _y, double _z)
    {
        Id = _id;
        X = _x;
        Y = _y;
        Z = _z;
    }
}
