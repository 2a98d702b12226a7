using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaNex.Node;

/// <summary>A case the broker has leased to this node: an id, the broker's lease id, an expiry, the attempt number, the case spec
/// and its parts. <see cref="Parts"/> is null when the server sends no parts list.</summary>
public sealed record LeasedCase(
    [property: JsonPropertyName("case_id")] string CaseId,
    [property: JsonPropertyName("lease_id")] string LeaseId,
    [property: JsonPropertyName("expires_at")] long ExpiresAt,
    [property: JsonPropertyName("attempt")] int Attempt,
    [property: JsonPropertyName("spec")] JsonElement Spec,
    [property: JsonPropertyName("parts")] IReadOnlyList<CasePart>? Parts = null);
