using Wrf.Core;

namespace Palm.Core;

/// <summary>
/// The geostrophic wind, the Coriolis parameter and the boundary conditions of a run.
/// The wind components are taken from the settings' wind speed and direction.
/// </summary>
public sealed class PalmAtmosphere
{
    public const double EarthAngularVelocity = 7.29212e-5; // rad/s

    public PalmAtmosphere(PalmDomain domain, PalmSettings settings,
                          PalmBoundaryConditions? boundaries = null)
    {
        if (domain is null) throw new ArgumentNullException(nameof(domain));
        if (settings is null) throw new ArgumentNullException(nameof(settings));

        Boundaries = boundaries ?? PalmBoundaryConditions.Default;
        // The direction is where the wind blows from, so the components point the opposite way.
        // Wind from 270° (west) gives ug = +speed and vg ≈ 0.
        var direction = settings.WindDirection * Math.PI / 180.0;
        Ug = -settings.WindSpeed * Math.Sin(direction);
        Vg = -settings.WindSpeed * Math.Cos(direction);
        // Speed is copied from the settings rather than computed as the length of (ug, vg); the
        // two agree because sin² + cos² = 1.
        Speed = settings.WindSpeed;
        DirectionDegrees = settings.WindDirection;
        // The origin latitude is used for the whole domain, so f is the same value everywhere in
        // the domain.
        Latitude = domain.OriginLatitude;

        // f = 2Ω sin(latitude), with the latitude of the domain's origin.
        Coriolis = 2.0 * EarthAngularVelocity * Math.Sin(Latitude * Math.PI / 180.0);
    }

    public PalmBoundaryConditions Boundaries { get; }

    /// <summary>Geostrophic wind, u (positive toward the east).</summary>
    public double Ug { get; }

    /// <summary>Geostrophic wind, v.</summary>
    public double Vg { get; }

    /// <summary>Wind strength, the magnitude of (u, v).</summary>
    public double Speed { get; }

    /// <summary>Direction the wind blows <i>from</i>, in degrees (WRF convention).</summary>
    public double DirectionDegrees { get; }

    /// <summary>Latitude of the run, the domain's origin latitude.</summary>
    public double Latitude { get; }

    /// <summary><c>f</c> at <see cref="Latitude"/>, in 1/s.</summary>
    public double Coriolis { get; }

    /// <summary>The geostrophic wind is constant with height.</summary>
    public bool ConstantWithHeight => true;

    public IReadOnlyList<string> Summary() =>
    [
        FormattableString.Invariant($"geostrophic wind {Speed:0.##} m/s from {DirectionDegrees:0}° → ug {Ug:0.###}, vg {Vg:0.###} m/s, constant with height"),
        FormattableString.Invariant($"Coriolis f = {Coriolis:0.####e+0} 1/s at {Latitude:0.####}° (from the driver's origin_lat) — the near-surface wind turns out of the geostrophic direction as the boundary layer develops"),
        Boundaries.IsCyclic
            ? "cyclic laterals: no inflow face — the boundary layer is grown by the model over its own surface"
            : "non-cyclic laterals: inflow is prescribed on a face",
    ];
}

/// <summary>
/// One face of the simulated domain as a reader sees it: the boundary condition family
/// it carries, a short label and the lines describing it.
/// </summary>
/// <param name="Face">Which face of the domain this describes.</param>
/// <param name="Kind">
/// The condition family: <c>cyclic</c>, <c>dirichlet</c> (a held value),
/// <c>neumann</c> (a held flux) or <c>surface</c>.
/// </param>
/// <param name="Label">Short chip label, e.g. <c>"W · cyclic"</c>.</param>
/// <param name="Lines">Human lines: which quantity and what holds it.</param>
public sealed record PalmFaceBoundary(
    PalmFace Face,
    string Kind,
    string Label,
    IReadOnlyList<string> Lines);
