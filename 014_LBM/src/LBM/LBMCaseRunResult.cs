namespace LBM;

/// <summary>
/// Shared output of the case/run components. Keeps run status, diagnostics
/// and GPU preflight evidence in one outlet.
/// </summary>
public sealed class LBMCaseRunResult
{
    /// <summary>
    /// Prepared and Launched are separate flags, so a case can be written to disk without being
    /// started.
    /// </summary>
    public bool Prepared;
    public bool Launched;
    public string Status = "";
    public string CaseDirectory = "";
    public string LaunchScriptPath = "";

    /// <summary>
    /// ProbeSpacing holds the resolved spacing, unlike the input, where 0 means auto.
    /// </summary>
    public long CellEstimate;
    public double ProbeSpacing;
    public long ProbeCount;
    public string ProbeSpacingNote = "";
    public string GpuRuntimeNote = "";
    public LBMGpuPreflightResult? GpuPreflight;
    public string DaemonCpuNote = "";
}
