using System;
using System.Collections.Generic;

namespace LanroZa.Core.Models;

/// <summary>The tier list and metered price.</summary>
public static class Billing
{
    /// <summary>Metered price per terabyte-month, in cents.</summary>
    public const int CentsPerTB = 500;

    /// <summary>SI decimal to match the product's other decimal storage figures.</summary>
    public const long TBBytes = 1000000000000L;

    /// <summary>The allotment everyone already has, before any subscription.</summary>
    public const long FreeStorageBytes = 5000000000L;

    /// <summary>The stable lookup key a plan is resolved by.</summary>
    public static string LookupKey(int tier) => $"lanroza_{tier}tb_monthly";

    /// <summary>The tiers, in whole terabytes.</summary>
    public static readonly IReadOnlyList<int> Tiers = [1, 2, 3, 5, 10, 20, 30];
}

/// <summary>One subscribable plan.</summary>
public sealed record BillingPlan
{
    public int Tier { get; init; }
    /// <summary>
    /// Long because the largest listed tier, 30 TB, is 30,000,000,000,000 bytes, past int range.
    /// </summary>
    public long StorageBytes { get; init; }
    public long Amount { get; init; }

    public required string Currency { get; init; }

    public required string Interval { get; init; }

    /// <summary>
    /// Billing.LookupKey(5) gives "lanroza_5tb_monthly"; plans are resolved by this key, so its
    /// format must stay stable.
    /// </summary>
    public required string LookupKey { get; init; }
}

/// <summary>The free allotment.</summary>
public sealed record FreePlan(long StorageBytes);

/// <summary>The plan list.</summary>
public sealed record BillingPlansResponse(FreePlan Free, IReadOnlyList<BillingPlan> Plans);

/// <summary>Account billing state.</summary>
public sealed record BillingMe
{
    public bool Enabled { get; init; }
    /// <summary>
    /// Null when there is no tier, which makes MonthlyPriceUsd null; otherwise that price is Tier ×
    /// 5 USD, e.g. tier 3 is 1500 cents, 15.
    /// </summary>
    public int? Tier { get; init; }
    public BillingStatus Status { get; init; }
    public DateTimeOffset? CurrentPeriodEnd { get; init; }
    public bool CancelAtPeriodEnd { get; init; }
    public bool HasCustomer { get; init; }

    /// <summary>Bytes currently in use.</summary>
    public long Used { get; init; }

    /// <summary>The allotment those bytes must fit.</summary>
    public long Limit { get; init; }

    /// <summary>Used exceeds the allotment.</summary>
    public bool OverLimit { get; init; }

    /// <summary>The price line for the current tier.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int? MonthlyPriceUsd => Tier is { } t ? t * Billing.CentsPerTB / 100 : null;

    /// <summary>A paid tier is in force.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSubscriber => Tier is not null;
}

/// <summary>The body of a checkout request.</summary>
public sealed record BillingCheckoutPayload(int Tier);

/// <summary>Where a checkout or a portal session sends the browser.</summary>
public sealed record BillingRedirect(string Url, BillingRedirectKind Kind);
