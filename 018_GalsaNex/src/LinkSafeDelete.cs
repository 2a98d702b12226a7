using System;
using System.IO;

namespace GalsaNex;

/// <summary>
/// Deletion of a directory tree that knows a reparse point is a link, not a folder.
/// </summary>
/// <remarks>
/// A link is removed at its OWN depth: a directory link with <c>Directory.Delete</c> without
/// recursion, which removes the link and never its target; an entry that refuses that is
/// removed as a file.
/// </remarks>
public static class LinkSafeDelete
{
    /// <summary>
    /// Deletes <paramref name="dir"/> and everything under it, removing a link as the link: the
    /// tree is entered and walked, and every directory link inside is removed WITHOUT following
    /// it. A missing <paramref name="dir"/> is a quiet return; a link pointing at a missing
    /// target is removed as the link, and deleting the target is not this method's job.
    /// </summary>
    /// <param name="dir">Directory to remove; a link to a directory removes the link only.</param>
    public static void Tree(string dir)
    {
        if (string.IsNullOrEmpty(dir))
            return;

        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(dir);
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Already gone: a folder that nothing holds is the goal.
            return;
        }

        // A link is tested before the directory flag, because a directory link carries both flags
        // and must never be walked into.
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            RemoveLink(dir);
            return;
        }

        if ((attributes & FileAttributes.Directory) == 0)
        {
            // A plain file given as dir is deleted as a file.
            File.Delete(dir);
            return;
        }

        // Every link under the tree is removed first, so the recursive delete that follows only
        // meets real folders.
        RemoveLinksUnder(dir);
        Directory.Delete(dir, true);
    }

    private static void RemoveLinksUnder(string dir)
    {
        // Only directories need walking. A file link is removed by the recursive delete as an
        // entry of its parent.
        foreach (string child in Directory.EnumerateDirectories(dir))
        {
            FileAttributes attributes = File.GetAttributes(child);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                RemoveLink(child);
            else
                RemoveLinksUnder(child);
        }
    }

    /// <summary>
    /// Removes the link ITSELF. A directory link is removed with
    /// <c>Directory.Delete(path, false)</c> — the overload that never recurses into the target.
    /// When the entry is not a directory link, <c>Directory.Delete</c> refuses it with an
    /// <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/>; a file link is
    /// then removed as the file it is.
    /// </summary>
    private static void RemoveLink(string link)
    {
        try
        {
            // The overload that removes a link OR an empty directory and never recurses: a
            // FILE link throws here, and only that exception moves the code to File.Delete.
            Directory.Delete(link, recursive: false);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            // A file link lands here, and so does a real non-empty directory. If File.Delete then
            // fails, its exception propagates.
            File.Delete(link);
        }
    }
}
