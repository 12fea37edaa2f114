using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

/// <summary>
/// Message is nullable and reads as null when the error body omits it.
/// </summary>
public sealed record ApiErrorBody(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("message")] string? Message);
