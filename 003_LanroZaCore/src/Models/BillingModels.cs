using System.Text.Json.Serialization;

namespace LanroZa.Core.Models;

public sealed record BillingPlansResponse(
    [property: JsonPropertyName("plans")] Plan[] Plans);

public sealed record BillingMe(
    [property: JsonPropertyName("plan")] Plan? Plan,
    [property: JsonPropertyName("interval")] string? Interval,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("cancelAtPeriodEnd")] bool CancelAtPeriodEnd,
    [property: JsonPropertyName("currentPeriodEnd")] DateTimeOffset? CurrentPeriodEnd);

/// <summary>
/// Plan is a plain string here, not the Plan record returned in BillingMe.
/// </summary>
public sealed record BillingCheckoutPayload(
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("interval")] string Interval);

public sealed record BillingRedirect(
    [property: JsonPropertyName("redirectUrl")] string RedirectUrl);
