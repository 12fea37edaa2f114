using System.Text.Json.Serialization;

namespace LanroZa.Desktop
{
    /// <summary>Source-generated serializer metadata for the shell pipe's wire request and response.</summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(ShellPipeServer.WireRequest))]
    [JsonSerializable(typeof(ShellPipeServer.WireResponse))]
    internal sealed partial class ShellJson : JsonSerializerContext;
}
