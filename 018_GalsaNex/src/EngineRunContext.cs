using System;
using System.IO;

namespace GalsaNex;

/// <summary>
/// Describes a case directory to an engine: where it lives on the host, the OpenFOAM
/// profile to source, and (for containerised engines) where it is mounted.
/// </summary>
public sealed class EngineRunContext
{
    public EngineRunContext(string caseDir, OpenFoamInstallProfile profile)
    {
        CaseDir = caseDir;
        Profile = profile;
        // MountDir starts equal to CaseDir, so without an init override the container path is the
        // bare mount point.
        MountDir = caseDir;
    }

    /// <summary>Host-side case directory.</summary>
    public string CaseDir { get; }

    /// <summary>Host-side operations directory whose contents are visible to the OpenFOAM engine.</summary>
    public string MountDir { get; init; }

    /// <summary>OpenFOAM profile to source / use.</summary>
    public OpenFoamInstallProfile Profile { get; }

    /// <summary>Mount point used inside containerised engines.</summary>
    public string ContainerMountPoint { get; init; } = "/case";

    /// <summary>Number of CPUs a run uses.</summary>
    public int Cpus { get; init; }

    /// <summary>Case path as seen by a containerised engine.</summary>
    public string ContainerCaseDir
    {
        get
        {
            if (MountDir == CaseDir)
                return ContainerMountPoint;

            // Backslashes become forward slashes because the container side is a POSIX path.
            // Example: mount C:\work, case C:\work\a\b gives "/case/a/b".
            string relative = Path.GetRelativePath(MountDir, CaseDir).Replace('\\', '/');
            return ContainerMountPoint + "/" + relative;
        }
    }
}
