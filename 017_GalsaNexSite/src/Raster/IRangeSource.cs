namespace GalsaNex.Site.Raster;

/// <summary>A source of byte ranges.</summary>
public interface IRangeSource : IDisposable
{
    Task<byte[]> ReadAsync(long offset, int length, CancellationToken ct = default);
    /// <summary>
    /// Counts requests issued, so callers can measure how many round trips a read took.
    /// </summary>
    int Requests { get; }
}
