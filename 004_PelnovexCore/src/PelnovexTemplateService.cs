namespace Pelnovex.Core;

/// <summary>
/// The version-matched public template catalog of <see cref="PelnovexTemplateRepository"/>, as a
/// template request uses it: list, pick one by exact name, download it to the template cache.
/// Internal templates are listed only while <see cref="PelnovexTemplateRepository.ShowInternalTemplates"/> allows it.
/// </summary>
public static class PelnovexTemplateService
{
    private const string UserAgent = "Pelnovex";

    /// <summary>Repository-relative '/'-separated paths of every .gh and .ghx template on the branch.</summary>
    public static async Task<IReadOnlyList<string>> GetTemplatesAsync()
    {
        using var lister = new GitHubFileLister(UserAgent);
        var files = await lister.ListFilesAsync(PelnovexTemplateRepository.Owner, PelnovexTemplateRepository.Name,
            PelnovexTemplateRepository.Branch).ConfigureAwait(false);
        bool showInternal = PelnovexTemplateRepository.ShowInternalTemplates;
        return files
            .Where(file => file.EndsWith(".gh", StringComparison.OrdinalIgnoreCase)
                || file.EndsWith(".ghx", StringComparison.OrdinalIgnoreCase))
            .Where(file => showInternal || !PelnovexTemplateRepository.IsInternalTemplate(file))
            .ToList();
    }

    /// <summary>
    /// The template whose path, or whose file name without extension, equals the requested name
    /// (case-insensitive); null when none or more than one name matches.
    /// </summary>
    public static string? FindExactTemplate(IEnumerable<string> templates, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        string wanted = name.Trim().Replace('\\', '/');
        var list = templates.ToList();
        var byPath = list.FirstOrDefault(template => string.Equals(template, wanted, StringComparison.OrdinalIgnoreCase));
        if (byPath != null) return byPath;
        var byName = list.Where(template => string.Equals(
            Path.GetFileNameWithoutExtension(template), wanted, StringComparison.OrdinalIgnoreCase)).ToList();
        return byName.Count == 1 ? byName[0] : null;
    }

    /// <summary>Downloads the template into the shared template cache and returns its local path.</summary>
    public static async Task<string> DownloadAsync(string template)
    {
        string localPath = Path.Combine(PelnovexTemplateRepository.Root, "GitHub",
            template.Replace('/', Path.DirectorySeparatorChar));
        await GitHubRawDownloader.DownloadAsync(PelnovexTemplateRepository.Owner, PelnovexTemplateRepository.Name,
            PelnovexTemplateRepository.Branch, template, localPath, UserAgent).ConfigureAwait(false);
        return localPath;
    }
}
