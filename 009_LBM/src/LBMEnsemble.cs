using System.Globalization;

namespace LBM;

/// <summary>One ensemble realisation: a wind-speed factor and a wind-direction offset applied to the
/// otherwise-identical case. Member 0 is the unperturbed best estimate.</summary>
public readonly record struct LBMEnsembleMember(
    int Index,
    double SpeedFactor,
    double DirectionOffsetDegrees)
{
    /// <summary>Per-member output subdirectory beneath the case directory (<c>member-NN</c>, one-based).</summary>
    public string DirectoryName => "member-" + (Index + 1).ToString("D2", CultureInfo.InvariantCulture);
}

/// <summary>
/// The LBM ensemble parameter sets: an unperturbed member 0 plus up to eight perturbed ones. The sets are
/// FIXED, not drawn at random — two runs of the same assessment must produce the same numbers.
/// </summary>
public static class LBMEnsemble
{
    /// <summary>Wind-speed factor spread: member * ±this (a 10 % sigma).</summary>
    public const double SpeedSigma = 0.10;

    /// <summary>Wind-direction spread in degrees: member * ±this (a 6° sigma).</summary>
    public const double DirectionSigmaDegrees = 6.0;

    /// <summary>The largest number of ensemble members.</summary>
    public const int MaxMembers = 9;

    /// <summary>The manifest beside the member directories — present meaning the case ran the ensemble.</summary>
    public const string ManifestFileName = "eddy_lbm_ensemble.txt";

    /// <summary>Member output directories (<c>case/member-NN</c>) for a case-directory path, in manifest
    /// order; EMPTY when the case ran no ensemble (no manifest). Blank lines and <c>#</c> comments are
    /// skipped, and only the first word of a line that starts with <c>member-</c> counts.</summary>
    public static IReadOnlyList<string> MemberDirectories(string caseDirectory)
    {
        string manifestPath = Path.Combine(caseDirectory, ManifestFileName);
        // A missing manifest means the case ran no ensemble, so an empty list is returned rather
        // than an exception.
        if (!File.Exists(manifestPath))
        {
            return Array.Empty<string>();
        }

        // Manifest order is kept and duplicate names are not removed, so a name listed twice
        // yields the same directory twice.
        return File.ReadAllLines(manifestPath)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && !line.StartsWith('#'))
            .Select(line => line.Split(' ', 2)[0])
            .Where(name => name.StartsWith("member-", StringComparison.Ordinal))
            .Select(name => Path.Combine(caseDirectory, name))
            .ToArray();
    }

    /// <summary>
    /// Each row is a sign pair (speed, direction); they cancel in pairs, which is why the full set
    /// of nine averages to factor 1.0 and offset 0.0. Reordering rows changes which members a
    /// smaller count includes.
    /// </summary>
    private static readonly (double Speed, double Direction)[] Perturbations =
    {
        (1, 0),  (-1, 0),  (0, 1),  (0, -1),
        (1, 1),  (-1, -1), (1, -1), (-1, 1),
    };

    /// <summary>The first <paramref name="count"/> members (clamped to [1, 9]).
    /// Member 0 is exactly (1, 0); the rest take the <see cref="Perturbations"/> signs in order. At 9 members
    /// the set is symmetric — the speed and direction means are both exactly 1.0 / 0.0.</summary>
    public static IReadOnlyList<LBMEnsembleMember> Members(int count)
    {
        // Any count below 1 still yields member 0 and any count above 9 yields all nine, so
        // callers never get an empty set or read past the eight perturbation rows.
        count = Math.Clamp(count, 1, MaxMembers);
        var members = new List<LBMEnsembleMember>(count) { new(0, 1.0, 0.0) };
        for (int i = 1; i < count; i++)
        {
            (double speed, double direction) = Perturbations[i - 1];
            // Member i takes row i-1, so member 1 gets speed factor 1 + 0.10 = 1.10 with 0°, and
            // member 5 gets 1.10 with +6.0°.
            members.Add(new LBMEnsembleMember(i, 1 + (speed * SpeedSigma), direction * DirectionSigmaDegrees));
        }

        return members;
    }
}
