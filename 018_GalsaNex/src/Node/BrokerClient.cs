using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaNex.Node;

/// <summary>
/// A bearer-token client for the broker's HTTP API. A bundle node is a plain HTTP client
/// that can be anywhere; the bearer token is its whole authority.
/// </summary>
public sealed class BrokerClient : IDisposable
{
    private readonly HttpClient _http;

    public string BaseUrl { get; }

    public BrokerClient(string baseUrl, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        // A handler passed in is not disposed with this client, so its owner keeps control of its
        // lifetime; without one the client owns its own default handler.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, false);
        // The default timeout of 30 seconds also covers part downloads, which are read as a stream
        // after the headers arrive.
        _http.Timeout = timeout ?? TimeSpan.FromSeconds(30);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("galredor-node");
    }

    /// <summary>Starts a pairing from a name and a hash of the bearer token.</summary>
    public Task<PairStart> PairStartAsync(string? name, string tokenHash, string host, string? platform,
        CancellationToken ct = default) =>
        SendAsync<PairStart>(HttpMethod.Post, "/v1/pair/start", bearer: null,
            new { name, token_hash = tokenHash, host, platform }, ct);

    public Task<PairStatus> PairPollAsync(string userCode, string token, CancellationToken ct = default) =>
        SendAsync<PairStatus>(HttpMethod.Post, "/v1/pair/poll", token, new { user_code = userCode }, ct);

    public Task<WhoAmI> WhoAmIAsync(string token, CancellationToken ct = default) =>
        SendAsync<WhoAmI>(HttpMethod.Get, "/v1/whoami", token, null, ct);

    /// <summary>
    /// Optional hook: decides the <c>continue_from_broker</c> claim sent with a lease request.
    /// A hook that throws counts as <c>false</c>.
    /// </summary>
    public Func<bool>? CanContinueFromBroker { get; set; }

    /// <summary>
    /// Lease up to <paramref name="count"/> cases to (<paramref name="host"/>, <paramref name="cluster"/>).
    /// <paramref name="resumeCaseIds"/> and <paramref name="recipes"/> are sent as null when empty.
    /// </summary>
    public Task<LeasedCase[]> LeaseAsync(string token, string workerId, int count, int leaseSeconds,
        IReadOnlyList<string>? splits, string host, string cluster,
        IReadOnlyList<string>? resumeCaseIds, CancellationToken ct = default,
        BuildIdentity? build = null, IReadOnlyList<string>? recipes = null) =>
        SendAsync<LeasedCase[]>(HttpMethod.Post, "/v1/lease", token,
            new
            {
                worker_id = workerId,
                count,
                lease_seconds = leaseSeconds,
                splits,
                host,
                cluster,
                resume_case_ids = resumeCaseIds is { Count: > 0 } ? resumeCaseIds : null,
                build = build?.Build,
                version = build?.Version,
                platform = build?.Platform,
                recipes = recipes is { Count: > 0 } ? recipes : null,
                supports_guard_ordinals = false,
                continue_from_broker = LeaseCanContinueFromBroker(),
            }, ct);

    private bool LeaseCanContinueFromBroker()
    {
        try
        {
            // An unset hook counts as false, not as an error.
            return CanContinueFromBroker?.Invoke() == true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Ask whether the fleet's standard build has moved past this node's own. <c>null</c> means the
    /// broker does not know the route (404 or 405); the node then runs as it stands.
    /// </summary>
    public async Task<NodeRelease?> NodeReleaseAsync(string token, string workerId, BuildIdentity me,
        string? failedBuild = null, string? failedReason = null, string? state = null,
        CancellationToken ct = default)
    {
        // Escaped per value (`Uri.EscapeDataString` escapes `&`, `=` and spaces, so each parameter
        // arrives intact).
        string query =
            $"worker_id={Uri.EscapeDataString(workerId)}" +
            $"&platform={Uri.EscapeDataString(me.Platform)}" +
            $"&build={Uri.EscapeDataString(me.Build)}";
        // failed_reason is sent only together with failed_build, and an absent reason is sent as
        // empty. Reasons are cut to 300 characters and state to 200, which keeps the query string
        // short.
        if (!string.IsNullOrEmpty(failedBuild))
            query += $"&failed_build={Uri.EscapeDataString(failedBuild)}" +
                     $"&failed_reason={Uri.EscapeDataString(Clip(failedReason ?? "", 300))}";
        if (!string.IsNullOrEmpty(state))
            query += $"&state={Uri.EscapeDataString(Clip(state, 200))}";
        try
        {
            return await SendAsync<NodeRelease>(HttpMethod.Get, "/v1/node/release?" + query, token,
                null, ct).ConfigureAwait(false);
        }
        catch (BrokerException ex) when ((int)ex.StatusCode is 404 or 405)
        {
            return null;
        }
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so a 301-char reason keeps its first 300 chars.
    /// </summary>
    private static string Clip(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>
    /// Renews the lease. <c>false</c> means the lease is gone (the broker answered 409) —
    /// stop writing to the case.
    /// </summary>
    public async Task<bool> HeartbeatAsync(string token, string leaseId, int leaseSeconds, string? detail,
        CancellationToken ct = default)
    {
        try
        {
            await SendAsync<JsonElement>(HttpMethod.Post, "/v1/heartbeat", token,
                new { lease_id = leaseId, lease_seconds = leaseSeconds, detail }, ct).ConfigureAwait(false);
            return true;
        }
        catch (BrokerException ex) when ((int)ex.StatusCode == 409)
        {
            return false;
        }
    }

    /// <summary>
    /// Report progress for the case a lease holds. <see cref="TelemetryAnswer.Recorded"/>, or
    /// <see cref="TelemetryAnswer.NotSupported"/> when this broker predates the route — the worker treats
    /// that as "no data", not as an error, so a case still completes.
    /// </summary>
    public async Task<TelemetryAnswer> TelemetryAsync(string token, string leaseId, string caseId, string kind,
        JsonObject data, CancellationToken ct = default)
    {
        try
        {
            await SendAsync<JsonElement>(HttpMethod.Post, "/v1/telemetry", token,
                new { lease_id = leaseId, case_id = caseId, kind, data }, ct).ConfigureAwait(false);
            return TelemetryAnswer.Recorded;
        }
        catch (BrokerException ex) when ((int)ex.StatusCode == 409)
        {
            return TelemetryAnswer.LeaseGone;
        }
        catch (BrokerException ex) when ((int)ex.StatusCode is 404 or 405)
        {
            return TelemetryAnswer.NotSupported;
        }
    }

    /// <summary>Answer <c>POST /v1/parts</c>; the same three-way division as <see cref="TelemetryAsync"/>.</summary>
    public async Task<PartAnswer> ReportPartAsync(string token, string leaseId, string caseId, string part, string archive,
        string sha256, long? bytes, string? meshSha256, JsonObject? verdict = null, CancellationToken ct = default)
    {
        try
        {
            await SendAsync<JsonElement>(HttpMethod.Post, "/v1/parts", token,
                new
                {
                    lease_id = leaseId,
                    case_id = caseId,
                    part,
                    archive,
                    sha256,
                    bytes,
                    mesh_sha256 = meshSha256,
                    verdict
                }, ct).ConfigureAwait(false);
            return PartAnswer.Recorded;
        }
        catch (BrokerException ex) when ((int)ex.StatusCode == 409)
        {
            return PartAnswer.LeaseGone;
        }
        catch (BrokerException ex) when ((int)ex.StatusCode is 404 or 405)
        {
            return PartAnswer.NotSupported;
        }
    }

    /// <summary>
    /// Upload one field's bytes, under the lease that holds the case. <see cref="FieldAnswer.Stored"/>,
    /// <see cref="FieldAnswer.LeaseGone"/> on 409, or <see cref="FieldAnswer.NotSupported"/> when this broker
    /// predates the route.
    /// </summary>
    public async Task<FieldAnswer> PutFieldAsync(string token, string leaseId, string caseId, string direction,
        byte[] blob, CancellationToken ct = default)
    {
        string path =
            $"/v1/cases/{Uri.EscapeDataString(caseId)}/fields/{Uri.EscapeDataString(direction)}" +
            $"?lease_id={Uri.EscapeDataString(leaseId)}";

        using var request = new HttpRequestMessage(HttpMethod.Put, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new ByteArrayContent(blob);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return FieldAnswer.Stored;

        // The body is read only for errors, so that the broker's detail can go into the exception
        // for statuses not handled below.
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        switch (response.StatusCode)
        {
            case HttpStatusCode.Conflict:
                return FieldAnswer.LeaseGone;
            case HttpStatusCode.NotFound:
            case HttpStatusCode.MethodNotAllowed:
                return FieldAnswer.NotSupported;
            default:
                throw new BrokerException((int)response.StatusCode, Detail(text, response.StatusCode));
        }
    }

    /// <summary>
    /// Store an earlier case's field through the backfill route. A 409 means the broker already holds it;
    /// a 403 means the case is not this node's to fill.
    /// </summary>
    public async Task<FieldAnswer> BackfillFieldAsync(string token, string caseId, string direction,
        byte[] blob, CancellationToken ct = default)
    {
        string path = $"/v1/cases/{Uri.EscapeDataString(caseId)}/fields/{Uri.EscapeDataString(direction)}/backfill";

        using var request = new HttpRequestMessage(HttpMethod.Put, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = new ByteArrayContent(blob);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return FieldAnswer.Stored;

        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        switch (response.StatusCode)
        {
            // On the backfill route a 409 means the broker already holds the field, so it counts
            // as stored, unlike the lease route where 409 means the lease is gone.
            case HttpStatusCode.Conflict:
                // Already stored.
                return FieldAnswer.Stored;
            // A 403 here means the case is not this node's to fill, and it is reported through the
            // same LeaseGone answer that the lease route uses for 409.
            case HttpStatusCode.Forbidden:
                return FieldAnswer.LeaseGone;
            case HttpStatusCode.NotFound:
            case HttpStatusCode.MethodNotAllowed:
                return FieldAnswer.NotSupported;
            default:
                throw new BrokerException((int)response.StatusCode, Detail(text, response.StatusCode));
        }
    }

    /// <summary>
    /// Complete under a lease: report the result and its metrics in one call.
    /// </summary>
    public Task CompleteAsync(string token, string leaseId, string caseId, string? resultUri, string? sha256,
        long? bytes, IReadOnlyDictionary<string, object?>? metrics, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "/v1/complete", token,
            new
            {
                lease_id = leaseId,
                case_id = caseId,
                result_uri = resultUri,
                result_sha256 = sha256,
                result_bytes = bytes,
                metrics,
            }, ct);

    public Task FailAsync(string token, string leaseId, string error, bool retryable, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "/v1/fail", token,
            new { lease_id = leaseId, error, retryable }, ct);

    public Task ReleaseAsync(string token, string leaseId, string reason, CancellationToken ct = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "/v1/release", token,
            new { lease_id = leaseId, reason }, ct);

    /// <summary>
    /// Ask the broker which parts of <paramref name="caseIds"/> are worth re-sending.
    /// </summary>
    /// <remarks>
    /// <c>null</c> means the broker does not know the route (404 or 405), in which case the node runs no
    /// different to how it runs under an older broker.
    /// </remarks>
    public async Task<PartsWanted?> PartsWantedAsync(string token, IReadOnlyList<string> caseIds,
        CancellationToken ct = default)
    {
        try
        {
            return await SendAsync<PartsWanted>(HttpMethod.Post, "/v1/parts/wanted", token,
                new { cases = caseIds }, ct).ConfigureAwait(false);
        }
        catch (BrokerException ex) when ((int)ex.StatusCode is 404 or 405)
        {
            return null;
        }
    }

    /// <summary>
    /// The fleet's Syncthing master, workers and continuations (<c>GET /v1/syncthing</c>). <c>null</c> means the
    /// broker does not know the route (404 or 405): it predates Syncthing pairing, so no master is configured.
    /// </summary>
    public async Task<SyncthingFleet?> SyncthingAsync(string token, CancellationToken ct = default)
    {
        try
        {
            return await SendAsync<SyncthingFleet>(HttpMethod.Get, "/v1/syncthing", token, null, ct).ConfigureAwait(false);
        }
        catch (BrokerException ex) when ((int)ex.StatusCode is 404 or 405)
        {
            return null;
        }
    }

    private static string PartPath(string caseId, string part) =>
        "/v1/cases/" + Uri.EscapeDataString(caseId) + "/parts/" + Uri.EscapeDataString(part);

    /// <summary>
    /// Offer a part, and say what it weighs: everything <see cref="PutPartChunkAsync"/> later appends is to
    /// agree with this. Returns the upload state the broker answers with; a broker that predates the route
    /// answers <c>unsupported</c>.
    /// </summary>
    public async Task<PartUploadState> StartPartUploadAsync(string token, string caseId, string part, string sha256,
        long bytes, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + PartPath(caseId, part) + "/upload");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Content = JsonContent.Create(new { sha256, bytes });

        using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        return await PartAnswerOf(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send the bytes that start at <paramref name="offset"/>, as a raw body.
    /// 
    /// <para>
    /// A <c>409</c> whose body is <c>{"detail": {"offset": N}}</c> is a <c>resync</c> at the offset the broker holds,
    /// which is where this node resumes. The complete archive's length rides the query.
    /// </para>
    /// </summary>
    public async Task<PartUploadState> PutPartChunkAsync(string token, string caseId, string part, long offset,
        long totalBytes, ReadOnlyMemory<byte> chunk, CancellationToken ct = default)
    {
        // Both numbers are integers and need no escaping; the full length is sent with each chunk
        // so the broker can check it against what StartPartUploadAsync declared.
        string path = PartPath(caseId, part) + $"/upload?offset={offset}&bytes={totalBytes}";
        using var request = new HttpRequestMessage(HttpMethod.Put, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
     
        // The chunk is wrapped as it is, and the caller's memory must stay unchanged until the
        // send completes.
        request.Content = new ReadOnlyMemoryContent(chunk);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        return await PartAnswerOf(response, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The common reading of the two upload routes' answers: a success is the state the broker sends;
    /// 404/405 is <c>unsupported</c>, 507 is <c>full</c>, a 409 with an offset is <c>resync</c>, any other 409
    /// and 422 are <c>mismatch</c>; everything else throws.
    /// </summary>
    private static async Task<PartUploadState> PartAnswerOf(HttpResponseMessage response, CancellationToken ct)
    {
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        if (response.IsSuccessStatusCode)
        {
            // A success body of JSON null is turned into an exception, so callers never receive a
            // null state.
            return JsonSerializer.Deserialize<PartUploadState>(text) ??
                throw new BrokerException(status, "the broker sent an empty answer");
        }

        string detail = Detail(text, response.StatusCode);
        switch (status)
        {
            case 404 or 405:
                // A broker without the upload routes is reported as a state, not an exception, so
                // callers can fall back without a try/catch.
                return new PartUploadState("unsupported", 0, null, null, detail, null);
            case 507:
                return new PartUploadState("full", 0, null, null, detail, null);
            // A 409 counts as resync only when its body carries an integer detail.offset; that
            // offset is where the next chunk should start.
            case 409 when DetailOffset(text) is long offset:
                return new PartUploadState("resync", offset, null, null, detail, null);
            // A 409 without a readable offset falls through to mismatch, as does 422.
            case 409:
            case 422:
                return new PartUploadState("mismatch", 0, null, null, detail, null);
            default:
                throw new BrokerException(status, detail);
        }
    }

    /// <summary>
    /// Where a 409 points to resume: the broker answers <c>{"detail": {"offset": N}}</c>. <c>null</c> — an answer
    /// that is not that shape — is read as <c>mismatch</c> at the call site.
    /// </summary>
    private static long? DetailOffset(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            // Every step is checked for shape, so a string detail, a missing offset or a
            // non-integer offset all give null, not an exception.
            if (document.RootElement.TryGetProperty("detail", out var detail)
                && detail.ValueKind == JsonValueKind.Object
                && detail.TryGetProperty("offset", out var offset)
                && offset.TryGetInt64(out long value))
            {
                return value;
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Download one part of a case to <paramref name="destination">destination</paramref>, resuming a
    /// transfer that was cut off: the bytes already in <c>destination + ".part"</c> are never fetched again,
    /// and the Range sent is <c>bytes=&lt;have&gt;-</c>.
    /// 
    /// <para>
    /// Only a 206 is appended; any other success carries the whole archive, so the partial file is truncated
    /// and written from the start. A 416 means the partial file already holds everything. The archive's own
    /// sha-256 is the final check in every route: what lands at <c>destination</c> is the hash the caller
    /// expects—a transfer that cannot prove that is a <c>BrokerException</c>.
    /// </para>
    /// </summary>
    public async Task<string> DownloadPartAsync(string token, string caseId, string part, string destination, string sha256,
        CancellationToken ct = default)
    {
        string partial = destination + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // A missing partial file starts at zero, so no Range header is sent and the whole archive
        // is requested.
        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + PartPath(caseId, part) + "/blob");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // An open-ended range (have to end); only a non-empty partial file asks to resume, so a
        // first transfer is a plain GET.
        if (have > 0) request.Headers.Range = new RangeHeaderValue(have, null);
        using HttpResponseMessage response =
            await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A 416 leaves the partial file untouched; the hash below is the only thing that decides
        // whether it is kept or deleted.
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // The broker holds no more than what is here; the hash below decides whether it is whole.
            have = -1;
        }
        else if (response.IsSuccessStatusCode)
        {
            // A 206 is a range; anything else is the whole archive behind a broker that ignores ranges.
            bool append = response.StatusCode == HttpStatusCode.PartialContent && have > 0;
            await using (Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var target = new FileStream(
                partial, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Copied in 1 MiB buffers, so an archive is streamed to disk and never held whole
                // in memory.
                await source.CopyToAsync(target, 1 << 20, ct).ConfigureAwait(false);
            }
        }
        else
        {
            string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new BrokerException((int)response.StatusCode, Detail(text, response.StatusCode));
        }

        string got;
        // The hash covers the whole partial file, both the bytes kept from earlier attempts and
        // the ones just fetched, so a corrupt earlier prefix also fails here.
        await using (var bytes = File.OpenRead(partial))
        {
            got = Convert.ToHexString(await SHA256.HashDataAsync(bytes, ct).ConfigureAwait(false)).ToLowerInvariant();
        }
        if (!string.Equals(got, sha256, StringComparison.OrdinalIgnoreCase))
        {
            // A partial file that hashes wrong is deleted, so the next attempt starts from zero
            // instead of resuming onto bad bytes.
            File.Delete(partial);
            throw new BrokerException(422, $"the broker's {part} of {caseId} hashes to " +
                $"{got}, not {sha256}; it was not kept");
        }

        // The destination only ever receives a file whose hash matched; an existing destination is
        // replaced.
        File.Move(partial, destination, overwrite: true);
        return destination;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? bearer, object? body,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        // A null bearer sends no Authorization header, which pairing start relies on.
        if (bearer is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null) request.Content = JsonContent.Create(body);

        using HttpResponseMessage response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        string text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new BrokerException((int)response.StatusCode, Detail(text, response.StatusCode));

        // A body that parses to null, such as the literal null, is an error and not a default
        // value.
        return JsonSerializer.Deserialize<T>(text)
               ?? throw new BrokerException((int)response.StatusCode, "the broker sent an empty answer");
    }

    /// <summary>The broker's <c>{"detail": ...}</c> when present, else the status code.</summary>
    private static string Detail(string text, HttpStatusCode status)
    {
        try
        {
            // A body that is not JSON, such as an HTML error page, falls back to the status code.
            // A non-string detail is returned as its raw JSON.
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.TryGetProperty("detail", out var detail))
                return detail.ValueKind == JsonValueKind.String ? detail.GetString()! : detail.GetRawText();
        }
        catch (JsonException)
        {
        }

        // Also the result for an empty body, for example "HTTP 502".
        return $"HTTP {(int)status}";
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Thrown when no mesh is available to run on; the message says why.</summary>
public sealed class MeshUnavailableException : Exception
{
    public MeshUnavailableException(string message) : base(message)
    {
    }
}
