using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorneLin.Core;

namespace App.Matching;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, MaxDepth = 32, DefaultBufferSize = 32 * 1024)]
[JsonSerializable(typeof(ConnectionCredentials), TypeInfoPropertyName = "PortalLoginRequest")]
[JsonSerializable(typeof(AuthChallenge))]
[JsonSerializable(typeof(DeviceSyncRequest))]
[JsonSerializable(typeof(DevicePlaylistRequest))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(SubscriptionContact))]
internal partial class DeviceJsonContext : JsonSerializerContext
{
}
