/*
 * Runs a file-system request queue between an outside client and the Grasshopper bridge, all under
 * one root folder. Requests arrive as JSON files in pending. TryClaimNext moves one into
 * processing, validates it by kind and returns it. The caller then hands it to Complete, which
 * writes a result into completed, deletes the processing copy and prunes old results. TouchClaim
 * refreshes a claim so that ReapStaleClaims, which runs at the start of every claim attempt, does
 * not fail it as abandoned. The bridge also publishes bridge.json as a heartbeat and
 * canvas-index.json, each written to a temporary file that is then moved over the target.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Pelnovex.Core;

/// <summary>
/// Serialized with camelCase keys (capturedAt, objectCount, truncated, objects) when nested as
/// canvasContext in the heartbeat. Objects starts empty rather than null, so it serializes as an
/// empty array.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public sealed class PelnovexCanvasContext
{
    public string? CapturedAt { get; set; }
    public int ObjectCount { get; set; }
    public bool Truncated { get; set; }
    public List<PelnovexCanvasObject> Objects { get; set; } = [];
}

/// <summary>
/// The shape written to canvas-index.json by WriteCanvasIndex, with camelCase keys. Entries
/// defaults to an empty list.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public sealed class PelnovexCanvasIndex
{
    public string? CapturedAt { get; set; }
    public int ObjectCount { get; set; }
    public List<PelnovexCanvasIndexEntry> Entries { get; set; } = [];
}

public static class PelnovexBridge
{
    public const string RootOverrideVariable = "GALREDOR_PELNOVEX_ROOT";

    /// <summary>
    /// Recomputed on every read from the platform folder, so it follows the current environment.
    /// For example, on Linux with XDG_CONFIG_HOME unset and home /home/user, this yields
    /// /home/user/.config/GalreDor/Pelnovex.
    /// </summary>
    public static string RootDirectory
    {
        get { return RootDirectoryFor(ApplicationDataDirectory()); }
    }

    // The roaming application-data folder on Windows,
    // ~/Library/Application Support on macOS, and elsewhere
    // XDG_CONFIG_HOME or ~/.config.
    public static string ApplicationDataDirectory()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
            return Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData);
        }
        string home = Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
            return Path.Combine(home, "Library", "Application Support");
        }
        string configHome =
            Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // A whitespace-only XDG_CONFIG_HOME is treated as unset.
        return string.IsNullOrWhiteSpace(configHome)
            ? Path.Combine(home, ".config")
            : configHome;
    }
    /// <summary>
    /// PruneCompleted keeps at most this many result files, chosen as the newest by last write
    /// time.
    /// </summary>
    public const int MaximumCompletedResults = 500;
    /// <summary>
    /// A processing file whose last write time is older than this is treated as abandoned by
    /// ReapStaleClaims. A handler that runs longer must call TouchClaim more often than this.
    /// </summary>
    public static readonly TimeSpan StaleClaimThreshold =
        TimeSpan.FromMinutes(15);
    /// <summary>
    /// Results older than this are pruned even when fewer than MaximumCompletedResults exist.
    /// </summary>
    public static readonly TimeSpan MaximumCompletedAge =
        TimeSpan.FromDays(7);

    /// <summary>
    /// Takes the application-data folder as a parameter so a caller can place the whole queue
    /// elsewhere. The rootDirectory overloads below follow the same pattern.
    /// </summary>
    public static string RootDirectoryFor(string applicationData)
    {
        return Path.Combine(applicationData, "GalreDor", "Pelnovex");
    }

    static string PendingDirectoryFor(string root)
    {
        return Path.Combine(root, "pending");
    }

    static string ProcessingDirectoryFor(string root)
    {
        return Path.Combine(root, "processing");
    }

    static string CompletedDirectoryFor(string root)
    {
        return Path.Combine(root, "completed");
    }

    public static void WriteHeartbeat(string? bridgeId, string? documentName,
        PelnovexCanvasContext? canvasContext = null,
        string? uiStalledSince = null)
    {
        // Creating the root on every write means the first heartbeat works on a fresh machine.
        Directory.CreateDirectory(RootDirectory);
        string path = Path.Combine(RootDirectory, "bridge.json");
        // The GUID in the temporary name keeps concurrent writers from sharing a temporary file.
        // The final file is only ever replaced by the move, never written in place.
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The stamp is UTC in round-trip "O" format, for example
        // 2000-01-01T00:00:00.0000000+00:00.
        var heartbeat = HeartbeatPayload(bridgeId, documentName,
            canvasContext, uiStalledSince,
            DateTimeOffset.UtcNow.ToString("O"));
        File.WriteAllText(temporaryPath,
            JsonConvert.SerializeObject(heartbeat, Formatting.Indented));
        // Overwrite is true because bridge.json exists after the first heartbeat.
        File.Move(temporaryPath, path, true);
    }

    // The heartbeat as JSON text, without an updatedAt stamp.
    public static string HeartbeatBody(string? bridgeId, string? documentName,
        PelnovexCanvasContext? canvasContext = null,
        string? uiStalledSince = null)
    {
        // Passes null for updatedAt, which Json.NET writes as "updatedAt": null under its default
        // settings.
        return JsonConvert.SerializeObject(
            HeartbeatPayload(bridgeId, documentName, canvasContext,
                uiStalledSince, null),
            Formatting.Indented);
    }

    // updatedAt is filled in by WriteHeartbeat; the inline body
    // leaves it empty.
    static object? HeartbeatPayload(
        string? bridgeId, string? documentName,
        PelnovexCanvasContext? canvasContext, string? uiStalledSince,
        string? updatedAt)
    {
        // The anonymous property names become the JSON keys verbatim, so the camelCase is spelled
        // out by hand here. A non-null canvasContext serializes through its own camelCase
        // attribute.
        return new
        {
            connected = true,
            bridgeId, documentName,
            bridgeVersion = PelnovexTemplateRepository.Version,
            templateRepository = PelnovexTemplateRepository.Repository,
            templateBranch = PelnovexTemplateRepository.Branch,
            uiStalledSince,
            canvasContext,
            updatedAt
        };
    }

    /// <summary>
    /// Uses the default RootDirectory.
    /// </summary>
    public static PelnovexRequest? TryClaimNext(string? bridgeId)
    {
        return TryClaimNext(bridgeId, RootDirectory);
    }

    // Claims the oldest pending request addressed to this bridge or to
    // none; a request that fails validation is completed as failed.
    public static PelnovexRequest? TryClaimNext(string? bridgeId, string rootDirectory)
    {
        // Creating pending and processing up front keeps the enumeration and the claiming move
        // from failing on a first run.
        string pendingDirectory = PendingDirectoryFor(rootDirectory);
        Directory.CreateDirectory(pendingDirectory);
        Directory.CreateDirectory(ProcessingDirectoryFor(rootDirectory));
        // Abandoned claims are failed before any new request is taken.
        ReapStaleClaims(rootDirectory);
        // Oldest first by creation time. OrderBy buffers the whole listing before the first file
        // is looked at.
        foreach (string file in Directory.EnumerateFiles(pendingDirectory, "*.json")
            .OrderBy(File.GetCreationTimeUtc)) {
            PelnovexRequest? request = null;
            // The parse here only checks the target bridge. If it throws, the empty catch lets the
            // file be claimed anyway, and it then fails below instead of sitting in pending
            // forever.
            try {
                request = JsonConvert.DeserializeObject<PelnovexRequest>(
                    File.ReadAllText(file));
                // A request for another session's bridge is left in place.
                if (!string.IsNullOrWhiteSpace(request?.TargetBridgeId)
                    && !string.Equals(request.TargetBridgeId, bridgeId,
                        StringComparison.OrdinalIgnoreCase)) {
                    // Comparison ignores case, so target "ABC" matches bridgeId "abc". A blank
                    // target lets any bridge claim the request, while a set target never matches a
                    // null bridgeId.
                    continue;
                }
            } catch { }

            // The file keeps its name in processing. Complete and ReapStaleClaims take the name
            // without its extension as the request id.
            string claimedPath = Path.Combine(
                ProcessingDirectoryFor(rootDirectory), Path.GetFileName(file));
            try {
                // The move is the claim lock, and it does not overwrite. If another bridge moved
                // the file first, or the destination already exists, an IOException
                // (FileNotFoundException derives from it) skips to the next file.
                File.Move(file, claimedPath);
            } catch (IOException) {
                continue;
            }

            try {
                // Reuses the earlier parse and rereads only when that parse failed. Content that
                // parses to null also ends up null here and is rejected.
                PelnovexRequest? claimed = request
                    ?? JsonConvert.DeserializeObject<PelnovexRequest>(
                        File.ReadAllText(claimedPath));
                if (claimed is null || string.IsNullOrWhiteSpace(claimed.Id)) {
                    throw new InvalidDataException(
                        "The Pelnovex request is incomplete.");
                }
                // Scratch out-variable only; every TryParse below overwrites it and its value is
                // never read.
                Guid requestIdentifier;
                if (!Guid.TryParse(claimed.Id, out requestIdentifier)) {
                    throw new InvalidDataException(
                        "The Pelnovex request identifier is invalid.");
                }
                // A blank kind defaults to "template", otherwise it is trimmed. The matches below
                // ignore case, so "Template" passes but keeps its original casing in Kind.
                claimed.Kind = string.IsNullOrWhiteSpace(claimed.Kind)
                    ? "template"
                    : claimed.Kind.Trim();
                if (string.Equals(claimed.Kind, "template",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (string.IsNullOrWhiteSpace(claimed.Template)) {
                        throw new InvalidDataException(
                            "The Pelnovex template request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "import-stl",
                        StringComparison.OrdinalIgnoreCase)) {
                    // An STL import needs a file path, units and a GUID target parameter.
                    if (string.IsNullOrWhiteSpace(claimed.FilePath)
                        || string.IsNullOrWhiteSpace(claimed.Units)
                        || !Guid.TryParse(
                            claimed.TargetParameterId, out requestIdentifier)) {
                        throw new InvalidDataException(
                            "The Pelnovex STL import request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "add-component",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (!Guid.TryParse(
                            claimed.ComponentId, out requestIdentifier)) {
                        throw new InvalidDataException(
                            "The Pelnovex component addition request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "remove-objects",
                        StringComparison.OrdinalIgnoreCase)) {
                    // The list must be non-empty and every entry a GUID. One bad id fails the
                    // whole request.
                    if (claimed.ObjectIds == null
                        || claimed.ObjectIds.Count == 0
                        || claimed.ObjectIds.Any(id => !Guid.TryParse(
                            id, out requestIdentifier))) {
                        throw new InvalidDataException(
                            "The Pelnovex object removal request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "connect-parameters",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (!Guid.TryParse(
                            claimed.SourceParameterId, out requestIdentifier)
                        || !Guid.TryParse(
                            claimed.TargetParameterId, out requestIdentifier)) {
                        throw new InvalidDataException(
                            "The Pelnovex connection request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "set-persistent-text",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (!Guid.TryParse(
                            claimed.TargetObjectId, out requestIdentifier)
                        || claimed.Value == null) {
                        throw new InvalidDataException(
                            "The Pelnovex persistent-text request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "set-persistent-value",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (!Guid.TryParse(
                            claimed.TargetObjectId, out requestIdentifier)
                        || claimed.Value == null
                        || string.IsNullOrWhiteSpace(claimed.ValueType)) {
                        throw new InvalidDataException(
                            "The Pelnovex persistent-value request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "set-modifier",
                        StringComparison.OrdinalIgnoreCase)) {
                    // The target must be a GUID and at least one of mapping, simplify or reverse
                    // must be given.
                    if (!Guid.TryParse(
                            claimed.TargetObjectId, out requestIdentifier)
                        || (string.IsNullOrWhiteSpace(claimed.Mapping)
                            && claimed.Simplify == null
                            && claimed.Reverse == null)) {
                        throw new InvalidDataException(
                            "The Pelnovex data-modifier request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "save-template",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (string.IsNullOrWhiteSpace(claimed.FilePath)) {
                        throw new InvalidDataException(
                            "The Pelnovex template-export request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "describe-component",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (!Guid.TryParse(
                            claimed.ComponentId, out requestIdentifier)) {
                        throw new InvalidDataException(
                            "The Pelnovex component-description request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "disconnect-parameters",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (!Guid.TryParse(
                            claimed.SourceParameterId, out requestIdentifier)
                        || !Guid.TryParse(
                            claimed.TargetParameterId, out requestIdentifier)) {
                        throw new InvalidDataException(
                            "The Pelnovex disconnection request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "set-selection",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (!Guid.TryParse(
                            claimed.TargetObjectId, out requestIdentifier)
                        || claimed.Value == null) {
                        throw new InvalidDataException(
                            "The Pelnovex selection request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "build-graph",
                        StringComparison.OrdinalIgnoreCase)) {
                    // A null node fails through node?.Alias. Because || short-circuits,
                    // node.ComponentId is read only once the alias is non-blank, so it is never
                    // dereferenced on null.
                    if (claimed.Nodes == null || claimed.Nodes.Count == 0
                        || claimed.Nodes.Any(node => string.IsNullOrWhiteSpace(node?.Alias)
                            || !Guid.TryParse(node.ComponentId, out requestIdentifier))) {
                        throw new InvalidDataException(
                            "The Pelnovex build-graph request needs at least one node with an alias and a componentId.");
                    }
                    // Aliases are trimmed and compared ignoring case. For example, nodes "a", "A "
                    // and "b" give 2 distinct aliases against 3 nodes, so the request is rejected.
                    // Edges are not checked here.
                    int distinctAliases = claimed.Nodes
                        .Select(node => node.Alias.Trim())
                        .Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    if (distinctAliases != claimed.Nodes.Count) {
                        throw new InvalidDataException(
                            "The Pelnovex build-graph request has duplicate node aliases.");
                    }
                } else if (string.Equals(claimed.Kind, "layout-objects",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (claimed.ObjectIds == null
                        || claimed.ObjectIds.Count == 0
                        || claimed.ObjectIds.Any(id => !Guid.TryParse(
                            id, out requestIdentifier))) {
                        throw new InvalidDataException(
                            "The Pelnovex layout request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "undo",
                        StringComparison.OrdinalIgnoreCase)) {
                    // Nothing else to check for an undo request.
                } else if (string.Equals(claimed.Kind, "read-data",
                        StringComparison.OrdinalIgnoreCase)) {
                    if (!Guid.TryParse(
                            claimed.TargetObjectId, out requestIdentifier)) {
                        throw new InvalidDataException(
                            "The Pelnovex data-read request is incomplete.");
                    }
                } else if (string.Equals(claimed.Kind, "capture-preview",
                        StringComparison.OrdinalIgnoreCase)
                        || string.Equals(claimed.Kind, "capture-canvas",
                            StringComparison.OrdinalIgnoreCase)) {
                    // For both capture kinds ObjectIds is optional. A null or empty list passes,
                    // but any entry present must be a GUID.
                    if (claimed.ObjectIds != null && claimed.ObjectIds.Any(
                            id => !Guid.TryParse(id, out requestIdentifier))) {
                        throw new InvalidDataException(
                            "The Pelnovex capture request names an invalid object id.");
                    }
                } else if (string.Equals(claimed.Kind, "update-object",
                        StringComparison.OrdinalIgnoreCase)) {
                    // The target must be a GUID and at least one updatable field must be set.
                    if (!Guid.TryParse(
                            claimed.TargetObjectId, out requestIdentifier)
                        || (claimed.NickName == null && claimed.Enabled == null
                            && claimed.Preview == null
                            && claimed.PivotX == null && claimed.PivotY == null)) {
                        throw new InvalidDataException(
                            "The Pelnovex object-update request is incomplete.");
                    }
                    // The pivot is all-or-nothing: PivotX given with PivotY null, or the reverse,
                    // is rejected.
                    if ((claimed.PivotX == null) != (claimed.PivotY == null)) {
                        throw new InvalidDataException(
                            "The Pelnovex object-update request needs both pivotX and pivotY to move an object.");
                    }
                } else {
                    // Any kind not matched above becomes a failed result naming that kind.
                    throw new InvalidDataException(
                        "Unsupported Pelnovex request kind: " + claimed.Kind);
                }

                // Recording the claim's location lets Complete delete it and TouchClaim refresh
                // it.
                claimed.ProcessingPath = claimedPath;
                PelnovexDebugLog.Write("claim", $"{claimed.Kind} {claimed.Id}");
                return claimed;
            } catch (Exception exception) {
                // A read or validation failure becomes a "failed" result under the file-name id,
                // and the loop moves on to the next pending file. One call can therefore fail
                // several requests before returning a valid one or null.
                Complete(
                    new PelnovexRequest {
                        Id = Path.GetFileNameWithoutExtension(
                            claimedPath),
                        ProcessingPath = claimedPath
                    },
                    "failed", exception.Message, null, rootDirectory);
            }
        }
        // Reached when no pending file could be claimed and validated.
        return null;
    }

    /// <summary>
    /// Uses the default RootDirectory.
    /// </summary>
    public static void Complete(PelnovexRequest? request,
        string state, string message, object? result = null)
    {
        Complete(request, state, message, result, RootDirectory);
    }

    public static void Complete(PelnovexRequest? request,
        string state, string message, object? result,
        string rootDirectory)
    {
        // A null request writes nothing and deletes nothing.
        if (request is null) {
            return;
        }
        string completedDirectory = CompletedDirectoryFor(rootDirectory);
        Directory.CreateDirectory(completedDirectory);
        string completedIdentifier;
        Guid requestIdentifier;
        // A GUID id is normalized to lowercase hyphenated form, so
        // "{0F8FAD5B-D9CB-469F-A165-70867728950E}" is written as
        // 0f8fad5b-d9cb-469f-a165-70867728950e. A non-GUID id gets a new random GUID instead.
        completedIdentifier = Guid.TryParse(request.Id,
            out requestIdentifier) ? requestIdentifier.ToString()
            : Guid.NewGuid().ToString();
        string path = Path.Combine(completedDirectory,
            completedIdentifier + ".json");
        // The result is written beside its final path and then moved over it.
        string temporaryPath = path + ".tmp";
        // Echoes the request fields next to state, message and result, so the reader sees what was
        // asked. For requests failed before parsing these fields are null.
        var payload = new {
            id = completedIdentifier,
            kind = request.Kind,
            template = request.Template,
            filePath = request.FilePath,
            componentId = request.ComponentId,
            objectIds = request.ObjectIds,
            targetObjectId = request.TargetObjectId,
            value = request.Value,
            valueType = request.ValueType,
            minimum = request.Minimum,
            maximum = request.Maximum,
            decimalPlaces = request.DecimalPlaces,
            overwrite = request.Overwrite,
            sourceParameterId = request.SourceParameterId,
            targetParameterId = request.TargetParameterId,
            mapping = request.Mapping,
            simplify = request.Simplify,
            reverse = request.Reverse,
            nickName = request.NickName,
            enabled = request.Enabled,
            preview = request.Preview,
            pivotX = request.PivotX,
            pivotY = request.PivotY,
            nodes = request.Nodes,
            edges = request.Edges,
            redo = request.Redo,
            maxItems = request.MaxItems,
            width = request.Width,
            height = request.Height,
            viewport = request.Viewport,
            state,
            message,
            result,
            completedAt = DateTimeOffset.UtcNow.ToString("O")
        };
        File.WriteAllText(temporaryPath,
            JsonConvert.SerializeObject(payload, Formatting.Indented));
        // Overwrite is true, so a second completion for the same id replaces the first.
        File.Move(temporaryPath, path, true);
        // Goes to the debug log, which writes only when diagnostics are enabled.
        PelnovexDebugLog.Write(
            "complete", $"{request.Kind} {completedIdentifier} {state}: {message}");

        // The processing copy is removed only after the result exists. If the delete fails,
        // ReapStaleClaims later finds the matching result and removes the leftover.
        if (!string.IsNullOrWhiteSpace(request.ProcessingPath)) {
            try { File.Delete(request.ProcessingPath); } catch { }
        }
        // Pruning on every completion keeps the completed folder bounded without a separate
        // cleanup pass.
        PruneCompleted(completedDirectory);
    }

    /// <summary>
    /// Refreshes the last write time that ReapStaleClaims measures. A null or blank path is a
    /// no-op, and failures are ignored.
    /// </summary>
    public static void TouchClaim(PelnovexRequest? request)
    {
        if (string.IsNullOrWhiteSpace(request?.ProcessingPath)) {
            return;
        }
        try { File.SetLastWriteTimeUtc(request.ProcessingPath, DateTime.UtcNow); }
        catch { }
    }

    // A claim whose freshness stamp outlives StaleClaimThreshold is
    // removed if it already has a result, and otherwise completed as
    // failed.
    public static void ReapStaleClaims(string rootDirectory)
    {
        string processingDirectory = ProcessingDirectoryFor(rootDirectory);
        if (!Directory.Exists(processingDirectory)) {
            return;
        }
        // Materialized first because Complete deletes files from this folder during the loop.
        var files = Directory.EnumerateFiles(processingDirectory, "*.json").ToList();
        foreach (string file in files) {
            try {
                // Age comes from the file's last write time, which only TouchClaim refreshes here.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file)
                    < StaleClaimThreshold) {
                    continue;
                }
                string requestIdentifier = Path.GetFileNameWithoutExtension(file);
                // A result already exists, so only the processing leftover needs removing.
                if (File.Exists(
                        Path.Combine(CompletedDirectoryFor(rootDirectory),
                            requestIdentifier + ".json"))) {
                    File.Delete(file);
                    continue;
                }
                PelnovexDebugLog.Write(rootDirectory, "reap", requestIdentifier);
                // Completing as failed also deletes the processing file, through the request's
                // ProcessingPath.
                Complete(
                    new PelnovexRequest {
                        Id = requestIdentifier, ProcessingPath = file
                    },
                    "failed",
                    "Pelnovex lost track of this request — Grasshopper closed "
                    + "or crashed while applying it. Inspect the canvas to see "
                    + "whether the edit landed, then retry.",
                    null, rootDirectory);
            } catch { }
        }
    }

    public static void PruneCompleted(string completedDirectory)
    {
        if (!Directory.Exists(completedDirectory)) {
            return;
        }
        try {
            // Sorted newest first by last write time, so Skip below keeps the newest.
            var files = Directory.GetFiles(completedDirectory, "*.json")
                .Select(file => new FileInfo(file))
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .ToList();
            var cutoff = DateTime.UtcNow - MaximumCompletedAge;
            // Deletes the union of everything past the newest 500 and everything older than 7
            // days. Distinct compares the same FileInfo instances, so overlaps are deleted once.
            // With 520 files of which the 30 oldest are past 7 days, Skip gives 20 and the age
            // test gives 30, and the 20 overlap, so 30 are deleted.
            var pruned = files.Skip(MaximumCompletedResults)
                .Concat(files.Where(info => info.LastWriteTimeUtc < cutoff))
                .Distinct();
            foreach (FileInfo info in pruned) {
                try { info.Delete(); } catch { }
            }
        } catch { }
    }

    public static void WriteCanvasIndex(PelnovexCanvasIndex index)
    {
        // Uses the default RootDirectory.
        WriteCanvasIndex(index, RootDirectory);
    }

    public static void WriteCanvasIndex(
        PelnovexCanvasIndex index, string rootDirectory)
    {
        Directory.CreateDirectory(rootDirectory);
        string path = Path.Combine(rootDirectory, "canvas-index.json");
        // A unique temporary name per write, then a move over canvas-index.json, as with the
        // heartbeat.
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporaryPath,
            JsonConvert.SerializeObject(index, Formatting.Indented));
        File.Move(temporaryPath, path, true);
    }
}
