/*
 * Desktop authorization request body with a redirect URI, state and device name, plus a nullable
 * Os that the LanroZaJson context omits when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

public sealed record DesktopAuthorizePayload(
    [property: JsonPropertyName("redirectUri")] string RedirectUri,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("os")] string? Os);
