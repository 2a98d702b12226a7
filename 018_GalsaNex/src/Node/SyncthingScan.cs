namespace GalsaNex.Node;

/// <summary>
/// Asking Syncthing to rescan the folder an archive was written into.
///
/// The endpoint comes from the environment variables, field by field, and falls
/// back to what <see cref="UseManaged"/> set, so an endpoint can be repointed with
/// a restart.
///
/// The request is best-effort: a scan request that cannot be sent — Syncthing not
/// installed, stopped, listening elsewhere — is reported as a message and never as
/// an exception, since the archive is already on disk and Syncthing rescans
/// folders on its own cadence regardless.
/// </summary>
public static class SyncthingScan
{
    /// <summary>
    /// Each variable overrides one field on its own; the others still come from the managed
    /// endpoint.
    /// </summary>
    public const string UrlVariable = "WIND_SYNCTHING_URL";
    public const string ApiKeyVariable = "WIND_SYNCTHING_APIKEY";
    public const string FolderVariable = "WIND_SYNCTHING_FOLDER";

    /// <summary>
    /// 8384 is Syncthing's default GUI port, used when neither environment nor managed endpoint
    /// gives a URL.
    /// </summary>
    public const string DefaultUrl = "http://127.0.0.1:8384";

    private sealed record Endpoint(string Url, string ApiKey, string Folder);

    /// <summary>
    /// Volatile so a record set by UseManaged on one thread is seen whole by Resolve on another;
    /// the record is replaced, never mutated.
    /// </summary>
    private static volatile Endpoint? _managed;

    /// <summary>
    /// Set the endpoint used for every field no environment variable overrides.
    /// Any blank argument clears it.
    /// </summary>
    public static void UseManaged(string? url, string? apiKey, string? folder)
        => _managed = string.IsNullOrWhiteSpace(url)
            || string.IsNullOrWhiteSpace(apiKey)
            || string.IsNullOrWhiteSpace(folder)
            ? null
            : new Endpoint(url.Trim(), apiKey.Trim(), folder.Trim());

    /// <summary>
    /// Resolve the endpoint a notification would use, by the same precedence
    /// <see cref="Notify(string, HttpMessageHandler?, TimeSpan?)"/> applies.
    /// </summary>
    public static (string? Url, string? ApiKey, string? Folder) Resolve(Func<string, string?> env)
    {
        static string? Env(string? v) => string.IsNullOrWhiteSpace(v) ? null : v;

        // Read once into a local so all three fields come from the same record even if UseManaged
        // runs concurrently.
        Endpoint? managed = _managed;
        string? envUrl = Env(env(UrlVariable));
        string? envKey = Env(env(ApiKeyVariable));
        string? envFolder = Env(env(FolderVariable));
        // Whitespace-only environment values count as unset, so "  " falls back to the managed
        // field.
        return (envUrl ?? managed?.Url, envKey ?? managed?.ApiKey, envFolder ?? managed?.Folder);
    }

    /// <summary>
    /// Build the scan request, or null when there is no api key or no folder to scan.
    /// <paramref name="url"/> is the Syncthing GUI base, <see cref="DefaultUrl"/> when blank.
    /// </summary>
    public static HttpRequestMessage? Request(
        string? url,
        string? apiKey,
        string? folder,
        string fileName)
    {
        // A missing URL is not a reason to skip; it defaults below.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        string endpoint = (string.IsNullOrWhiteSpace(url) ? DefaultUrl : url.Trim()).TrimEnd('/');
        // Both query values are percent-escaped, so a file name with spaces or & stays one sub
        // parameter.
        string relative =
            $"{endpoint}/rest/db/scan?folder={Uri.EscapeDataString(folder.Trim())}"
            + $"&sub={Uri.EscapeDataString(fileName)}";

        return new HttpRequestMessage(HttpMethod.Post, relative)
        {
            Headers = { { "X-API-Key", apiKey.Trim() } },
        };
    }

    /// <summary>
    /// Request a scan of <paramref name="fileName"/>, resolving the endpoint from the
    /// process environment. Returns a log line, or null when no endpoint is configured.
    /// </summary>
    public static string? Notify(string fileName, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
        => Notify(fileName, Environment.GetEnvironmentVariable, handler, timeout);

    /// <summary>
    /// Resolving through <paramref name="env"/> rather than
    /// <see cref="Environment.GetEnvironmentVariable(string)"/> lets the caller choose
    /// where the endpoint comes from.
    /// </summary>
    public static string? Notify(
        string fileName,
        Func<string, string?> env,
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null)
    {
        (string? url, string? apiKey, string? folder) = Resolve(env);
        // A null key or folder after resolution makes this return null rather than a failure
        // message.
        return Notify(url, apiKey, folder, fileName, handler, timeout);
    }

    /// <summary>
    /// The whole operation against an explicit endpoint. Best-effort by contract: a
    /// refused, timed-out, or impossible request costs nothing but immediacy and the
    /// failure is a log line — never an exception.
    /// </summary>
    public static string? Notify(
        string? url,
        string? apiKey,
        string? folder,
        string fileName,
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null)
    {
        try
        {
            // Without an api key or folder there is nothing to ask for.
            using HttpRequestMessage? request = Request(url, apiKey, folder, fileName);
            if (request is null)
            {
                return null;
            }

            using HttpClient client = handler is null
                ? new HttpClient(SyncthingHttp.LoopbackHandler())
                : new HttpClient(handler, disposeHandler: false);
            // The 10 s default bounds the blocking Send on the caller's thread.
            client.Timeout = timeout ?? TimeSpan.FromSeconds(10);
            using HttpResponseMessage response = client.Send(
                request,
                CancellationToken.None);

            // A non-success status is a message like the transport failures, never an exception.
            return response.IsSuccessStatusCode
                ? $"syncthing: scan requested for {fileName}"
                : $"syncthing: scan request for {fileName} refused "
                    + $"({(int)response.StatusCode} {response.ReasonPhrase}); "
                    + "the archive is on disk and ships on the next scan";
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or OperationCanceledException
                or InvalidOperationException or UriFormatException)
        {
            // Only the listed exception types become messages; any other type still propagates.
            return $"syncthing: scan request for {fileName} failed "
                + $"({ex.GetType().Name}: {ex.Message}); "
                + "the archive is on disk and ships on the next scan";
        }
    }
}
