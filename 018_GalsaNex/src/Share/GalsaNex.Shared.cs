/*
 * Converts between WGS-84 latitude/longitude and UTM easting/northing. Zone picks a zone number,
 * including the Norway and Svalbard exceptions, and Epsg and CentralMeridian derive a code and a
 * meridian from that number. Forward and Inverse take the same zone and hemisphere flag, so a
 * round trip with matching arguments returns to the input point. Both directions scale by the
 * shared RectifyingRadius and sum six terms of the Alpha or Beta series. Those values are computed
 * once from N when the type initializes.
 */
using System;

namespace GalsaNex.Share;

/// <summary>
/// 轴对齐 WGS-84 横轴墨卡托(TM),对应官方 EPSG GP 公式（截断级数）。
/// 带号: zone = floor((lon+180)/6)+1，挪威/斯瓦尔巴的特例带号。
/// </summary>
public static class Utm
{
    // WGS-84 椭球
    private const double A = 6378137.0;
    private const double F = 1.0 / 298.257223563;
    /// <summary>
    /// N is the third flattening. Static initializers run in textual order, so N and E must stay
    /// above RectifyingRadius, Alpha and Beta, which read them.
    /// </summary>
    private static readonly double N = F / (2 - F);
    private static readonly double E = Math.Sqrt(F * (2 - F));

    // 投影尺度与带宽常数
    private const double K0 = 0.9996;
    private const double FalseEasting = 500000.0;
    /// <summary>
    /// Added to the northing only for southern-hemisphere points, so the equator reads 0 in the
    /// north and 10,000,000 in the south.
    /// </summary>
    private const double FalseNorthingSouth = 10000000.0;

    /// <summary>纬度/经度(度) → 自动带号（含挪威、斯瓦尔巴特例）。</summary>
    public static int Zone(double lat, double lon)
    {
        // 归一到 [-180,180)
        var l = ((lon + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        // Example: lon 13.4 gives 193.4/6 = 32.23, floor 32, zone 33. Lon 180 first wraps to -180
        // and gives zone 1.
        int z = (int)Math.Floor((l + 180.0) / 6.0) + 1;
        // Keeps the zone within 1..60 at the eastern edge.
        if (z > 60) z = 60;

        // 挪威特例：56–64N、3–12E → 32；斯瓦尔巴 72–84N
        if (lat >= 56 && lat < 64 && l >= 3 && l < 12) return 32;
        if (lat >= 72 && lat < 84)
        {
            // In this band Svalbard uses only zones 31, 33, 35 and 37, with widened widths.
            // Longitudes outside 0–42 fall through to the regular zone.
            if (l >= 0 && l < 9) return 31;
            if (l >= 9 && l < 21) return 33;
            if (l >= 21 && l < 33) return 35;
            if (l >= 33 && l < 42) return 37;
        }
        return z;
    }

    /// <summary>WGS84 UTM EPSG 码：北半球 326xx，南半球 327xx。</summary>
    public static int Epsg(int zone, bool north) => (north ? 32600 : 32700) + zone;

    /// <summary>该带中央子午线（度）。</summary>
    public static double CentralMeridian(int zone) => zone * 6.0 - 183.0;

    /// <summary>
    /// 正向: 纬度/经度(度) → (东, 北)。zone 为计算带号, north 表示该点所属半球
    /// （南半球叠加虚北 10000000）。
    /// </summary>
    public static (double E, double N) Forward(double lat, double lon, int zone, bool north)
    {
        double phi = lat * Math.PI / 180.0;
        // Longitude offset from the zone's meridian, in radians. The IEEE remainder wraps it, so a
        // longitude given 360 degrees off still lands near the meridian.
        double dlam = (lon - CentralMeridian(zone)) * Math.PI / 180.0;
        // 折算到 [-pi, pi]
        dlam = Math.IEEERemainder(dlam, 2 * Math.PI);

        double t = Math.Sin(phi);
        // atanh(sin phi) minus E·atanh(E·sin phi), passed through sinh, gives the tangent of the
        // conformal latitude.
        double tAtanh = Atanh(t);
        double eTermino = E * Atanh(E * t);
        double sinh = Math.Sinh(tAtanh - eTermino);
        // u and v are the spherical transverse Mercator coordinates, which the six Alpha terms
        // then correct for the ellipsoid.
        double u = Math.Atan2(sinh, Math.Cos(dlam));
        double v = Atanh(Math.Sin(dlam) / Math.Sqrt(1 + sinh * sinh));

        double sumU = u;
        double sumV = v;
        for (int j = 1; j <= 6; j++)
        {
            sumU += Alpha[j - 1] * Math.Sin(2 * j * u) * Math.Cosh(2 * j * v);
            sumV += Alpha[j - 1] * Math.Cos(2 * j * u) * Math.Sinh(2 * j * v);
        }

        double easting = FalseEasting + K0 * RectifyingRadius * sumV;
        double northing = K0 * RectifyingRadius * sumU + (north ? 0.0 : FalseNorthingSouth);
        return (easting, northing);
    }

    /// <summary>
    /// 反向: (东, 北) → 纬度/经度(度)。zone 为计算带号, north 为该带点所属半球。
    /// </summary>
    public static (double Lat, double Lon) Inverse(double easting, double northing, int zone, bool north)
    {
        // Removes the false northing and false easting and divides by K0 times the rectifying
        // radius, so the Beta series works on dimensionless xi and eta.
        double xi = (northing - (north ? 0.0 : FalseNorthingSouth)) / (K0 * RectifyingRadius);
        double eta = (easting - FalseEasting) / (K0 * RectifyingRadius);

        double sumU = xi;
        double sumV = eta;
        for (int j = 1; j <= 6; j++)
        {
            sumU -= Beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
            sumV -= Beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
        }

        double sinhU = Math.Sinh(sumV);
        double cosU = Math.Cos(sumU);
        // 相对中央子午线的经差
        double dlam = Math.Atan2(sinhU, cosU);
        double invCos = Math.Sin(sumU) / Math.Sqrt(sinhU * sinhU + cosU * cosU);

        // Newton iteration for tau = tan(phi), starting from the conformal tangent. It stops when
        // a step falls below 1e-14 or after 8 rounds, and either way it keeps the last estimate.
        double tau = invCos; // T0
        // 迭代求 tau = tan(phi)（文档初值，NR 法收敛到 1e-14）
        for (int ii = 0; ii < 8; ii++)
        {
            double eTau = Math.Sinh(E * Atanh(E * tau / Math.Sqrt(1 + tau * tau)));
            double tau1 = tau * Math.Sqrt(1 + eTau * eTau) - eTau * Math.Sqrt(1 + tau * tau);
            double dTau = (invCos - tau1) / Math.Sqrt(1 + tau1 * tau1)
                          * (1 + (1 - E * E) * tau * tau)
                          / ((1 - E * E) * Math.Sqrt(1 + tau * tau));
            tau += dTau;
            if (Math.Abs(dTau) < 1e-14) break;
        }

        double lat = Math.Atan(tau) * 180.0 / Math.PI;
        // Longitude is the meridian plus the offset and is not wrapped. For zone 33, an offset of
        // 2 degrees gives 15 + 2 = 17.
        double lon = CentralMeridian(zone) + (dlam * 180.0 / Math.PI);
        return (lat, lon);
    }

    // ── tables ──────────────────────────────────────────────────
    /// <summary>Rectifying radius A in metres. 6378137/(1+N) * (1 + N²/4 + N⁴/64 + N⁶/256).</summary>
    private static readonly double RectifyingRadius =
        6378137.0 / (1 + N) * (1 + Math.Pow(N, 2) / 4 + Math.Pow(N, 4) / 64 + Math.Pow(N, 6) / 256);

    private static readonly double[] Alpha = {
        N/2 - 2.0/3*N*N + 5.0/16*Math.Pow(N,3) + 41.0/180*Math.Pow(N,4)
            - 127.0/288*Math.Pow(N,5) + 7891.0/37800*Math.Pow(N,6),
        13.0/48*N*N - 3.0/5*Math.Pow(N,3) + 557.0/1440*Math.Pow(N,4)
            + 281.0/630*Math.Pow(N,5) - 1983433.0/1935360*Math.Pow(N,6),
        61.0/240*Math.Pow(N,3) - 103.0/140*Math.Pow(N,4)
            + 15061.0/26880*Math.Pow(N,5) + 167603.0/181440*Math.Pow(N,6),
        49561.0/161280*Math.Pow(N,4) - 179.0/168*Math.Pow(N,5)
            + 6601661.0/7257600*Math.Pow(N,6),
        34729.0/80640*Math.Pow(N,5) - 3418889.0/1995840*Math.Pow(N,6),
        212378941.0/319334400*Math.Pow(N,6),
    };

    private static readonly double[] Beta = {
        N/2 - 2.0/3*N*N + 37.0/96*Math.Pow(N,3) - 1.0/360*Math.Pow(N,4)
            - 81.0/512*Math.Pow(N,5) + 96199.0/604800*Math.Pow(N,6),
        1.0/48*N*N + 1.0/15*Math.Pow(N,3) - 437.0/1440*Math.Pow(N,4)
            + 46.0/105*Math.Pow(N,5) - 1118711.0/3870720*Math.Pow(N,6),
        17.0/480*Math.Pow(N,3) - 37.0/840*Math.Pow(N,4)
            - 209.0/4480*Math.Pow(N,5) + 5569.0/90720*Math.Pow(N,6),
        4397.0/161280*Math.Pow(N,4) - 11.0/504*Math.Pow(N,5)
            - 830251.0/7257600*Math.Pow(N,6),
        4583.0/161280*Math.Pow(N,5) - 108847.0/3991680*Math.Pow(N,6),
        20648693.0/638668800*Math.Pow(N,6),
    };

    /// <summary>
    /// Computed through the log identity. It gives ±infinity at x = ±1 and NaN for |x| &gt; 1.
    /// </summary>
    private static double Atanh(double x) => 0.5 * Math.Log((1 + x) / (1 - x));
}
