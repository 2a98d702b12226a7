using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using GalsaNex;

namespace GalreDor.Setup.Engines;

/// <summary>
/// Pulls a container image through the executor while reporting deterministic
/// byte-weighted progress (0..1) per layer instead of an indeterminate stage.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ICommandExecutor.Execute(ProcessStartInfo, int, CancellationToken, Action{string}?)"/>
/// pumps the child's output through the line callback, and both docker and
/// podman <c>pull</c> print one line per layer as it completes.
/// </para>
/// <para>
/// Layer sizes are resolved once up front from the image manifest/index
/// (<c>podman/docker manifest inspect</c>), and per-layer
/// <c>Copying blob …</c> (podman) / <c>… Pull complete</c> or
/// <c>… Already exists</c> (docker) lines are used as completion ticks against
/// that size table. Each digest is counted once. When no sizes can be
/// resolved, progress is reported as indeterminate.
/// </para>
/// </remarks>
public static class ContainerPullProgress
{
    // Matches `"digest": "sha256:<hex>"`.
    private static readonly Regex DigestField = new(
        @"""digest""\s*:\s*""(sha256:[a-f0-9]{64})""", RegexOptions.Compiled);

    // Matches `"size": 123456`. Layer objects carry exactly one size field
    // (the blob size on OCI/Docker-v2 manifests).
    private static readonly Regex SizeField = new(
        @"""size""\s*:\s*(\d+)", RegexOptions.Compiled);

    // Matches `"architecture": "<value>"` inside an image-index platform object.
    private static readonly Regex ArchField = new(
        @"""architecture""\s*:\s*""([^""]+)""", RegexOptions.Compiled);

    // Matches `"os": "<value>"` inside an image-index platform object.
    private static readonly Regex OsField = new(
        @"""os""\s*:\s*""([^""]+)""", RegexOptions.Compiled);

    // `podman manifest inspect` (schema2 / OCI image manifest v1) lists the
    // resolved image's layers under a `"layers"` array at top level.
    private static readonly Regex LayersArray = new(
        @"""layers""\s*:\s*\[(.*?)\]", RegexOptions.Compiled | RegexOptions.Singleline);

    // The manifest's `"config": {...}` blob descriptor (no nested object).
    private static readonly Regex ConfigObject = new(
        @"""config""\s*:\s*(\{[^{}]*\})", RegexOptions.Compiled);

    // Image-index variant (`manifest_list` + `manifests` array of
    // platform-specific image references, each carrying a platform object).
    private static readonly Regex ManifestsArray = new(
        @"""manifests""\s*:\s*\[(.*)\]\s*\}\s*$", RegexOptions.Compiled | RegexOptions.Singleline);

    // Podman (containers-library copy progress) — one line per blob/config as
    // it's streamed into the local store.
    private static readonly Regex PodmanBlobLine = new(
        @"^Copying (?:blob|config) (sha256:[a-f0-9]{64})\s*$", RegexOptions.Compiled);

    // Docker — 12-hex short layer id keyed by final state of that layer's
    // status line, e.g. "abc123def456: Pull complete".
    private static readonly Regex DockerCompleteLine = new(
        @"^([0-9a-f]{12}):\s*(?:Pull complete|Already exists)\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Pulls <paramref name="image"/>, streaming progress to <paramref name="progress"/>.
    /// Returns a one-line success/failure note.
    /// </summary>
    public static string Pull(ICommandExecutor executor, string cli, string image,
        IProgress<SetupProgress>? progress, string stage, int timeoutMinutes, CancellationToken ct)
    {
        LayerSizes sizes = TryResolveLayerSizes(executor, cli, image, ct);
        // A Total of zero means no usable sizes, so progress is reported as -1 (indeterminate)
        // throughout, including at completion.
        bool haveFraction = sizes.Total > 0;
        long accounted = 0L;
        double lastFraction = 0d;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        progress?.Report(haveFraction
            ? new SetupProgress($"Pulling {image}…", stage, 0d)
            : new SetupProgress($"Pulling {image}…", stage, -1d));

        var psi = new ProcessStartInfo(cli);
        psi.ArgumentList.Add("pull");
        psi.ArgumentList.Add(image);
        // The pull runs from the user's profile folder rather than the installer's current
        // directory.
        psi.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        CommandResult r = executor.Execute(psi, timeoutMinutes, ct, line =>
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            string trimmed = line.Trim();
            string? digest = MatchPodmanDigest(trimmed)
                             ?? MatchDockerDigest(trimmed, sizes.ByShortId);
            // The size lookup comes before seen.Add, so unknown digests are never recorded. A
            // digest reported twice, such as podman and docker lines for the same blob, adds its
            // size only once.
            if (digest is not null && sizes.ByFullDigest.TryGetValue(digest, out long size)
                && seen.Add(digest))
            {
                accounted += size;
                // Clamped because the sum of matched sizes must not push the bar past 1.0.
                if (haveFraction)
                    lastFraction = Math.Min(1.0, (double)accounted / sizes.Total);
            }
            // Every non-blank line is forwarded as the status text, even without a match. In that
            // case it repeats the last fraction, so the bar never moves backwards.
            progress?.Report(haveFraction
                ? new SetupProgress(line, stage, lastFraction)
                : new SetupProgress(line, stage, -1d));
        });

        if (r.ExitCode == 0)
        {
            progress?.Report(haveFraction
                ? new SetupProgress($"Pulled {image}.", stage, 1d)
                : new SetupProgress($"Pulled {image}.", stage, -1d));
            return $"Pulled {image}.";
        }

        // Stderr is preferred for the failure note, and stdout is used when stderr is blank.
        string detail = !string.IsNullOrWhiteSpace(r.StdErr) ? r.StdErr.Trim() : r.StdOut.Trim();
        return $"Failed to pull {image}: {detail}";
    }

    private static string? MatchPodmanDigest(string line)
    {
        Match m = PodmanBlobLine.Match(line);
        return m.Success ? m.Groups[1].Value : null;
    }

    private static string? MatchDockerDigest(string line, IReadOnlyDictionary<string, string> byShortId)
    {
        Match m = DockerCompleteLine.Match(line);
        if (!m.Success) return null;
        return byShortId.TryGetValue(m.Groups[1].Value, out string? full) ? full : null;
    }

    private sealed class LayerSizes
    {
        public long Total;
        public readonly Dictionary<string, long> ByFullDigest = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> ByShortId = new(StringComparer.OrdinalIgnoreCase);

        public void Add(string fullDigest, long size)
        {
            // The first size recorded for a digest wins. Duplicates are ignored so Total never
            // counts a blob twice.
            if (ByFullDigest.ContainsKey(fullDigest)) return;
            ByFullDigest[fullDigest] = size;
            Total += size;
            // Docker reports 12-hex short ids (the unprefixed hex tail of the digest).
            string hex = fullDigest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                ? fullDigest["sha256:".Length..]
                : fullDigest;
            // Docker prints the first 12 hex characters of the digest. A later digest with the
            // same prefix overwrites the mapping.
            if (hex.Length >= 12)
                ByShortId[hex[..12]] = fullDigest;
        }
    }

    private static LayerSizes TryResolveLayerSizes(ICommandExecutor executor, string cli,
        string image, CancellationToken ct)
    {
        var sizes = new LayerSizes();
        try
        {
            string? manifestJson = InspectManifest(executor, cli, image, ct);
            if (string.IsNullOrEmpty(manifestJson)) return sizes;

            // Image index (multi-arch): pick this host's manifest and re-inspect.
            Match layersMatch = LayersArray.Match(manifestJson);
            // With no "layers" array, the document is taken to be an image index. Its host entry
            // is inspected again, and any failure leaves the size table empty.
            if (!layersMatch.Success)
            {
                string? perPlatform = TryResolveIndexForHostPlatform(executor, cli, image, manifestJson, ct);
                if (string.IsNullOrEmpty(perPlatform)) return sizes;
                layersMatch = LayersArray.Match(perPlatform);
                if (!layersMatch.Success) return sizes;
                manifestJson = perPlatform;
            }

            foreach (string obj in SplitTopLevelObjects(layersMatch.Groups[1].Value))
                AddIfComplete(sizes, obj);

            // The image config blob is also worth tracking so its own line
            // (e.g. "Copying config sha256:…") ticks against it.
            Match configMatch = ConfigObject.Match(manifestJson);
            // The config entry is added after the layers. If its digest is already present, it is
            // not counted again.
            if (configMatch.Success) AddIfComplete(sizes, configMatch.Groups[1].Value);
        }
        catch
        {
            // Inspection failure is non-fatal: the bar falls back to the
            // indeterminate stage readout and the pull simply proceeds.
        }
        return sizes;
    }

    /// <summary>
    /// Yields each outermost {...} span by counting brace depth. Text outside objects, such as
    /// commas, is skipped.
    /// </summary>
    private static IEnumerable<string> SplitTopLevelObjects(string arrayContent)
    {
        int depth = 0, start = -1;
        for (int i = 0; i < arrayContent.Length; i++)
        {
            char c = arrayContent[i];
            if (c == '{')
            {
                if (depth == 0) start = i;
                depth++;
            }
            else if (c == '}')
            {
                depth--;
                if (depth == 0 && start >= 0)
                {
                    yield return arrayContent[start..(i + 1)];
                    start = -1;
                }
            }
        }
    }

    /// <summary>
    /// An object needs both a digest and a size to count. Objects missing either are left out of
    /// Total.
    /// </summary>
    private static void AddIfComplete(LayerSizes into, string jsonObject)
    {
        Match dm = DigestField.Match(jsonObject);
        Match sm = SizeField.Match(jsonObject);
        if (dm.Success && sm.Success)
            into.Add(dm.Groups[1].Value, long.Parse(sm.Groups[1].Value));
    }

    private static string? TryResolveIndexForHostPlatform(ICommandExecutor executor, string cli,
        string image, string indexJson, CancellationToken ct)
    {
        // The greedy match runs to the closing brace at the end of the document, so the whole
        // manifests array is captured.
        Match manifests = ManifestsArray.Match(indexJson);
        if (!manifests.Success) return null;

        // Host architecture is mapped to the index's architecture names, for example X64 to
        // "amd64". Other values fall back to the lower-cased enum name.
        string arch = RuntimeInformation.OSArchitecture switch
        {
            Architecture.X64 => "amd64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "386",
            _ => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()
        };
        // Only linux entries are selected. An entry with no "os" field is still accepted if its
        // architecture matches.
        string os = "linux";

        string? chosenDigest = null;
        foreach (string entry in SplitTopLevelObjects(manifests.Groups[1].Value))
        {
            Match am = ArchField.Match(entry);
            Match om = OsField.Match(entry);
            Match dm = DigestField.Match(entry);
            // Entries lacking a digest or an architecture can never be chosen. The first matching
            // entry wins.
            if (!dm.Success || !am.Success) continue;
            if (!string.Equals(am.Groups[1].Value, arch, StringComparison.OrdinalIgnoreCase)) continue;
            if (om.Success && !string.Equals(om.Groups[1].Value, os, StringComparison.OrdinalIgnoreCase))
                continue;
            chosenDigest = dm.Groups[1].Value;
            break;
        }
        if (chosenDigest is null) return null;

        string reference = image;
        int at = reference.IndexOf('@');
        if (at >= 0) reference = reference[..at];
        int colon = reference.LastIndexOf(':');
        int slash = reference.LastIndexOf('/');
        // Strip only a tag, not a registry port: a colon counts as a tag separator only when it
        // comes after the last slash. For example, "host:5000/img:tag" becomes "host:5000/img",
        // while "host:5000/img" stays unchanged. Any "@digest" has already been cut off above, so
        // the chosen digest replaces it.
        if (colon > slash) reference = reference[..colon];

        return InspectManifest(executor, cli, $"{reference}@{chosenDigest}", ct);
    }

    private static string? InspectManifest(ICommandExecutor executor, string cli, string reference,
        CancellationToken ct)
    {
        var psi = new ProcessStartInfo(cli);
        psi.ArgumentList.Add("manifest");
        psi.ArgumentList.Add("inspect");
        psi.ArgumentList.Add(reference);

        CommandResult r;
        // Cancellation is rethrown so that a cancelled setup stops instead of being treated as "no
        // manifest". Any other failure only loses the size table. Inspection gets a one-minute
        // limit.
        try { r = executor.Execute(psi, 1, ct, null); }
        catch (OperationCanceledException) { throw; }
        catch { return null; }

        string combined = (r.StdOut ?? string.Empty) + (r.StdErr ?? string.Empty);
        // Success returns stdout only, so stderr noise never reaches the parser.
        if (r.ExitCode == 0) return r.StdOut;

        const string MarkerStart = "parsing manifest blob \"";
        int start = combined.IndexOf(MarkerStart, StringComparison.Ordinal);
        if (start < 0) return null;
        start += MarkerStart.Length;
        // On a non-zero exit, the tool may still have printed the manifest inside an error such as
        // `parsing manifest blob "…"`. The text runs from just after the marker to the last quote
        // in the combined output, and escaped quotes are unescaped so the regexes can read it as
        // JSON.
        int end = combined.LastIndexOf('"');
        if (end <= start) return null;
        string inner = combined[start..end];
        return inner.Replace("\\\"", "\"");
    }
}
