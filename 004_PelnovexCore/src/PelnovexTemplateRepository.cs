namespace Pelnovex.Core;

public static class PelnovexTemplateRepository
{
    public const string Owner = "GalreDor-Dev";
    public const string Name = "GalreDor-Templates";
    public const string Repository = Owner + "/" + Name;

    [Obsolete("Internal template access now uses an authenticated Hugging Face session.")]
    public const string ShowInternalTemplatesSettingKey = "GalreDor.Templates.ShowInternal";

    /// <summary>
    /// Folder name inside the templates tree that holds internal templates.
    /// </summary>
    public const string InternalFolderName = "Internal";

    /// <summary>
    /// Repository used as the membership probe for internal-template visibility.
    /// </summary>
    public const string InternalAccessRepository = "SolroTia/Esen-1.0";

    public static string Version => typeof(PelnovexTemplateRepository).Assembly.GetName().Version?.ToString() ?? string.Empty;

    /// <summary>Maps a release version to its branch. Trailing zero segments are dropped, so 1.9.1.0 is served by
    /// the 1.9.1 branch and 2.0 by the 2 branch; an empty version maps to main.</summary>
    internal static string BranchFromVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "main";
        }

        var parts = version.Split('.');
        // At least one segment always remains, so "0" stays "0" and "1.0.0" becomes "1".
        while (parts.Length > 1 && parts[^1] == "0")
        {
            parts = parts[..^1];
        }

        var branch = string.Join(".", parts);
        return string.IsNullOrWhiteSpace(branch) ? "main" : branch;
    }

    public static bool ShowInternalTemplates
    {
        get
        {
            try
            {
                // A provider that throws counts as hidden, so a failed check never shows internal
                // templates.
                return ShowInternalTemplatesProvider();
            }
            catch
            {
                return false;
            }
        }
    }

    public static bool IsInternalTemplate(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The last segment is the file name, so only a folder named Internal counts;
        // "Internal.ghx" at the top level does not.
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (string.Equals(parts[i], InternalFolderName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static string Root
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var root = System.IO.Path.Combine(appData, "GalreDor", "Templates");
            var legacyRoot = System.IO.Path.Combine(appData, "EvvaNor", "Templates");
            // Migration runs only when the new folder is absent, so an existing GalreDor folder is
            // never overwritten by the old one.
            if (!Directory.Exists(root) && Directory.Exists(legacyRoot))
            {
                try
                {
                    Directory.CreateDirectory(System.IO.Path.Combine(appData, "GalreDor"));
                    Directory.Move(legacyRoot, root);
                    var legacyFolder = System.IO.Path.Combine(appData, "EvvaNor");
                    // The old parent folder is removed only when empty, so unrelated files in it
                    // are kept.
                    if (Directory.Exists(legacyFolder) && !Directory.EnumerateFileSystemEntries(legacyFolder).Any())
                    {
                        Directory.Delete(legacyFolder);
                    }
                }
                catch
                {
                    // Leave the previous folder in place if the machine blocks the migration.
                }
            }
            return root;
        }
    }

    /// <summary>The Git branch this build reads its templates from, derived from the release version.</summary>
    public static string Branch { get; } = BranchFromVersion(Version);

    /// <summary>
    /// The default always hides internal templates until the host assigns a provider.
    /// </summary>
    public static Func<bool> ShowInternalTemplatesProvider { get; set; } = () => false;
}
