using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalsaNex.Node;

/// <summary>
/// What is still wanted of a case, as the broker sends it: <c>{ state, wanted, fields }</c>.
/// <c>fields</c> is omitted when there is none.
/// </summary>
public sealed record WantedCase(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("wanted")] IReadOnlyList<WantedPart> Wanted,
    [property: JsonPropertyName("fields")] IReadOnlyList<string>? Fields = null);

/// <summary>
/// The broker's answer to <c>POST /v1/parts/wanted</c>: whether re-sending is enabled, and what is wanted per case.
/// </summary>
public sealed record PartsWanted(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("cases")] IReadOnlyDictionary<string, WantedCase> Cases);
