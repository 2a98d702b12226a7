using System;

namespace GalsaNex;

/// <summary>
///     The analytic solution of natural convection between two vertical walls a distance
///     <c>width</c> apart, held at hot and cold temperatures, density variation linear in temperature
///     with coefficient <c>beta</c>:
///
///         u(x) = (g beta / (12 nu)) (2 x^3 - 3 x^2 + x) * width^2 * (TW - TC)
///
///     with <c>x</c> the wall-normal position normalised by the gap, from 0 at the hot wall to 1 at
///     the cold wall. The profile is odd about <c>x = 1/2</c> and vanishes at both walls.
/// </summary>
public static class NaturalConvectionSlot
{
    /// <summary>The wall-normal coordinate of the profile's peak, 1/2 - 1/(2 sqrt 3).</summary>
    public static readonly double PeakXi = (3.0 - Math.Sqrt(3.0)) / 6.0;

    /// <summary>The profile's amplitude, <c>(g beta (TW - TC) width^2) / nu</c>.</summary>
    public static double Amplitude(double gravity, double beta, double deltaT, double width, double nu)
    {
        // Both are negated comparisons so that NaN, zero and negative values are rejected. nu is a
        // divisor.
        if (!(width > 0)) throw new ArgumentOutOfRangeException(nameof(width));
        if (!(nu > 0)) throw new ArgumentOutOfRangeException(nameof(nu));
        // deltaT and gravity are not range-checked, so a negative deltaT flips the sign of the
        // whole profile.
        return gravity * beta * deltaT * width * width / nu;
    }

    /// <summary>The streamwise velocity at normalised wall-normal position <paramref name="xi" /> in [0, 1].</summary>
    public static double Velocity(double xi, double amplitude)
    {
        // The cubic is zero at xi = 0, 1/2 and 1. Example: at xi = 1/4 it is 3/32, so u is
        // amplitude / 128.
        return amplitude / 12.0 * (2.0 * xi * xi * xi - 3.0 * xi * xi + xi);
    }

    /// <summary>The profile's largest magnitude over the gap, <c>amplitude / (72 sqrt 3)</c>.</summary>
    public static double PeakVelocity(double amplitude)
    {
        // This equals Velocity(PeakXi, amplitude). At PeakXi the cubic is sqrt 3 / 18, about
        // 0.0962, and dividing by 12 gives amplitude / (72 sqrt 3).
        return amplitude / (72.0 * Math.Sqrt(3.0));
    }

    /// <summary>Temperature across the gap, linear from hot at x=0 to cold at x=1.</summary>
    public static double Temperature(double xi, double hot, double cold)
    {
        return hot - (hot - cold) * xi;
    }

    /// <summary>The Rayleigh number this flow is solved at, <c>g beta (TW - TC) width^3 / (nu alpha)</c>.</summary>
    public static double Rayleigh(double gravity, double beta, double deltaT, double width, double nu,
        double alpha)
    {
        // Shares g beta deltaT width^2 / nu with Amplitude, so Rayleigh = Amplitude times width /
        // alpha.
        return gravity * beta * deltaT * width * width * width / (nu * alpha);
    }
}
