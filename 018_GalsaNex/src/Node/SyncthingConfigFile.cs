using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace GalsaNex.Node;

/// <summary>
/// The part of a Syncthing home's <c>config.xml</c> a node needs to reach the instance: the GUI's
/// <c>&lt;address&gt;</c>, whether it speaks TLS, and its <c>&lt;apikey&gt;</c>.
/// </summary>
public sealed class SyncthingConfigFile
{
    /// <summary>The GUI address as written, e.g. <c>127.0.0.1:8385</c>.</summary>
    public string Address { get; private init; } = "";

    /// <summary>The GUI's API key; null when the file has none.</summary>
    public string? ApiKey { get; private init; }

    /// <summary>The GUI's TCP port; null for an address without one (a unix socket).</summary>
    public int? Port { get; private init; }

    /// <summary>
    /// Where the REST API is reached from this machine, with a trailing slash; null when the file gives no
    /// usable address and key. A wildcard host (0.0.0.0, ::, none) is reached on loopback.
    /// </summary>
    public Uri? BaseUrl { get; private init; }

    /// <summary>Reads and parses <paramref name="path"/>; null, with the reason, when it cannot.</summary>
    public static SyncthingConfigFile? TryRead(string path, out string? error)
    {
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return null;
        }
        return Parse(text, out error);
    }

    /// <summary>
    /// Parses a config.xml's text. Null, with the reason, when it is not XML or has no <c>&lt;gui&gt;</c>
    /// section; a GUI section without a usable address or key parses, with <see cref="BaseUrl"/> null and the
    /// reason in <paramref name="error"/>.
    /// </summary>
    public static SyncthingConfigFile? Parse(string text, out string? error)
    {
        XElement? gui;
        try
        {
            gui = XDocument.Parse(text).Root?.Element("gui");
        }
        catch (XmlException e)
        {
            error = "not valid XML: " + e.Message;
            return null;
        }
        if (gui is null)
        {
            error = "it has no <gui> section";
            return null;
        }

        string address = (gui.Element("address")?.Value ?? "").Trim();
        string? key = gui.Element("apikey")?.Value.Trim();
        if (string.IsNullOrEmpty(key)) key = null;
        bool tls = string.Equals(gui.Attribute("tls")?.Value, "true", StringComparison.OrdinalIgnoreCase);

        // host:port, [v6]:port or :port; anything else (a unix socket path) has no TCP port.
        int colon = address.LastIndexOf(':');
        int? port = colon >= 0 && int.TryParse(address[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int p)
                    && p is > 0 and <= 65535 ? p : null;
        Uri? baseUrl = null;
        error = null;
        if (port is null)
        {
            error = $"its GUI address '{address}' is not host:port";
        }
        else if (key is null)
        {
            error = "its <gui> section has no API key";
        }
        else
        {
            string host = address[..colon].Trim('[', ']');
            host = host is "" or "0.0.0.0" ? "127.0.0.1" : host is "::" ? "::1" : host;
            if (host.Contains(':')) host = "[" + host + "]";
            if (!Uri.TryCreate($"{(tls ? "https" : "http")}://{host}:{port}/", UriKind.Absolute, out baseUrl))
                error = $"its GUI address '{address}' is not a usable URL";
        }
        return new SyncthingConfigFile { Address = address, ApiKey = key, Port = port, BaseUrl = baseUrl };
    }
}
