using System.Net.Http;
using System.Net.Http.Json;

namespace GalsaNex.Node;

// The handler for talking to Syncthing's REST API on this machine.
//
// UseProxy=false rather than trusting whatever the environment proxy happens to be
// set to: a proxy would otherwise carry requests meant for 127.0.0.1 away from the
// loopback address.
public static class SyncthingHttp
{
    // A certificate that fails validation is accepted only for a loopback address -
    // never a blanket IgnoreCertErrors.
    public static HttpMessageHandler LoopbackHandler() => new HttpClientHandler
    {
        UseProxy = false,
        ServerCertificateCustomValidationCallback = (request, _, _, errors) =>
            errors == System.Net.Security.SslPolicyErrors.None
            || request.RequestUri is { IsLoopback: true },
    };
}
