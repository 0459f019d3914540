/*
 * Holds a challenge nonce; a null Catalog is left out of written JSON.
 */
using System.Text.Json.Serialization;

namespace App.Matching;

internal sealed record AuthChallenge(
    string Nonce,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Catalog = null);
