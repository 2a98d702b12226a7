namespace GalsaNex.Deploy;

public static partial class MeshLink
{
    /// <summary>
    /// Points the case's <c>constant/polyMesh</c> at the mesh it should share, as a relative link written in
    /// this system's own separators. A link that already resolves to that mesh, or a complete mesh copied in,
    /// is left alone unless <paramref name="force"/>. Where this system refuses to create a symlink (Windows
    /// without the privilege), the mesh is copied in instead.
    /// </summary>
    internal static RelinkResult Relink(string caseDir, string? meshDir, bool force,
        Func<string, string, FileSystemInfo> createLink)
    {
        MeshLinkStatus before = Verify(caseDir);
        string? mesh = FindMeshDir(caseDir, meshDir);
        if (mesh is null)
        {
            return new RelinkResult { Changed = false, LinkTarget = before.LinkTarget, After = before };
        }
        if (SamePath(mesh, caseDir))
        {
            throw new ArgumentException($"the mesh directory '{mesh}' is the case itself", nameof(meshDir));
        }

        string linkPath = Path.Combine(Path.GetFullPath(caseDir), "constant", "polyMesh");
        string wanted = Path.Combine(mesh, "constant", "polyMesh");
        if (!force && before.Resolves && (!before.IsLink || SamePath(before.ResolvedPath, wanted)))
        {
            return new RelinkResult
            {
                Changed = false,
                LinkTarget = before.LinkTarget,
                LinkKind = before.IsLink ? "symlink" : "directory",
                MeshDir = mesh,
                After = before,
            };
        }

        string constant = Path.GetDirectoryName(linkPath)!;
        Directory.CreateDirectory(constant);
        // A dangling link is still an entry to remove, so the link test comes first.
        if (before.IsLink || Directory.Exists(linkPath) || File.Exists(linkPath))
        {
            RemoveEntry(linkPath);
        }

        // Relative, so the case and its mesh can move together; GetRelativePath writes this system's separators.
        string? target = Path.GetRelativePath(constant, wanted);
        string kind;
        try
        {
            createLink(linkPath, target);
            kind = "symlink";
        }
        catch (Exception e) when (e is UnauthorizedAccessException || e.HResult == PrivilegeNotHeld)
        {
            CopyTree(wanted, linkPath);
            target = null;
            kind = "copy";
        }

        return new RelinkResult { Changed = true, LinkTarget = target, LinkKind = kind, MeshDir = mesh, After = Verify(caseDir) };
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), overwrite: true);
        }
        foreach (string dir in Directory.GetDirectories(from))
        {
            CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
