using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using MathNet.Numerics.RootFinding;

namespace Radiance.PetHoeppe;

/// <summary>
/// Defines a calculator for the Physiological Equivalent Temperature (PET) using the Hoeppe-Lenzholzer model.
/// </summary>
/// <remarks>
/// The implementation is based on the method described in Lenzholzer & Koh (2010), which itself builds
/// upon the work of Hoeppe (1999) and Gagge et al. (1986).
/// </remarks>
public class PETCalculator
{
    private readonly Person _person;
    private readonly Environment _env;
    private readonly Clothing _clothing;
    private readonly double _vaporPressure;
    private readonly double _bodySurfaceArea;
    private readonly double _baseMetabolism;
    private readonly double _feff;
    private readonly double _effectiveRadiationArea;
    private readonly ModeConstants _actualMode;
    private readonly ModeConstants _referenceMode;

    // Constants from Lenzholzer & Koh (2010)
    private const double CoreTemperatureSetPoint = 36.6;
    private const double SkinTemperatureSetPoint = 34.0;
    private const double BodyTemperatureSetPoint = 36.34;

    // Recommended range for PET from the survey's span.
    public const double PetSpanMin = -40.0;
    public const double PetSpanMax = 60.0;

    /// <summary>
    /// Represents the three-node system balances.
    /// </summary>
    private readonly record struct SystemBalance(double CoreBalance, double SkinBalance, double ClothingBalance, double ScalarBalance, double Radiation, double Convection, double Evaporation, double SkinWettedness);
    private readonly record struct ModeConstants(double Facl, double AClo, double Hc, double He, double DVent, double Vpa, double HTcl, double HEDiff, double FEcl, double REcl);

    /// <summary>
    /// A stable initial guess (a "cold start") for the iterative temperature solver.
    /// This is used for regular PET calculations where no prior, adjacent solution is available.
    /// The system is solved for three temperature nodes: Core, Skin, and Clothing.
    /// </summary>
    public static readonly (double Tcr, double Tsk, double Tcl) ColdStartGuess = (38.0, 40.0, 40.0);

    /// <summary>
    /// Initializes a new instance of the <see cref="PETCalculator"/> class.
    /// </summary>
    /// <param name="person">The physical parameters of the individual.</param>
    /// <param name="environment">The environmental parameters of the physical context.</param>
    /// <param name="clothing">The clothing worn by the <paramref name="person"/>.</param>
    public PETCalculator(Person person, Environment environment, Clothing clothing)
    {
        _person = person;
        _env = environment;
        _clothing = clothing;
        // DuBois body surface area. For example, 75 kg and 1.80 m give 0.203 × 6.26 × 1.531 ≈ 1.95
        // m².
        _bodySurfaceArea = 0.203 * Math.Pow(_person.WeightKg, 0.425) * Math.Pow(_person.HeightM, 0.725);

        // Convert relative humidity from % to hPa using the Magnus-Tetens formula for saturation vapor pressure.
        // This value is constant for the lifetime of the calculator instance.
        _vaporPressure = (_env.RelativeHumidityPercent / 100.0) * 6.105 * Math.Exp(17.27 * _env.AirTemperatureC / (237.7 + _env.AirTemperatureC));

        // Use the Schofield 1985 equation for metabolic rate.
        double MaleBMR = 3.45 * Math.Pow(_person.WeightKg, 0.75) * (1.0 + 0.004 * (30.0 - _person.Age) + 0.01 * ((_person.HeightM * 100.0) / Math.Pow(_person.WeightKg, 1.0 / 3.0) - 43.4));
        double FemaleBMR = 3.19 * Math.Pow(_person.WeightKg, 0.75) * (1.0 + 0.004 * (30.0 - _person.Age) + 0.018 * ((_person.HeightM * 100.0) / Math.Pow(_person.WeightKg, 1.0 / 3.0) - 42.1));
        // Any value other than Male, including Average, takes the female formula.
        _baseMetabolism = _person.Sex == Sex.Male ? MaleBMR : FemaleBMR;

        // The effective radiation area (f_eff) depends on the body posture (Lenzholzer & Koh, 2010, Eq. 6).
        _feff = _person.Position == BodyPosition.Sitting ? 0.696 : 0.725;
        // f_eff is 0.696 sitting and 0.725 otherwise. Crouching therefore shares the standing
        // value here, although convection treats it separately.
        _effectiveRadiationArea = _bodySurfaceArea * _feff;

        // Pre-compute all environment and clothing dependent constants for both the actual and reference modes.
        _actualMode = ComputeModeConstants(_clothing.InsulationClo, _env.WindSpeedMs, _person.MetabolicRateW, _vaporPressure);
        // The reference person is fixed at 0.9 clo, 0.1 m/s wind, 80 W activity and 12 hPa vapour
        // pressure. PET is the air temperature at which this person reaches the same node
        // temperatures as in the actual conditions.
        _referenceMode = ComputeModeConstants(0.9, 0.1, 80.0, 12.0);
    }

    /// <summary>
    /// Pre-calculates all constants that are dependent on the environment and clothing for a given mode (actual or reference).
    /// These constants can then be reused in the main calculation loop, improving performance.
    /// </summary>
    private ModeConstants ComputeModeConstants(double icl, double v, double activity, double vpa)
    {
        double As = _bodySurfaceArea;

        // Clothing permeation efficiency (Lenzholzer & Koh, 2010, Eq. 3)
        double fli = 1.0 + (0.31 * icl);

        // Clothed fraction of the body (f_clothing) (Gagge et al., 1986)
        double facl = (173.51 * icl - 2.36 - 100.76 * Math.Pow(icl, 2) + 19.28 * Math.Pow(icl, 3)) / 100.0;
        // The cubic fit exceeds 1 at high insulation, and the clothed fraction cannot pass full
        // coverage.
        if (facl > 1.0)
        {
            facl = 1.0;
        }

        // Dry heat transport resistance of the clothed body (m2K/W) (Lenzholzer & Koh, 2010, Eq. 5)
        double RTcl = (facl * As) + (As * (fli - 1.0));

        // Convective heat transfer coefficient (W/m2K) (Lenzholzer & Koh, 2010, Eq. 4)
        double hc_base;
        if (_person.Position == BodyPosition.Standing)
        {
            hc_base = 2.67 + (6.5 * Math.Pow(v, 0.67));
        }
        else if (_person.Position == BodyPosition.Sitting)
        {
            hc_base = 2.26 + (7.42 * Math.Pow(v, 0.67));
        }
        else // Assumption: Crouching
        {
            // Crouching is the only posture whose convection depends on air pressure, scaled
            // against 1013.25 hPa.
            hc_base = 8.6 * Math.Pow(v, 0.513) * Math.Pow(_env.Pressure / PetConstants.StandardPressureHPa, 0.55);
        }

        // Metabolic heat production (W/m2K) (Lenzholzer & Koh, 2010, Happold & Lenzholzer, 2015, Hoeppe, 1999)
        double ecl = (activity + _baseMetabolism) / As;

        // Epid metabolic heat production (W/m2K) (Lenzholzer & Koh, 2010, Happold & Lenzholzer, 2015, Hoeppe, 1999)
        double Epid = ecl * 1.44E-06;

        // Clothing thermal resistance (m2K/W), 1 clo = 0.155 m2K/W
        double facl_lk = icl / 6.45;

        // Clothing area factor (Lenzholzer & Koh, 2010: cliff > 0.6) (Gagge et al., 1986)
        double faa, cliff;
        // The tiers are exclusive upward. For example, icl 1.0 at 1.80 m gives faa = 1.6/1.8 ≈
        // 0.889, and icl 0.3 falls into the 0.1 tier.
        if (icl >= 2.0)
        {
            faa = 1.0;
        }
        else if (icl > 0.6)
        {
            faa = (_person.HeightM - 0.2) / _person.HeightM;
        }
        else if (icl > 0.3)
        {
            faa = 0.5;
        }
        else if (icl > 0.0)
        {
            faa = 0.1;
        }
        else
        {
            faa = 0.0;
        }
        cliff = faa;

        // Boundary layer clothing area factor (Lenzholzer & Koh, 2010: cliff > 0.6 and icl > 0.3) (Gagge et al., 1986, Lenzholzer & Koh, 2010)
        double AClo = As * (fli - 1.0 + facl) / (6.28 * _person.HeightM * cliff);
        double InverseAsAClo = facl * As / (6.28 * _person.HeightM * cliff);

        // Heat transfer between skin and clothing; a very large value is used when there is no clothing layer.
        double numerator = AClo - InverseAsAClo;
        // With no clothing resistance, or where the two area terms cancel, the logarithmic form
        // would divide by zero. 1e6 W/K couples skin and clothing so tightly that Tcl follows Tsk.
        double HTcl = Math.Abs(numerator) < 1e-6 || facl_lk < 1e-6
            ? 1e6
            : 6.28 * _person.HeightM * cliff * numerator / (facl_lk * Math.Log(AClo / InverseAsAClo) * RTcl);

        // Evaporative heat transfer coefficient derived from the convective heat transfer coefficient
        double HEDiff = hc_base * 1.67;

        // Water vapor permeation resistance of the clothing (m2kPa/W) (Hoeppe, 1999, Happold & Lenzholzer, 2015)
        double Re = (1.0 / (fli * hc_base) + facl_lk) / 0.6345999999999999;

        // Water vapor permeation efficiency of the clothing (Lenzholzer & Koh, 2010, Equation 10) (Hoeppe, 1999, Happold & Lenzholzer, 2015)
        double fcl = 1.0 / (1.0 + 0.92 * hc_base * facl_lk);

        // The arguments are positional. ecl fills He (the heat term in the core and net balances),
        // Epid fills DVent, Re fills REcl and fcl fills FEcl. Reordering either list silently
        // swaps physical terms.
        return new ModeConstants(facl, RTcl, hc_base, ecl, Epid, vpa, HTcl, HEDiff, fcl, Re);
    }

    /// <summary>
    /// Performs the PET calculation.
    /// </summary>
    /// <returns>A <see cref="PETResult"/> containing the PET value and thermophysiological state.</returns>
    public PETResult Calculate()
    {
        // Calculate the PET variable using the current parameters
        var (resultTcr, resultTsk, resultTcl) = SolveForStableTemperatures();

        // Only Tcr is tested, so NaN in Tcr stands for a failed solve.
        if (double.IsNaN(resultTcr))
        {
            return new PETResult(double.NaN, "Solver Failed", "N/A", new Dictionary<string, double>());
        }

        // This step must follow the node solve. Bisection holds the solved Tcr, Tsk and Tcl fixed
        // and varies only the reference environment.
        double petValue = SolveForPetBisection((resultTcr, resultTsk, resultTcl));
        if (double.IsNaN(petValue))
        {
            return new PETResult(double.NaN, "Solver Failed", "N/A", new Dictionary<string, double>());
        }
        var (effectPet, categoryPet) = GetThermalCategories(petValue, _env.Climate);

        // Recalculate balances at the solved points to populate the debug dictionary
        var (CoreBalance, SkinBalance, ClothingBalance, ScalarBalance, Radiation, Convection, Evaporation, SkinWettedness) = Syst(new[] { resultTcr, resultTsk, resultTcl }, _env.AirTemperatureC, _env.MeanRadiantTemperatureC, false);

        var finalDictionary = new Dictionary<string, double>
        {
            { "Core Temperature (°C)", resultTcr },
            { "Skin Temperature (°C)", resultTsk },
            { "Clothing Temperature (°C)", resultTcl },
            { "Skin Wettedness", SkinWettedness },
            { "Heat Loss Convection (W/m²)", Convection },
            { "Heat Loss Radiation (W/m²)", Radiation },
            { "Heat Loss Evaporation (W/m²)", Evaporation }
        };

        return new PETResult(
            petValue,
            GetStressLevel(effectPet),
            categoryPet == 1 ? "Comfortable" : "Not Comfortable",
            finalDictionary);
    }

    /// <summary>
    /// Performs only the PET calculation and returns the value.
    /// </summary>
    /// <returns>The PET value.</returns>
    public double CalculatePetOnly()
    {
        // Calculate the PET variable using the current parameters
        var stableTemperatures = SolveForStableTemperatures();
        if (double.IsNaN(stableTemperatures.Tcr))
        {
            return double.NaN;
        }

        return SolveForPetBisection(stableTemperatures);
    }

    /// <summary>
    /// Calculates the PET value for a batch of environmental conditions using parallel processing.
    /// </summary>
    /// <remarks>
    /// This method is designed for efficiency when processing many data points. 
    /// It uses a <see cref="Parallel.For(int, int, Action{int})"/> loop to distribute the calculations across all available CPU cores.
    /// For each index, it creates a temporary <see cref="PETCalculator"/> instance, calculates only the PET value, 
    /// and stores it in the corresponding position in a result array. This avoids the overhead of building 
    /// and populating the detailed debug dictionary that is present in the single-point <see cref="Calculate()"/> method.
    /// </remarks>
    /// <param name="person">The physical parameters of the individual.</param>
    /// <param name="environments">The list of environmental conditions for each data point.</param>
    /// <param name="clothing">The clothing worn (assumed to be constant for the whole batch).</param>
    /// <returns>An array of PET values corresponding to the input environments.</returns>
    public static double[] CalculateBatch(Person person, IReadOnlyList<Environment> environments, Clothing clothing)
    {
        // Each slot i is written by exactly one iteration, so the array needs no locking and its
        // order matches the input. Exceptions other than NonConvergenceException still leave
        // Parallel.For wrapped in an AggregateException.
        var results = new double[environments.Count];

        // Use Parallel.For to iterate over the list in parallel.
        // This automatically partitions the range (0 to count) across available CPU cores.
        Parallel.For(0, environments.Count, i =>
        {
            // We catch exceptions per iteration to ensure that one bad data point (e.g., solver divergence)
            // does not crash the entire million-row simulation.
            try
            {
                // Instantiate a new PETCalculator for the specific environment at index i.
                // This ensures thread safety as each task has its own independent calculator instance.
                var calculator = new PETCalculator(person, environments[i], clothing);

                // Calculate only the PET value to save resources.
                // This avoids the expensive recalculation of balances and avoids creating descriptive strings per row.
                results[i] = calculator.CalculatePetOnly();
            }
            catch (MathNet.Numerics.NonConvergenceException)
            {
                // If the solver fails (e.g., for extreme physics conditions), we return NaN
                // instead of throwing. This keeps the result array fully populated.
                results[i] = double.NaN;
            }
        });

        return results;
    }

    /// <summary>
    /// Finds the stable temperature nodes (Core, Skin, Clothing) by solving the energy balance equations.
    /// This uses an array-based Broyden solver.
    /// </summary>
    private (double Tcr, double Tsk, double Tcl) SolveForStableTemperatures()
    {
        return SolveForStableTemperatures(ColdStartGuess);
    }

    /// <summary>
    /// Finds the stable temperature nodes (Core, Skin, Clothing) by solving the energy balance equations,
    /// using a provided initial guess (warm start).
    /// </summary>
    public (double Tcr, double Tsk, double Tcl) SolveForStableTemperatures((double Tcr, double Tsk, double Tcl) initialGuess)
    {
        // The initial guess is passed to the solver as an array.
        var initialGuessArray = new[] { initialGuess.Tcr, initialGuess.Tsk, initialGuess.Tcl };

        // Broyden uses an absolute accuracy of 1e-8, at most 10000 iterations and a Jacobian step
        // of 1e-4. MathNet throws NonConvergenceException on failure. Calculate lets it propagate,
        // and only CalculateBatch turns it into NaN.
        var result = MathNet.Numerics.RootFinding.Broyden.FindRoot(
            t =>
            {
                // The 't' variable in the lambda is a double[] array.
                // We pass the individual elements of the array to the Syst method.
                var SystBalances = Syst(t, _env.AirTemperatureC, _env.MeanRadiantTemperatureC, false);
                // Only the three node balances are driven to zero. The scalar balance serves the
                // PET search alone.
                return new[] { SystBalances.CoreBalance, SystBalances.SkinBalance, SystBalances.ClothingBalance };
            }, initialGuessArray, 1e-8, 10000, 1e-4);

        // Return the results as a value tuple for clean and readable handling in the calling method.
        return (result[0], result[1], result[2]);
    }

    /// <summary>
    /// Finds the PET temperature by solving the energy balance with bisection.
    /// </summary>
    /// <param name="stableTemperatures">The stable temperature nodes.</param>
    /// <returns>The calculated PET value.</returns>
    private double SolveForPetBisection((double Tcr, double Tsk, double Tcl) stableTemperatures)
    {
        // The default bracket is the full -40 to 60 °C span with tolerance 1e-8.
        return SolveForPetBisection(stableTemperatures, PetSpanMin, PetSpanMax, 1e-8);
    }

    /// <summary>
    /// Finds the PET temperature by solving the energy balance with bisection.
    /// </summary>
    /// <param name="stableTemperatures">The stable temperature nodes.</param>
    /// <param name="minTemp">The lower bracket for the iterative solver.</param>
    /// <param name="maxTemp">The upper bracket for the iterative solver.</param>
    /// <param name="tolerance">The convergence tolerance for the bisection solver.</param>
    /// <returns>The calculated PET value.</returns>
    public double SolveForPetBisection((double Tcr, double Tsk, double Tcl) stableTemperatures, double minTemp, double maxTemp, double tolerance)
    {
        var temperaturesArray = new[] { stableTemperatures.Tcr, stableTemperatures.Tsk, stableTemperatures.Tcl };
        double balanceAtMin;

        // A check for bounds
        var systMinBoudnALancesn = Syst(temperaturesArray, minTemp, minTemp, true);
        balanceAtMin = systMinBoudnALancesn.ScalarBalance;
        if (double.IsNaN(balanceAtMin))
        {
            return double.NaN;
        }

        // Check the boundaries to make sure the root can be found.
        var systMaxBounds = Syst(temperaturesArray, maxTemp, maxTemp, true);
        double balanceAtMax = systMaxBounds.ScalarBalance;
        if (double.IsNaN(balanceAtMax))
        {
            return double.NaN;
        }

        // If the signs are the same (e.g., both are positive or both are negative), a root is NOT between our bounds.
        if (Math.Sign(balanceAtMin) * Math.Sign(balanceAtMax) > 0)
        {
            // Positive infinity means no root lies inside a bracket narrower than the -40 to 60 °C
            // span, so the caller may widen it. NaN is kept for no root in the full span and for a
            // balance that could not be evaluated.
            return PetSpanMin < minTemp || PetSpanMax > maxTemp ? double.PositiveInfinity : double.NaN;
        }

        // A simple root-finding algorithm (Bisection Method).
        while (maxTemp - minTemp > tolerance)
        {
            var midpoint = (minTemp + maxTemp) / 2.0;

            // Prevent infinite loops if the tolerance is too small for the available floating-point precision.
            if (midpoint == minTemp || midpoint == maxTemp)
            {
                break;
            }

            var systMidPointSystem = Syst(temperaturesArray, midpoint, midpoint, true);
            var balanceAtMid = systMidPointSystem.ScalarBalance;

            if (double.IsNaN(balanceAtMid))
            {
                return double.NaN;
            }

            // If the product of the signs of the balances is negative, the root lies between the two temperatures.
            if (Math.Sign(balanceAtMin) * Math.Sign(balanceAtMid) < 0)
            {
                maxTemp = midpoint;
            }
            // Otherwise, the root lies in the other half of the interval.
            else
            {
                minTemp = midpoint;
                // The lower end moves here, so its balance moves with it. The sign test above then
                // always compares against the current lower bound.
                balanceAtMin = balanceAtMid;
            }
        }

        // The midpoint of the final bracket is returned, which lies within tolerance/2 of both
        // ends.
        return (minTemp + maxTemp) / 2.0;
    }

    /// <summary>
    /// Defines the system of energy balance equations for the three-node model.
    /// </summary>
    /// <param name="T">An array of temperature values [Tcr, Tsk, Tcl].</param>
    /// <param name="Ta">Ambient air temperature (°C).</param>
    /// <param name="Tmrt">Mean radiant temperature (°C).</param>
    /// <param name="isPetCalculation">True if calculating PET, which uses reference mode values.</param>
    /// <returns>The node energy balances, the net balance and the heat-loss terms.</returns>
    private SystemBalance Syst(double[] T, double Ta, double Tmrt, bool isPetCalculation)
    {
        double Tcr = T[0];
        double Tsk = T[1];
        double Tcl = T[2];

        double As = _bodySurfaceArea;
        // Reference constants apply only during the PET search. The node solve and the debug
        // balances use the actual clothing, wind and humidity.
        var constants = isPetCalculation ? _referenceMode : _actualMode;

        // --- Dry Heat Losses ---
        // Convective heat transfer (Lenzholzer & Koh, 2010, Equation 7)
        double Ta_conv = (0.47 * Ta) + 21.0;
        double Cvent = 1010.0 * (Ta - Ta_conv) * constants.DVent;

        // Evaporative heat transfer (Lenzholzer & Koh, 2010, Equations 8 & 9)
        double Pvent = 6.11 * Math.Pow(10, (7.45 * Ta_conv) / (235.0 + Ta_conv)); // (Lenzholzer & Koh, 2010, Equation 8)
        double Event = (1.50766e6 / _env.Pressure) * (constants.Vpa - Pvent) * constants.DVent; // (Lenzholzer & Koh, 2010, Equation 9)

        double Cadv = Cvent + Event; // Sensible heat loss (W/m2) (Hoeppe, 1999, Happold & Lenzholzer, 2015)

        // --- Latent Heat Loss (Sweating) ---
        double Tb = 0.1 * Tsk + 0.9 * Tcr;
        double SUDA = Suda(Tb, Tsk); // Sweat production (Lenzholzer & Koh, 2010, Equation 28)
        double Emax = (2420.0 * SUDA) / 3600.0;

        // Maximum possible evaporative heat loss (W/m2) (Lenzholzer & Koh, 2010, Pandey et al., 1987)
        double Pw_sweat = 6.105 * Math.Exp(17.27 * Tsk / (237.7 + Tsk)); // (Lenzholzer & Koh, 2010, Equation 23 with TCl -> Tsk)
        double Emax_unclothed = constants.HEDiff * constants.FEcl * (Pw_sweat - constants.Vpa);
        // Sweat evaporation cannot exceed what the skin-to-air vapour gradient allows.
        if (Emax > Emax_unclothed)
        {
            Emax = Emax_unclothed;
        }

        // When skin vapour pressure is at or below ambient, no evaporation is possible, and
        // wettedness is set to 0 instead of dividing by a non-positive value.
        double SkinWettedness = Emax_unclothed > 0
            ? Emax / Emax_unclothed
            : 0.0;
        double EResUncl = -((1.0 - SkinWettedness) * (Pw_sweat - constants.Vpa) / constants.REcl + Emax); // (Lenzholzer & Koh, 2010, Equation 23 with TCl -> Tsk)

        // --- Radiative Heat Loss ---
        double TmrtK4 = Math.Pow(Tmrt + 273.15, 4);

        // Uncovered part of the body (f_A,l)
        double Rstr = _effectiveRadiationArea * (1.0 - constants.Facl) * PetConstants.SkinEmissivity * PetConstants.StefanBoltzmann * (TmrtK4 - Math.Pow(Tsk + 273.15, 4)) / As;
        // Covered part of the body (f_eff x A_clo)
        double Rstrcl = _feff * constants.AClo * PetConstants.ClothingEmissivity * PetConstants.StefanBoltzmann * (TmrtK4 - Math.Pow(Tcl + 273.15, 4)) / As;
        double Rstra = Rstr + Rstrcl;

        // Dry convective heat transfer from skin and clothing (W/m2) (Lenzholzer & Koh, 2010, Hoeppe, 1999, Happold & Lenzholzer, 2015)
        double Convman = constants.Hc * (Ta - Tsk) * As * (1.0 - constants.Facl) / As;
        double Convma = constants.Hc * (Ta - Tcl) * constants.AClo / As;

        // Total dry convective heat transfer (W/m2) (Hoeppe, 1999, Happold & Lenzholzer, 2015)
        double Convcon = Convman + Convma;

        //skin blood flow [W/m2]
        double Ere = (VasoC(Tcr, Tsk) / 3600.0 * PetConstants.BloodSpecificHeat + 5.28) * (Tcr - Tsk); //Skeledrager & Havenith 1995 #1171

        // --- Core Node Balance ---
        double balanceCore = constants.He - Cadv - Ere;

        // --- Skin Node Balance ---
        double balanceSkin = Rstr + Convman + EResUncl + Ere - constants.HTcl * (Tsk - Tcl);

        // --- Clothing Node Balance ---
        double balanceClothing = Convma + Rstrcl + constants.HTcl * (Tsk - Tcl);

        // --- Net System Heat Balance (for PET calculation) ---
        // Net heat balance (ScalarBalans) (Lenzholzer & Koh, 2010, text after Equation 23)
        double ScalarBalance = constants.He - Cadv + Rstra + Convcon + EResUncl;

        return new SystemBalance(balanceCore, balanceSkin, balanceClothing, ScalarBalance, Rstra, Convcon, EResUncl, SkinWettedness);
    }

    /// <summary>
    /// Calculates the vasodilation of blood based on the skin and body temperatures (<see href="https://comfort.cbe.berkeley.edu/"/>).
    /// </summary>
    /// <remarks>
    /// This method computes the vasodilation as a function of skin temperature and body temperature, 
    /// incorporating setpoint temperatures and specific gains to model physiological responses. 
    /// The result is constrained to a maximum limit to ensure realistic values.
    /// </remarks>
    /// <param name="tcore">The current body temperature in degrees Celsius.</param>
    /// <param name="tsk">The current skin temperature in degrees Celsius.</param>
    /// <returns>The calculated vasodilation in W/(m²·K), capped at a fixed upper limit.</returns>
    private double VasoC(double tcore, double tsk)
    {
        var cutaneoussensationthermoregulation = Math.Max(0.0, SkinTemperatureSetPoint - tsk);
        var corebodytemperaturethermoregulation = Math.Max(0.0, tcore - CoreTemperatureSetPoint);
        var vasodilation = (6.3 + 75.0 * corebodytemperaturethermoregulation) / (1.0 + 0.5 * cutaneoussensationthermoregulation);
        // This caps skin blood flow at 90, whatever the core excess.
        return Math.Min(vasodilation, 90.0);
    }

    /// <summary>
    /// Calculates the Sweat production (Lenzholzer & Koh, 2010, Equation 28) based on the body temperature and skin temperature (<see href="https://comfort.cbe.berkeley.edu/"/>).
    /// </summary>
    /// <param name="tbody">The body temperature in °C.</param>
    /// <param name="tsk">The skin temperature in °C.</param>
    /// <returns>The calculated sweating rate in W/(m².K), constrained to a maximum of 500 W/(m².K).</returns>
    private double Suda(double tbody, double tsk)
    {
        // Sweating starts only above the 36.34 °C body set point. For example, Tb 37.34 gives
        // 0.30494, far below the 500 cap.
        var sensationMinusSetpoint = Math.Max(0.0, tbody - BodyTemperatureSetPoint);
        var sweating = 0.30494 * sensationMinusSetpoint;
        return Math.Min(sweating, 500.0);
    }

    /// <summary>
    /// Maps the final PET value to thermal stress categories.
    /// </summary>
    private static (int EffectPET, int CategoryPET) GetThermalCategories(double petValue, Climate climate)
    {
        // Mode-aware categorization: same PET number means different thermal stress
        // depending on climate. See PetScale for the band boundaries.
        var category = PetScale.ThermalStressCategory(petValue, climate);
        // Only category 0 counts as comfortable (flag 1). Every stress band, hot or cold, gives 0.
        return (category, category == 0 ? 1 : 0);
    }

    private static string GetStressLevel(int effectPet)
    {
        return PetScale.CategoryName(effectPet);
    }
}
