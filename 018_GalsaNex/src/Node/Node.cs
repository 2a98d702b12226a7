using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaNex.Node;

/// One case part as the server lists it. `Verdict` is the verdict blob when
/// one was kept, or its absence when it was not.
public sealed record CasePart(
    [property: JsonPropertyName("part")] string Part,
    [property: JsonPropertyName("archive")] string Archive,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("bytes")] long? Bytes = null,
    [property: JsonPropertyName("mesh_sha256")] string? MeshSha256 = null,
    [property: JsonPropertyName("worker_id")] string? WorkerId = null,
    [property: JsonPropertyName("verdict")] System.Text.Json.Nodes.JsonObject? Verdict = null,
    [property: JsonPropertyName("at_broker")] bool AtBroker = false)
{
    // the two roles a case part can take
    public const string Mesh = "mesh";
    /// <summary>
    /// These are the two roles the code names; the records keep Part and Archive as plain strings,
    /// so nothing checks a deserialized value against these constants.
    /// </summary>
    public const string CaseArchive = "archive";
}

/// What the server knows about a part's upload so far. `Offset` is where the
/// next upload chunk starts.
public sealed record PartUploadState(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("offset")] long Offset,
    [property: JsonPropertyName("chunk_bytes")] long? ChunkBytes = null,
    [property: JsonPropertyName("max_chunk_bytes")] long? MaxChunkBytes = null,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("last_failure")] string? LastFailure = null)
{
    /// <summary>
    /// Only these four states count as finished; any other value, including an unknown one or a
    /// case variant such as "Stored", reads as still in progress, so a caller polling on this keeps
    /// going. "mismatch" and "declined" end the upload without a stored part, so callers must check
    /// State, not just Finished.
    /// </summary>
    public bool Finished => State is "stored" or "declined" or "unsupported" or "mismatch";
}

/// The server's release endpoint (read by a draining worker).
public sealed record NodeRelease(
    [property: JsonPropertyName("target_build")] string TargetBuild,
    [property: JsonPropertyName("file")] string? File,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("apply")] string? Apply,
    [property: JsonPropertyName("drain")] bool Drain,
    [property: JsonPropertyName("drain_reason")] string? DrainReason,
    [property: JsonPropertyName("blocked")] bool Blocked,
    [property: JsonPropertyName("canary")] bool Canary);

/// The caller's identity as the server sees it: scope, auth kind and machine.
public sealed record WhoAmI(
    [property: JsonPropertyName("scope")] string Scope,
    [property: JsonPropertyName("auth")] string Auth,
    [property: JsonPropertyName("machine")] string Machine);

/// One part a client wants: its id, hash, size, and archive.
public sealed record WantedPart(
    [property: JsonPropertyName("part")] string Part,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("bytes")] long? Bytes,
    [property: JsonPropertyName("archive")] string Archive);
