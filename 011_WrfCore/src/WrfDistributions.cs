namespace Wrf.Core;

/// <summary>Where the WRF and WPS distributions sit when none is given, per engine.</summary>
public static class WrfNativeDistribution
{
    /// <summary>The Windows (WRF-CMake) build, unpacked under the WRF root.</summary>
    public static readonly string NativeWrfDir = Path.Combine(WrfPaths.Root, "dist", "WRF");
    public static readonly string NativeWpsDir = Path.Combine(WrfPaths.Root, "dist", "WPS");

    /// <summary>The Linux build inside the WSL distribution, under its user's home.</summary>
    public const string WslWrfDir = "$HOME/GalreDor/WRF/dist/WRF";
    public const string WslWpsDir = "$HOME/GalreDor/WRF/dist/WPS";

    /// <summary>
    /// Empty folders default by engine. On a container an empty folder stays empty: the image carries its
    /// own distributions, and a folder given is mounted over them.
    /// </summary>
    public static (string Wrf, string Wps) DefaultDistributionsFor(WrfEngineKind kind, string wrf, string wps)
    {
        if (kind == WrfEngineKind.Container) return (wrf, wps);
        var native = kind == WrfEngineKind.NativeWindows;
        return (string.IsNullOrWhiteSpace(wrf) ? (native ? NativeWrfDir : WslWrfDir) : wrf,
                string.IsNullOrWhiteSpace(wps) ? (native ? NativeWpsDir : WslWpsDir) : wps);
    }
}

/// <summary>The NCAR Research Data Archive datasets that drive WRF, and the account token they need.</summary>
public static class RdaCatalog
{
    public static IReadOnlyList<(string Code, string Label, string Path)> Datasets { get; } = new[]
    {
        ("ds084.1", "NCEP GFS 0.25 degree global forecasts, historical archive (2015-)", "datasets/ds084.1/"),
        ("ds083.3", "NCEP GDAS/FNL 0.25 degree global analyses (2015-)", "datasets/ds083.3/"),
        ("ds083.2", "NCEP FNL 1 degree global analyses (1999-)", "datasets/ds083.2/"),
    };

    /// <summary>The ungrib table for a dataset: all three are NCEP GFS-family GRIB2.</summary>
    public static string VtableFor(string code) => NomadsGfsClient.Vtable;

    /// <summary>
    /// The token named by <paramref name="reference"/>: the contents of the file at that path, or the
    /// value of the environment variable of that name. Null when it names neither; a literal is never
    /// taken for the value itself.
    /// </summary>
    public static string? ResolveSecret(string? reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return null;
        var trimmed = reference.Trim();
        if (File.Exists(trimmed)) return File.ReadAllText(trimmed).Trim() is { Length: > 0 } text ? text : null;
        return Environment.GetEnvironmentVariable(trimmed) is { Length: > 0 } value ? value : null;
    }
}

/// <summary>The ungrib variable tables a WPS distribution ships (ungrib/Variable_Tables).</summary>
public static class WrfVtables
{
    public static IReadOnlyList<string> All { get; } = new[]
    {
        "Vtable.GFS", "Vtable.GFS_OZONE", "Vtable.GFSENS", "Vtable.CFSR", "Vtable.CFSR_mean", "Vtable.NAM",
        "Vtable.NARR", "Vtable.NNRP", "Vtable.NCEP2", "Vtable.RAP.pressure.ncep", "Vtable.RAP.hybrid.ncep",
        "Vtable.raphrrr", "Vtable.ECMWF", "Vtable.ECMWF_sigma", "Vtable.ERA-interim.pl", "Vtable.ERA-interim.ml",
        "Vtable.ICONp", "Vtable.ICONm", "Vtable.UKMO_LANDSEA", "Vtable.UKMO_ml", "Vtable.UKMO_no_heights",
        "Vtable.JMAGSM", "Vtable.GSM", "Vtable.NAVY", "Vtable.NOGAPS", "Vtable.NOGAPS_needs_GFS_soil",
        "Vtable.GFDL", "Vtable.GODAS", "Vtable.SREF", "Vtable.TCRP", "Vtable.AWIP", "Vtable.AFWAp",
    };
}
