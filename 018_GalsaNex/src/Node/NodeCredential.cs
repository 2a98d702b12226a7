using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace GalsaNex.Node;

/// <summary>The credential a paired simulation node holds — the broker's address, the
/// node's name, its token and the moment it paired.</summary>
///
/// <remarks>
/// The token is a bearer — whoever holds it acts as this node — which is why the store
/// keeps it owner-only. A broker can recognise a node by <see cref="HashToken"/>
/// without keeping the token itself.
/// </remarks>
public sealed record NodeCredential(string Broker, string Name, string Token, DateTimeOffset PairedAt)
{
    /// <summary>
    /// These snake_case names fix the JSON on disk; renaming them makes existing credential files
    /// load with missing fields.
    /// </summary>
    [JsonPropertyName("broker")] public string Broker { get; init; } = Broker;
    [JsonPropertyName("name")] public string Name { get; init; } = Name;
    [JsonPropertyName("token")] public string Token { get; init; } = Token;
    [JsonPropertyName("paired_at")] public DateTimeOffset PairedAt { get; init; } = PairedAt;

    /// <summary>256 random bits, base64url without padding, so the token can be copied
    /// into a header or a file name unchanged.</summary>
    public static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>How a broker recognises a node that holds this credential WITHOUT storing
    /// the token itself: lowercase hex SHA-256 of its UTF-8 bytes.</summary>
    public static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
}
