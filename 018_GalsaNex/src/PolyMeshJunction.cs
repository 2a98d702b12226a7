using System.Diagnostics;

namespace GalsaNex;

/// <summary>
/// A direction case's <c>constant/polyMesh</c> as a link to its mesh case's mesh, made from the
/// host: a directory junction on Windows (readable by Windows programs, unlike the symlink a
/// Linux shell leaves), a symbolic link elsewhere.
/// </summary>
public static class PolyMeshJunction
{
    /// <summary>True when the folder holds a boundary file that can be opened.</summary>
    public static bool IsReadable(string polyMeshDir)
    {
        try
        {
            foreach (string name in new[] { "boundary", "boundary.gz" })
            {
                string path = Path.Combine(polyMeshDir, name);
                if (!File.Exists(path)) continue;
                using var stream = File.OpenRead(path);
                return true;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>
    /// Links <c>caseDir/constant/polyMesh</c> to <c>meshCaseDir/constant/polyMesh</c> unless a mesh
    /// of its own is already there. True when the case then reads a mesh; otherwise
    /// <paramref name="note"/> says why not.
    /// </summary>
    public static bool Ensure(string caseDir, string meshCaseDir, out string? note)
    {
        note = null;
        string link = Path.Combine(caseDir, "constant", "polyMesh");
        string target = Path.Combine(meshCaseDir, "constant", "polyMesh");
        if (IsReadable(link))
            return true;
        if (!IsReadable(target))
        {
            note = $"the mesh case has no readable mesh at {target}; run the meshing first.";
            return false;
        }
        try
        {
            Remove(link);
            Directory.CreateDirectory(Path.GetDirectoryName(link)!);
            CreateLink(link, Path.GetFullPath(target));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            note = $"constant/polyMesh could not be linked to {target}: {e.Message}";
            return false;
        }
        if (IsReadable(link))
            return true;
        note = $"constant/polyMesh was linked to {target} but still cannot be read.";
        return false;
    }

    /// <summary>
    /// Re-links a <c>constant/polyMesh</c> link that cannot be read from here (such as the
    /// relative symlink a run script made inside Linux) to the mesh it points at. True when it was
    /// re-linked; false when nothing needed doing, or when it failed and <paramref name="note"/> says why.
    /// </summary>
    public static bool Repair(string caseDir, out string? note)
    {
        note = null;
        string link = Path.Combine(caseDir, "constant", "polyMesh");
        FileSystemInfo info = new DirectoryInfo(link);
        if (!info.Exists) info = new FileInfo(link);
        if (info.LinkTarget is not { } target || IsReadable(link))
            return false;

        // A relative link counts from the folder the link sits in.
        string resolved = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(link)!, target.Replace('/', Path.DirectorySeparatorChar)));
        string meshCaseDir = Path.GetDirectoryName(Path.GetDirectoryName(resolved)!)!;
        if (Ensure(caseDir, meshCaseDir, out note))
            return true;
        note = $"constant/polyMesh in {Path.GetFileName(caseDir)} links to {target}, which cannot be read: {note}";
        return false;
    }

    private static void Remove(string link)
    {
        var dir = new DirectoryInfo(link);
        if (dir.LinkTarget != null || (dir.Exists && dir.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            dir.Delete();
        else if (dir.Exists)
            dir.Delete(recursive: true);
        else if (File.Exists(link))
            File.Delete(link);
    }

    private static void CreateLink(string link, string target)
    {
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateSymbolicLink(link, target);
            return;
        }
        // A junction needs no privilege, where a directory symlink does.
        var psi = new ProcessStartInfo("cmd.exe");
        psi.ArgumentList.Add("/c");
        psi.ArgumentList.Add("mklink");
        psi.ArgumentList.Add("/J");
        psi.ArgumentList.Add(link);
        psi.ArgumentList.Add(target);
        var result = ProcessCapture.Run(psi, 10_000);
        if (!result.Started || result.TimedOut || result.ExitCode != 0)
            throw new IOException(("mklink /J failed: " + result.StdErr + result.StdOut).Trim());
    }
}
