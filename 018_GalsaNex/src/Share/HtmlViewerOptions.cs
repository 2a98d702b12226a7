namespace GalsaNex.Share;

/// <summary>Options for <see cref="HtmlViewerWriter"/>.</summary>
public sealed class HtmlViewerOptions
{
    /// <summary>
    /// When true the embedded binary payload is never compressed.
    /// When false (the default) the payload is gzip-compressed only above
    /// <see cref="CompressAboveBytes"/>.
    /// </summary>
    public bool NeverCompress { get; set; }

    /// <summary>Payload size above which the binary block is compressed, bytes. Default 64 KB.</summary>
    public int CompressAboveBytes { get; set; } = 64 * 1024;
}
