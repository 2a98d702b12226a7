namespace GalsaNex.Node;

/// <summary>
/// Turning a typed broker address into the address <c>node pair</c> stores.
///
/// <para>Accepts address-shaped input with or without a scheme. A missing scheme
/// defaults to <c>https://</c>; a typed <c>http://</c> origin is kept and checked.
/// Plain <c>http</c> is refused to a non-loopback host unless <c>--insecure</c> was
/// given - because the very next thing pairing stores is that machine's credential,
/// and over http that credential crosses the network readable.</para>
/// </summary>
public static class BrokerUrl {
  /// <summary>
  /// Always sets both out values, so a caller can read url and error whichever way it returns; url
  /// is empty on failure.
  /// </summary>
  public static bool TryNormalize(string typed, bool allowInsecure,
                                  out string url, out string error) {
    url = "";
    error = "";

    var trimmed = (typed ?? "").Trim();
    if (trimmed.Length == 0) {
      error = "A broker URL is required (--broker <url>).";
      return false;
    }

    if (!Uri.TryCreate(trimmed.Contains("://", StringComparison.Ordinal)
                           ? trimmed : "https://" + trimmed,
                       UriKind.Absolute, out var parsed)
        || parsed.Scheme is not ("https" or "http")) {
      error = $"'{typed}' is not an http(s) URL.";
      return false;
    }
    if (parsed.Scheme == "http" && !parsed.IsLoopback && !allowInsecure) {
      error = $"Refusing plain http to {parsed.Host}: the machine's credential would cross the " +
              "network readable. Use https, or --insecure if this really is what you want.";
      return false;
    }

    // Query and fragment are dropped; a trailing slash is not kept.
    url = parsed.GetLeftPart(UriPartial.Path).TrimEnd('/');
    return true;
  }
}
