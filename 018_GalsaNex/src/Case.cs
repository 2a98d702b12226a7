using System.Linq;

namespace GalsaNex;

public abstract class Case : DirectoryContainer, IUserExtrasHost
{
    public UserCaseExtras Extras { get; } = new();

    public Case(string name, string workDir) : base(name)
    {
        // Name and WorkingDir both flow into filesystem paths (Path.Combine), so they are validated against
        // path traversal.
        Util.ValidateIdentifier(name);
        // An empty workDir skips validation, which makes CaseDir relative to the current
        // directory.
        if (!string.IsNullOrEmpty(workDir))
            Util.ValidatePath(workDir);
        WorkingDir = workDir;
    }

    public string WorkingDir { get; }

    public string CaseDir => Path.Combine(WorkingDir, Name);

    protected virtual string ParaviewFileName => "UMCfoam.foam";

    /// <summary>ParaView state resource embedded in this assembly; null when the case ships no state.</summary>
    protected virtual string? ParaviewStateResourceName => null;

    /// <summary>
    /// Makes an embedded ParaView state follow its run: every case-dir marker becomes the given path, and
    /// the '\' separators of the directory tail following it become the platform's separator.
    /// </summary>
    public static string SubstituteCaseDir(string state, string caseDir)
    {
        // Only the tail's separators are converted; caseDir itself is inserted as given.
        return ParaviewCaseDirToken.Replace(state, match =>
            caseDir + match.Groups["tail"].Value.Replace('\\', Path.DirectorySeparatorChar));
    }

    /// <summary>The marker plus an optional '\'-separated directory tail.</summary>
    private static readonly System.Text.RegularExpressions.Regex ParaviewCaseDirToken =
        new(@"__GALREDOR_CASE_DIR__(?<tail>(\\[^""<>\\]+)*)", System.Text.RegularExpressions.RegexOptions.Compiled);

    // --------------------------------------------------------------------
    // Extras contract. The base case declares no regions or limitations.
    // --------------------------------------------------------------------

    /// <summary>Region names a user variable may target.</summary>
    public virtual IReadOnlyList<string> ExtrasRegions => Array.Empty<string>();

    /// <summary>What a run would NOT change (empty = not declared).</summary>
    public virtual string ExtrasLimitations => string.Empty;

    /// <summary>Directories a user file modifier may target.</summary>
    public virtual IReadOnlyList<string> ExtrasRegionDirs => new[] { CaseDir };

    /// <summary>Directories a user function object may target.</summary>
    public virtual IReadOnlyList<string> ExtrasFunctionDirs => new[] { CaseDir };

    /// <summary>Addresses of the system/snappyHexMeshDict* files a user variable may patch.</summary>
    protected virtual IReadOnlyList<Address> UserRegionTargets()
    {
        return GetFileContainers()
            .Where(fc => fc.Address.TopFolder == TopFolder.system
                && fc.Address.FileName is { } n
                && n.StartsWith("snappyHexMeshDict", StringComparison.Ordinal))
            .Select(fc => fc.Address)
            .ToList();
    }

    /// <summary>Addresses of the system/controlDict files a user function object may be set on.</summary>
    protected virtual IReadOnlyList<Address> UserFunctionTargets()
    {
        return GetFileContainers()
            .Where(fc => fc.Address.TopFolder == TopFolder.system && fc.Address.FileName == "controlDict")
            .Select(fc => fc.Address)
            .ToList();
    }

    public virtual string WriteCase()
    {
        // Re-checked here too, in case the name changed after construction.
        Util.ValidateIdentifier(Name);
        var SBLogs = new System.Text.StringBuilder();
        SBLogs.AppendLine("--- CASE WRITING LOGS ---");
        if (!Extras.IsEmpty)
            Extras.Apply(this, UserRegionTargets(), UserFunctionTargets(), SBLogs);
        if (!System.IO.Directory.Exists(this.CaseDir)) System.IO.Directory.CreateDirectory(this.CaseDir);
        List<FileContainer> FCs = this.GetFileContainers();
        object logLock = new object(); // guard for shared SBLogs across parallel writes
        // Files are written in parallel, so the order of the log lines is not deterministic.
        System.Threading.Tasks.Parallel.ForEach(FCs, FC =>
        {
            string msg = FC.Write(this.CaseDir)
                ? $"{FC.GetType()} '{FC.Address.FileName}' was written"
                : $"{FC.GetType()} '{FC.Address.FileName}' was NOT written";
            // StringBuilder is not thread-safe; the lock keeps appends from interleaving.
            lock (logLock) SBLogs.AppendLine(msg);
        });

        string paraviewPath = System.IO.Path.Combine(this.CaseDir, this.ParaviewFileName);
        try
        {
            // The existing file is deleted before the empty one is created; a delete failure is
            // only logged, and the create may still succeed.
            if (System.IO.File.Exists(paraviewPath))
            {
                try { System.IO.File.Delete(paraviewPath); }
                catch (System.IO.IOException ex) { SBLogs.AppendLine($"WARNING: Unable to delete Paraview file '{paraviewPath}': {ex.Message}"); }
            }
            // Creates an empty marker file for ParaView; ReadWrite sharing allows a viewer to hold
            // it open.
            using (var createFs = new System.IO.FileStream(paraviewPath,
                System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite)) { /* empty placeholder */ }
        }
        catch (Exception ex)
        {
            SBLogs.AppendLine($"WARNING: Unable to create Paraview file '{paraviewPath}': {ex.Message}");
        }

        if (this.ParaviewStateResourceName is not null)
        {
            string statePath = System.IO.Path.Combine(this.CaseDir, "main_scene.pvsm");
            try
            {
                using Stream stateStream = typeof(Case).Assembly
                    .GetManifestResourceStream(this.ParaviewStateResourceName)
                    ?? throw new System.InvalidOperationException("Embedded ParaView state '" + this.ParaviewStateResourceName + "' was not found.");
                using var stateReader = new System.IO.StreamReader(stateStream);
                string state = stateReader.ReadToEnd();
                string caseDir = System.IO.Path.GetFullPath(this.CaseDir);
                // The state file is XML, so the substituted path is XML-escaped to keep it well-formed.
                caseDir = System.Security.SecurityElement.Escape(caseDir) ?? caseDir;
                state = SubstituteCaseDir(state, caseDir);
                // UTF-8 is written without a BOM.
                System.IO.File.WriteAllText(statePath, state, new System.Text.UTF8Encoding(false));
                SBLogs.AppendLine($"ParaView state '{System.IO.Path.GetFileName(statePath)}' was written");
            }
            catch (Exception ex)
            {
                SBLogs.AppendLine($"WARNING: Unable to create ParaView state '{statePath}': {ex.Message}");
            }
        }

        // Log lines containing WARNING or "was NOT written" are the ones that
        // BuildDiagnostics.AddLog collects.
        return SBLogs.ToString();
    }
}
