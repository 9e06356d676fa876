using System.Text.Json.Serialization;

namespace Jaldaren.Core.Services
{
    [JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::Jaldaren.Core.Services.EventPayload))]
    internal partial class EventPayloadContext : JsonSerializerContext
    {
    }
}
