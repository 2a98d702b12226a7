using System.Numerics;
using GalsaNex;
using MathNet.Numerics.IntegralTransforms;

namespace Radiance
{
    /// <summary>
    /// A layered construction for the SurfaceTemp admittance solve: layers listed from the
    /// outside face inwards, the inside and outside surface resistances (m2K/W) and the outside
    /// face's short-wave absorptivity. An inside resistance of zero holds the inner face at the
    /// inside temperature (deep ground).
    /// </summary>
    public sealed class SurfaceTempAssembly
    {
        public SurfaceTempAssembly(string name, IReadOnlyList<SurfaceTempLayer> layers,
            double rSi, double rSo, double absorptivity)
        {
            Name = name;
            Layers = layers;
            RSi = rSi;
            RSo = rSo;
            Absorptivity = absorptivity;
        }

        public string Name { get; }
        public IReadOnlyList<SurfaceTempLayer> Layers { get; }
        public double RSi { get; }
        public double RSo { get; }
        public double Absorptivity { get; }

        public override string ToString() => $"{Name} ({Layers.Count} layers, α {Absorptivity:0.##})";
    }

    /// <summary>The predefined assemblies the SurfaceTemp Material component offers (layer
    /// properties after CIBSE Guide A).</summary>
    public static class SurfaceTempMaterialLibrary
    {
        static SurfaceTempLayer L(string name, double t, double k, double rho, double c) => new(t, k, rho, c, name);

        static readonly SurfaceTempAssembly[] Assemblies =
        {
            new("concrete_ground", new[]
            {
                L("Concrete", 0.15, 1.13, 2000, 1000),
                L("Sand and gravel", 0.20, 2.00, 2240, 840),
                L("Clay soil", 1.00, 1.50, 1500, 1200),
            }, 0.0, 0.04, 0.65),
            new("brick_ground", new[]
            {
                L("Brick paver", 0.10, 0.77, 1700, 1000),
                L("Sand bedding", 0.05, 0.70, 1600, 800),
                L("Clay soil", 1.00, 1.50, 1500, 1200),
            }, 0.0, 0.04, 0.70),
            new("grass_ground", new[]
            {
                L("Topsoil", 0.30, 0.52, 1300, 1650),
                L("Clay soil", 1.00, 1.50, 1500, 1200),
            }, 0.0, 0.04, 0.78),
            new("brick_wall", new[]
            {
                L("Brick outer leaf", 0.105, 0.77, 1700, 1000),
                L("Mineral wool", 0.10, 0.035, 25, 1030),
                L("Concrete block", 0.10, 0.51, 1400, 1000),
                L("Plaster", 0.013, 0.50, 1300, 1000),
            }, 0.13, 0.04, 0.70),
            new("concrete_roof", new[]
            {
                L("Asphalt", 0.02, 0.50, 1700, 1000),
                L("Polyurethane board", 0.10, 0.025, 30, 1400),
                L("Concrete deck", 0.20, 1.13, 2000, 1000),
            }, 0.10, 0.04, 0.90),
        };

        /// <summary>Assembly keys, in dropdown order.</summary>
        public static IReadOnlyList<string> Names { get; } = Assemblies.Select(a => a.Name).ToArray();

        /// <summary>The assembly of that key (case-insensitive).</summary>
        public static SurfaceTempAssembly Get(string name)
            => Assemblies.FirstOrDefault(a => string.Equals(a.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))
               ?? throw new ArgumentException($"Unknown SurfaceTemp material '{name}'. Known: {string.Join(", ", Names)}.", nameof(name));
    }

    /// <summary>Sol-air temperature, sky temperature and the geometry of an exposed surface.</summary>
    public static class SurfaceTempSolar
    {
        const double StefanBoltzmann = 5.670374419e-8;

        /// <summary>
        /// Sky temperature (°C) from the horizontal infrared radiation (W/m2): the black-body
        /// temperature whose emission equals the long-wave a surface of that emissivity absorbs
        /// from the sky.
        /// </summary>
        public static double[] SkyTemperatureC(IReadOnlyList<double> horizontalInfrared, double emissivity)
        {
            var t = new double[horizontalInfrared.Count];
            for (int h = 0; h < t.Length; h++)
                t[h] = Math.Pow(Math.Max(0, emissivity * horizontalInfrared[h]) / StefanBoltzmann, 0.25) - 273.15;
            return t;
        }

        /// <summary>Share of the sky vault an unobstructed surface of that tilt (degrees) sees.</summary>
        public static double IdealSkyViewFactor(double tilt) => (1 + Math.Cos(tilt * Math.PI / 180)) / 2;

        /// <summary>
        /// Sol-air temperature per hour: air and radiant environment weighted by the convective
        /// and radiative coefficients, plus the absorbed irradiance.
        /// </summary>
        public static double[] SolAirTemperature(IReadOnlyList<double> airTemperature,
            IReadOnlyList<double> radiantTemperature, IReadOnlyList<double> irradiance,
            double absorptivity, IReadOnlyList<double> hConvective, double hRadiative)
        {
            var t = new double[airTemperature.Count];
            for (int h = 0; h < t.Length; h++)
            {
                double hc = hConvective[h];
                t[h] = (hc * airTemperature[h] + hRadiative * radiantTemperature[h] + absorptivity * irradiance[h])
                       / (hc + hRadiative);
            }
            return t;
        }

        /// <summary>Tilt from the horizontal (0 faces up) and azimuth clockwise from north (+Y) of
        /// a surface normal, in degrees.</summary>
        public static (double Tilt, double Azimuth) TiltAzimuthFromNormal(Vec3 normal)
        {
            double len = normal.Length;
            if (len <= 0) return (0, 0);
            double tilt = Math.Acos(Math.Clamp(normal.Z / len, -1, 1)) * 180 / Math.PI;
            double horizontal = Math.Sqrt(normal.X * normal.X + normal.Y * normal.Y);
            double azimuth = horizontal / len < 1e-9 ? 0 : Math.Atan2(normal.X, normal.Y) * 180 / Math.PI;
            return (tilt, azimuth < 0 ? azimuth + 360 : azimuth);
        }
    }

    /// <summary>Outside convective coefficient from the wind speed (ISO 6946: 4 + 4 v).</summary>
    public static class SurfaceTempConvection
    {
        public static double[] HConvective(IReadOnlyList<double> windSpeed)
        {
            var hc = new double[windSpeed.Count];
            for (int h = 0; h < hc.Length; h++)
                hc[h] = 4 + 4 * Math.Max(0, double.IsFinite(windSpeed[h]) ? windSpeed[h] : 0);
            return hc;
        }
    }

    /// <summary>Irradiance on a tilted surface: beam by the incidence angle, sky diffuse and
    /// ground-reflected light isotropic.</summary>
    public static class SurfaceTempIrradiance
    {
        public static double SkyDiffuseFactor(double tilt) => (1 + Math.Cos(tilt * Math.PI / 180)) / 2;

        public static double GroundDiffuseFactor(double tilt, double groundAlbedo)
            => groundAlbedo * (1 - Math.Cos(tilt * Math.PI / 180)) / 2;

        public static double[] TransposeDirect(double tilt, double azimuth,
            IReadOnlyList<double> solarZenith, IReadOnlyList<double> solarAzimuth, IReadOnlyList<double> directNormal)
        {
            double b = tilt * Math.PI / 180, g = azimuth * Math.PI / 180;
            var direct = new double[solarZenith.Count];
            for (int h = 0; h < direct.Length; h++)
            {
                if (solarZenith[h] >= 90) continue;
                double z = solarZenith[h] * Math.PI / 180, a = solarAzimuth[h] * Math.PI / 180;
                double cosIncidence = Math.Cos(z) * Math.Cos(b) + Math.Sin(z) * Math.Sin(b) * Math.Cos(a - g);
                direct[h] = Math.Max(0, directNormal[h]) * Math.Max(0, cosIncidence);
            }
            return direct;
        }

        public static (double[] Direct, double[] SkyDiffuse, double[] GroundDiffuse) Transpose(
            double tilt, double azimuth, IReadOnlyList<double> solarZenith, IReadOnlyList<double> solarAzimuth,
            IReadOnlyList<double> directNormal, IReadOnlyList<double> globalHorizontal,
            IReadOnlyList<double> diffuseHorizontal, double groundAlbedo)
        {
            var direct = TransposeDirect(tilt, azimuth, solarZenith, solarAzimuth, directNormal);
            double sky = SkyDiffuseFactor(tilt), ground = GroundDiffuseFactor(tilt, groundAlbedo);
            var skyDiffuse = new double[direct.Length];
            var groundDiffuse = new double[direct.Length];
            for (int h = 0; h < direct.Length; h++)
            {
                skyDiffuse[h] = sky * Math.Max(0, diffuseHorizontal[h]);
                groundDiffuse[h] = ground * Math.Max(0, globalHorizontal[h]);
            }
            return (direct, skyDiffuse, groundDiffuse);
        }
    }

    /// <summary>
    /// Frequency-domain admittance solve: the sol-air series is taken as one period of a
    /// periodic year, each harmonic passes through the layers' transmission matrices, and the
    /// outside face temperature comes back by the inverse transform. No warm-up is needed.
    /// </summary>
    public static class SurfaceTempAdmittanceSolver
    {
        public static double[] SolveSurfaceTemperature(IReadOnlyList<double> solAir,
            SurfaceTempAssembly assembly, double tInternal)
        {
            int n = solAir.Count;
            if (n == 0) return Array.Empty<double>();
            double rSo = assembly.RSo, rSi = assembly.RSi;

            var spectrum = new Complex[n];
            for (int h = 0; h < n; h++) spectrum[h] = solAir[h];
            Fourier.Forward(spectrum, FourierOptions.NoScaling);

            // Mean: steady conduction through the series resistance.
            double rLayers = assembly.Layers.Sum(l => l.Conductivity > 0 ? l.Thickness / l.Conductivity : 0);
            double mean = spectrum[0].Real / n;
            double q = (mean - tInternal) / (rSo + rLayers + rSi);
            spectrum[0] = (mean - rSo * q) * n;

            for (int k = 1; k <= n / 2; k++)
            {
                double omega = 2 * Math.PI * k / (n * 3600.0);
                Complex gain = OutsideFaceGain(assembly, omega, rSo, rSi);
                spectrum[k] *= gain;
                if (n - k != k) spectrum[n - k] *= Complex.Conjugate(gain);
            }
            Fourier.Inverse(spectrum, FourierOptions.NoScaling);
            var t = new double[n];
            for (int h = 0; h < n; h++) t[h] = spectrum[h].Real / n;
            return t;
        }

        /// <summary>
        /// Outside face over sol-air amplitude at one angular frequency, with the inside held at
        /// its mean: [T_o, q_o] = M [T_i, q_i], q_i = T_i / RSi, T_sa = T_o + RSo q_o.
        /// </summary>
        static Complex OutsideFaceGain(SurfaceTempAssembly assembly, double omega, double rSo, double rSi)
        {
            Complex a = 1, b = 0, c = 0, d = 1;
            foreach (var layer in assembly.Layers)
            {
                if (layer.Conductivity <= 0 || layer.Thickness <= 0) continue;
                Complex la, lb, lc, ld;
                double capacity = layer.Density * layer.SpecificHeat;
                if (capacity <= 0)
                {
                    la = 1; lb = layer.Thickness / layer.Conductivity; lc = 0; ld = 1;
                }
                else
                {
                    Complex k = Complex.Sqrt(new Complex(0, omega * capacity / layer.Conductivity));
                    Complex kd = k * layer.Thickness;
                    la = Complex.Cosh(kd); ld = la;
                    lb = Complex.Sinh(kd) / (layer.Conductivity * k);
                    lc = layer.Conductivity * k * Complex.Sinh(kd);
                }
                (a, b, c, d) = (a * la + b * lc, a * lb + b * ld, c * la + d * lc, c * lb + d * ld);
            }
            // Multiplied through by RSi, so an inner face held at the inside temperature (RSi 0)
            // stays finite.
            Complex face = a * rSi + b;
            Complex flux = c * rSi + d;
            return face / (face + rSo * flux);
        }
    }
}
