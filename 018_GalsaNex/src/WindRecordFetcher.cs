using System.Net;

namespace GalsaNex;

/// <summary>
/// Wind data records, from the places that keep them. None of this sits next to a foam model: the
/// climate engine runs on a <see cref="WindRecord"/>, however it was obtained.
///
/// This file is the shared half of the three sources — the HTTP client and its politeness, and
/// where the bytes are kept (one file per year per place, so a re-run only downloads what is
/// missing). The record formats are in <see cref="EpwWindRecord"/>, <see cref="CsvWindRecord"/> and
/// the two network providers.
/// </summary>
public static class WindRecordFetcher
{
    /// <summary>Where downloaded records are kept.</summary>
    public static string DefaultCacheDir => Path.Combine(ClimateIndexResource.CacheDir, "WindRecords");

    /// <summary>A client that says who it is, which the databases ask of their callers.</summary>
    public static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GalreDor-WindClimate (https://galredor.com)");
        return http;
    }

    /// <summary>Whether <see cref="FetchAsync"/> would touch the network for this request.</summary>
    public static bool IsFullyCached(WindRecordRequest request, string? cacheDir = null)
    {
        cacheDir ??= DefaultCacheDir;
        switch (request.Source)
        {
            case WindRecordSource.Epw:
            case WindRecordSource.Csv:
                // Local files need no download; an empty list is never counted as cached.
                return request.Files.Count > 0 && request.Files.All(File.Exists);
            case WindRecordSource.Era5:
                for (int year = request.FirstYear; year <= request.LastYear; year++)
                    if (!File.Exists(OpenMeteoArchive.CachePath(cacheDir!, request.Latitude, request.Longitude, year)))
                        return false;
                return true;
            case WindRecordSource.Isd:
                // Without a station there is no path to check, so the request cannot be answered
                // from disk.
                if (string.IsNullOrWhiteSpace(request.StationId)) return false;
                for (int year = request.FirstYear; year <= request.LastYear; year++)
                    if (!File.Exists(IsdLite.CachePath(cacheDir!, request.StationId, year))
                        && !File.Exists(IsdLite.MissingMarker(cacheDir!, request.StationId, year)))
                        return false;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Fetches the request: from disk if every file is there (so a rerun does not download again),
    /// otherwise from the database, one year per request on a polite pace.
    /// </summary>
    public static async Task<WindRecord> FetchAsync(WindRecordRequest request,
        HttpClient? http = null,
        string? cacheDir = null,
        IProgress<WindRecordProgress>? progress = null,
        CancellationToken token = default)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        cacheDir ??= DefaultCacheDir;

        switch (request.Source)
        {
            case WindRecordSource.Epw:
                return EpwWindRecord.Read(request.Files, progress, token);
            case WindRecordSource.Csv:
                if (request.Files.Count == 0) throw new ArgumentException("The CSV source needs a file.");
                return CsvWindRecord.Read(request.Files[0], request.Latitude, request.Longitude);
        }

        ValidateNetworkRequest(request);
        // A caller's client is left open for the caller; only one made here is disposed.
        bool own = http is null;
        http ??= CreateClient();
        try
        {
            return request.Source == WindRecordSource.Era5
                ? await OpenMeteoArchive.FetchAsync(http, request, cacheDir, progress, token).ConfigureAwait(false)
                : await IsdLite.FetchAsync(http, request, cacheDir, progress, token).ConfigureAwait(false);
        }
        finally
        {
            if (own) http.Dispose();
        }
    }

    private static void ValidateNetworkRequest(WindRecordRequest request)
    {
        if (double.IsNaN(request.Latitude) || double.IsNaN(request.Longitude)
            || request.Latitude is < -90 or > 90 || request.Longitude is < -180 or > 180)
            throw new ArgumentException("A network source needs a latitude in [-90, 90] and a longitude in [-180, 180].");

        if (request.FirstYear > request.LastYear)
            throw new ArgumentException($"First year {request.FirstYear} is after last year {request.LastYear}.");

        // One floor for both network sources, 1940 being the first year either can serve.
        if (request.FirstYear < 1940)
            throw new ArgumentException("ERA5 starts in 1940 and ISD's hourly record is sparse before 1973; start at 1940 or later.");

        if (request.LastYear > DateTime.UtcNow.Year)
            throw new ArgumentException($"Last year {request.LastYear} is in the future.");
    }

    /// <summary>The bytes at a URL, or null when the server answers 404.</summary>
    internal static async Task<byte[]?> GetAsync(HttpClient http, string url, CancellationToken token)
    {
        // 429 and the odd transient failure are retried; a 404 is an answer (no station files for
        // that year) and costs one request.
        int[] delays = { 5, 15, 45 };
        // Attempts 0 to 2 sleep 5, 15 and 45 s before trying again; the fourth failure (attempt 3
        // >= delays.Length) is thrown, so a URL costs at most four requests.
        for (int attempt = 0; ; attempt++)
        {
            // One at a time in here, which keeps the pace above across a parallel caller.
            await Gate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                // Only the slot is reserved under the lock, not the request itself: the next
                // caller waits for this one's start time plus the interval, while the download
                // runs outside the gate.
                TimeSpan wait = _lastRequestUtc + PoliteInterval - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, token).ConfigureAwait(false);
                // Stamped before the lock is released so a waiting caller measures its pause from
                // this start, not from an older one.
                _lastRequestUtc = DateTime.UtcNow;
            }
            finally
            {
                Gate.Release();
            }

            using HttpResponseMessage response = await http.GetAsync(url, token).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound) return null;

            // 429 and every 5xx are worth another try; any other failure status is thrown at once.
            bool retryable = (int)response.StatusCode == 429 || (int)response.StatusCode >= 500;
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);

            if (!retryable || attempt >= delays.Length)
            {
                // The server's error body goes into the message, cut by Trim to 300 characters so
                // a full HTML error page does not flood the log.
                string problem = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase} from "
                    + $"{new Uri(url).Host}: {Trim(problem)}");
            }
            await Task.Delay(TimeSpan.FromSeconds(delays[attempt]), token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A null body becomes an empty string.
    /// </summary>
    private static string Trim(string? s) => s is null || s.Length <= 300 ? s ?? "" : s[..300] + "…";

    /// <summary>
    /// The bytes at a path of their own. Writing is atomic, so an interrupted download
    /// is not mistaken for a complete one.
    /// </summary>
    internal static void WriteCache(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A unique temporary name beside the target keeps two writers of the same year from
        // sharing a half-written file, and the same directory keeps the move a rename.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tmp, bytes);
        // The file only appears under its final name once it is complete, which is what
        // IsFullyCached and the readers trust.
        File.Move(tmp, path, overwrite: true);
    }

    internal static byte[] Gzip(byte[] raw)
    {
        using var buffer = new MemoryStream();
        // The gzip stream must be disposed before ToArray, or its last block and trailer are not
        // yet in the buffer; leaveOpen keeps the buffer readable after that.
        using (var gz = new System.IO.Compression.GZipStream(buffer, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
        {
            gz.Write(raw, 0, raw.Length);
        }
        return buffer.ToArray();
    }

    internal static byte[] Gunzip(byte[] compressed)
    {
        using var input = new MemoryStream(compressed);
        using var gz = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress);
        using var output = new MemoryStream();
        gz.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>ISD is asked of a US Government server: one request at a time, never in parallel.</summary>
    public static TimeSpan PoliteInterval { get; set; } = TimeSpan.FromSeconds(1);

    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static DateTime _lastRequestUtc = DateTime.MinValue;
}
