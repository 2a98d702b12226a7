/*
 * Supplies each comfort metric's citation, its display label and a parser that turns the user's
 * Criterion text into a metric. Labels is positional: Label, AcceptedNames and TryResolve all
 * treat the label at index i as the name of the metric whose integer value is i. TryResolve tries
 * its forms in a fixed order: the exact label, then the enum member name, then a bare index, then
 * a short list of abbreviations. The first form that matches wins. Any metric that Source does not
 * list gets an empty citation.
 */
using System;
using System.Collections.Generic;

namespace GalsaNex
{
    /// <summary>
    /// Names and citations of the comfort metrics, one per assessment standard. The class tables live in
    /// <see cref="WindComfortPresets"/>.
    /// </summary>
    public static class WindComfortMetrics
    {
        /// <summary>The citation each metric carries into the full results and the report.</summary>
        public static string Source(WindComfortMetric metric) => metric switch
        {
            WindComfortMetric.LawsonGeneral =>
                "Lawson, T.V. (1978) The wind content of the built environment. J. Wind Eng. Ind. Aerodyn. 3:93-105.",
            WindComfortMetric.LawsonLDDC =>
                "Lawson criteria as adopted by the London Docklands Development Corporation (LDDC), 5% exceedance.",
            WindComfortMetric.Lawson2001 =>
                "Lawson, T.V. (2001) Building Aerodynamics. Imperial College Press — 2001 revision with S15 (15 m/s) / S20 (20 m/s) distress classes at 0.023% exceedance.",
            WindComfortMetric.Davenport =>
                "Davenport, A.G. (1972) An approach to human comfort criteria for environmental wind conditions. CIB/WMO colloquium, Stockholm.",
            WindComfortMetric.NEN8100Comfort =>
                "NEN 8100:2006 Wind comfort and wind danger in the built environment (Netherlands) — comfort classes A-E at 5 m/s.",
            WindComfortMetric.NEN8100Safety =>
                "NEN 8100:2006 — danger classes at 15 m/s.",
            WindComfortMetric.Wellington =>
                "Wellington City District Plan (2024), Wind chapter: WIND-S1 safety (annual maximum 3-second gust ≤ 20 m/s, all public space) and WIND-S3 comfort (hourly mean ≥ 2.5 m/s for ≤ 20% of the year, listed public spaces); APP14 Wind Chapter Best Practice Guidance. WIND-S2 (no increase in hours ≥ 2.5 m/s) is a before/after comparison of two fields.",
            WindComfortMetric.CityOfLondon =>
                "City of London, Wind Microclimate Guidelines for Developments in the City of London (August 2019), https://www.cityoflondon.gov.uk/assets/Services-Environment/wind-microclimate-guidelines.pdf — City Lawson comfort classes (mean and GEM = gust/1.85 at 5% exceedance, worse of the two assessments per Annex A), 15 m/s pedestrian safety limit at 0.022%; comfort reported for the worst season, safety annually.",
            WindComfortMetric.Melbourne =>
                "Melbourne Planning Scheme, Schedule 10 to Clause 43.02 Design and Development Overlay (DDO10, Amendment C270, 2016): comfortable = max(hourly mean, 3-s gust/1.85) ≤ 3 (sitting) / 4 (standing) / 5 (walking) m/s with probability of exceedance < 20%; unsafe = hourly maximum 3-s gust > 20 m/s (the schedule states no exceedance percentage; applied to any hour).",
            WindComfortMetric.Boston =>
                "Boston Planning & Development Agency wind guidance, quoted in RWDI Project #1803303 Pedestrian Wind Assessment (2018, bostonplans.org): effective gust (mean + 1.5 × RMS) of 31 mph not exceeded more than 1% of the time; BPDA Mean Wind Criteria (Melbourne-based, hourly mean exceeded 1%): sitting ≤ 12, standing ≤ 15, walking ≤ 19, uncomfortable ≤ 27, dangerous > 27 mph.",
            WindComfortMetric.SanFrancisco =>
                "San Francisco Planning Code §148 as stated in the SF Planning Department Central SoMa Plan Draft EIR §IV.G (2016): equivalent wind speed = mean × (1 + 3 × turbulence intensity)/1.45 not exceeding 7 mph (public seating) / 11 mph (substantial pedestrian use) more than 10% of the time; hazard = 26 mph equivalent wind speed for a single full hour of the year.",
            WindComfortMetric.Toronto =>
                "City of Toronto, Pedestrian Level Wind Study Terms of Reference Guide (2022), Table 3: GEM = max(mean, gust/1.85) ≤ 10 (sitting) / 15 (standing) / 20 (walking) km/h 80% of the time, 06:00-23:00, four seasons; safety: gust > 90 km/h exceeded 0.1% (9 h/yr), 24 h. The ToR estimates gust as mean + 3 × RMS — set the VAF Peak Factor to 3 to match.",
            _ => "",
        };

        /// <summary>Resolve the Criterion input: a display name ("Lawson General"), the enum name, a number,
        /// or a common abbreviation.</summary>
        public static bool TryResolve(string text, out WindComfortMetric metric)
        {
            // Callers receive LawsonGeneral whenever the method returns false.
            metric = WindComfortMetric.LawsonGeneral;
            var t = text?.Trim();
            if (string.IsNullOrEmpty(t)) return false;

            // This compares the whole trimmed text case-insensitively, so "lawson general"
            // resolves to index 0. Spacing inside the label must match exactly.
            for (int i = 0; i < Labels.Length; i++)
                if (string.Equals(Labels[i], t, StringComparison.OrdinalIgnoreCase)) { metric = (WindComfortMetric)i; return true; }
            // Enum.TryParse also accepts numeric strings and can yield a value that names no
            // member. IsDefined turns such results away, leaving them to the later tests.
            if (Enum.TryParse<WindComfortMetric>(t, ignoreCase: true, out metric) && Enum.IsDefined(typeof(WindComfortMetric), metric))
                return true;
            // A bare index within the label range is accepted, e.g. "7" gives the metric labelled
            // "City Lawson (CoL 2019)".
            if (int.TryParse(t, out int n) && n >= 0 && n < Labels.Length) { metric = (WindComfortMetric)n; return true; }

            // Common abbreviations and spin-offs of the standards.
            switch (t.Replace(" ", "").Replace("-", "").ToLowerInvariant())
            {
                // These cases are reached only after the three tests above fail. Spaces and
                // hyphens are stripped first, so "City-Lawson" and "city lawson" both land here as
                // "citylawson".
                case "col": case "citylawson": case "cityoflondon": case "london": metric = WindComfortMetric.CityOfLondon; return true;
                case "ddo10":                                          metric = WindComfortMetric.Melbourne; return true;
                case "bpda":                                           metric = WindComfortMetric.Boston; return true;
                // "SF 148" normalises to "sf148" and matches here.
                case "sf148": case "§148": case "sf":                  metric = WindComfortMetric.SanFrancisco; return true;
                case "torontogem":                                     metric = WindComfortMetric.Toronto; return true;
            }
            // The enum parse above may already have written a value into metric before this point
            // is reached, so the default is assigned again before returning false.
            metric = WindComfortMetric.LawsonGeneral;
            return false;
        }

        /// <summary>
        /// This is the inverse of the positional lookup in TryResolve. A value outside the array
        /// shows its enum name instead of throwing.
        /// </summary>
        public static string Label(WindComfortMetric metric)
        {
            int i = (int)metric;
            return (i >= 0 && i < Labels.Length) ? Labels[i] : metric.ToString();
        }

        /// <summary>
        /// This returns the same array as Labels, typed as a read-only list, so the abbreviations
        /// accepted by TryResolve are not part of it.
        /// </summary>
        public static IReadOnlyList<string> AcceptedNames => Labels;

        /// <summary>The label every surface of the component shows — the Criterion input's
        /// suggested names and the results' Criterion output both use these, so the user picks by the same
        /// name they read back. The abbreviations accepted by <see cref="TryResolve"/> fold in without
        /// appearing in it.</summary>
        public static readonly string[] Labels =
        {
            "Lawson General", "Lawson LDDC", "Lawson 2001", "Davenport",
            "NEN8100 Comfort", "NEN8100 Safety", "Wellington",
            "City Lawson (CoL 2019)", "Melbourne DDO10 (2016)", "Boston BPDA",
            "San Francisco §148", "Toronto GEM (2022)",
        };
    }
}
