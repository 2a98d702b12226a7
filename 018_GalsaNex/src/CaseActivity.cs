namespace GalsaNex; // shared through GlobalUsings

/// <summary>
/// The shape of a case's on-disk record while something is — or is not — writing to it.
/// </summary>
/// <param name="Evidence">
/// Why, for people: what was looked at and what it said. Empty when none is given.
/// </param>
/// <param name="NewestArtifact">Case-relative path of the file that answered; empty when there is none.</param>
/// <param name="SinceLastWrite">How long since <c>NewestArtifact</c> was written; null when unknown.</param>
public sealed class CaseActivityReport
{
    public CaseActivityReport(CaseRunState state, string evidence, string? newestArtifact, TimeSpan? sinceLastWrite)
    {
        State = state;
        Evidence = evidence ?? "";
        NewestArtifact = newestArtifact ?? "";
        SinceLastWrite = sinceLastWrite;
    }

    public CaseRunState State { get; }
    public string Evidence { get; }
    public string NewestArtifact { get; }
    public TimeSpan? SinceLastWrite { get; }

    /// <summary>True only when idleness was *proven*: a timestamp exists and it is now old.</summary>
    public bool IsProvenIdle => State == CaseRunState.Idle;

    public override string ToString() => $"{State} — {Evidence}";
}

/// <summary>
/// Answers "is something writing to this case?" from the one record every solver leaves whenever it runs at
/// all: the files it appends to and the time directories it fills in. Age is evidence; absence is not.
/// </summary>
public static class CaseActivity
{
    /// <summary>
    /// How long nothing may have been written before a case stops reading as running. Generous enough to
    /// clear a solver that works quietly for minutes between writes.
    /// </summary>
    public static readonly TimeSpan DefaultQuietPeriod = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Reads how recently anything was written under <paramref name="caseDir"/> and names that as an answer.
    /// </summary>
    /// <param name="quietPeriod">Idle once nothing under the case is newer than this. Null uses the default.</param>
    /// <param name="now">The present used to measure age; null means the present in UTC. Supplied only by tests.</param>
    public static CaseActivityReport Probe(string caseDir, TimeSpan? quietPeriod = null, DateTime? now = null)
    {
        var quiet = quietPeriod ?? DefaultQuietPeriod;
        var present = now ?? DateTime.UtcNow;

        // Null, empty or missing directories give Unknown, never Idle, so nothing is cleared on
        // absence.
        if (string.IsNullOrEmpty(caseDir) || !Directory.Exists(caseDir))
            return new CaseActivityReport(CaseRunState.Unknown, "there is no case directory to look at.", null, null);

        // Only files a solve writes count; anything else beside the case is left out.
        string? newestPath = null;
        // MinValue is a sentinel: any real timestamp replaces it, and if none does, newestPath
        // stays null.
        DateTime newest = DateTime.MinValue;

        void Consider(string path)
        {
            try
            {
                DateTime written = File.GetLastWriteTimeUtc(path);
                // Strict > keeps the first path seen when two times tie.
                if (written > newest) { newest = written; newestPath = path; }
            }
            catch { /* unreadable from here — an answer need not come from everything */ }
        }

        try
        {
            foreach (var path in Directory.EnumerateFiles(caseDir))
            {
                // Only top-level files are looked at; subfolders count through their own directory
                // times below.
                if (IsRunArtefact(Path.GetFileName(path))) Consider(path);
            }
            // Result times are directories named by a number; processor directories hold a parallel run's.
            foreach (var dir in Directory.EnumerateDirectories(caseDir))
            {
                string name = Path.GetFileName(dir);
                // A directory's own write time moves when entries in it are created or removed,
                // which is what happens as a solver adds time steps.
                if (name.StartsWith("processor", StringComparison.Ordinal) || IsNumericTime(name)) Consider(dir);
            }
        }
        catch (Exception ex)
        {
            return new CaseActivityReport(CaseRunState.Unknown,
                "the case directory could not be read (" + ex.GetType().Name + ").", null, null);
        }

        // Having no evidence is reported as Unknown, and RefuseIfNotIdle then blocks it.
        if (newestPath is null)
            return new CaseActivityReport(CaseRunState.Unknown,
                "this case has no run logs and no result times, so there is nothing to tell a running solve from a case that was never run.",
                null, null);

        TimeSpan age = present - newest;
        string relative = Relative(caseDir, newestPath);

        if (age < TimeSpan.Zero)
            // A clock in the future says nothing about activity — and treating it as recent would be a
            // false "running".
            return new CaseActivityReport(CaseRunState.Unknown,
                relative + " is dated in the future, so its age says nothing about this case.", relative, age);

        // An age exactly equal to the quiet period still reads as Running.
        return age <= quiet
            ? new CaseActivityReport(CaseRunState.Running, relative + " was written " + Describe(age) + " ago — a solve appears to be running.", relative, age)
            : new CaseActivityReport(CaseRunState.Idle, "nothing has been written to this case for " + Describe(age) + ".", relative, age);
    }

    /// <summary>
    /// The question to ask of a report before mutating the case: returns null when the mutation may go ahead,
    /// otherwise the sentence for the person. Only a *proven* idle clears it. "Could not tell" is not "safe",
    /// so it is stated as exactly what it is.
    /// </summary>
    /// <param name="operation">What was to happen, in the imperative: "overwriting the case" reads as a plan.</param>
    public static string? RefuseIfNotIdle(CaseActivityReport? report, string operation)
    {
        // A missing report is refused like any other undetermined state.
        if (report is null) return "Cannot tell whether a solve is running, so " + operation + " was not attempted.";
        if (report.IsProvenIdle) return null;
        return report.State == CaseRunState.Running
            ? "A solve appears to be running: " + report.Evidence + ' ' + Capitalise(operation) + " now would corrupt it."
            : "Whether a solve is running could not be determined: " + report.Evidence + " " + Capitalise(operation) + " was not attempted.";
    }

    /// <summary>
    /// True only for a file a solve writes: logs, run outputs and numbered line-data files.
    /// </summary>
    internal static bool IsRunArtefact(string? fileName)
    {
        if (string.IsNullOrEmpty(fileName)) return false;
        if (fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) return true;
        if (fileName.StartsWith("log.", StringComparison.Ordinal)) return true;
        if (fileName.StartsWith("run_", StringComparison.Ordinal)
            && fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) return true;
        // Two leading digits then "_" or a letter and "_": "01_x.txt" and "01n_x.txt" match, but
        // "012_x.txt" does not.
        if (fileName.Length > 3 && char.IsDigit(fileName[0]) && char.IsDigit(fileName[1])
            && fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
        {
            string tail = fileName[2..];
            if (tail.StartsWith("_", StringComparison.Ordinal)) return true;   // 01_lineDataAtLeeward.txt
            if (tail.Length > 1 && char.IsLetter(tail[0]) && tail[1] == '_') return true; // 01n_wind2.txt
        }
        return false;
    }

    /// <summary>
    /// Accepts names such as "0", "0.5" or "1e-3", parsed with the invariant culture so a comma is
    /// never read as a decimal point.
    /// </summary>
    private static bool IsNumericTime(string name)
        => double.TryParse(name, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _);

    private static string Describe(TimeSpan age)
    {
        // The floor of 1 keeps a fresh write from reading "0 seconds". Thresholds round down, so
        // 95 minutes reads "1 hours".
        if (age.TotalSeconds < 90) return ((int)Math.Max(1, age.TotalSeconds)) + " seconds";
        if (age.TotalMinutes < 90) return ((int)age.TotalMinutes) + " minutes";
        if (age.TotalHours < 48) return ((int)age.TotalHours) + " hours";
        return ((int)age.TotalDays) + " days";
    }

    private static string Capitalise(string s)
        => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static string Relative(string caseDir, string path)
    {
        // If no relative path can be made, the bare file name is still enough for the message.
        try { return Path.GetRelativePath(caseDir, path).Replace(Path.DirectorySeparatorChar, '/'); }
        catch { return Path.GetFileName(path); }
    }
}
