namespace LanroZa.Core.Models;

using System.Text.Json.Serialization;

/// <summary>Keys to wrap/unwrap a share — exactly one form.</summary>
public abstract record ShareOwnerKeys
{
    /// <summary>
    /// Private, so only the nested records can derive from it; Wrapped and Plain are the only two
    /// forms.
    /// </summary>
    private ShareOwnerKeys() { }

    /// <summary>Pre-wrapped by the client.</summary>
    public sealed record Wrapped(string OwnerWrap, string KeyWrap) : ShareOwnerKeys;
    /// <summary>Plain secrets — the server wraps them.</summary>
    public sealed record Plain(string OwnerSecret, string OwnerShareKey) : ShareOwnerKeys;
}

public sealed record SealSharePayload
{
    /// <summary>
    /// Fills only the key pair that matches the form; the other pair stays null. A null ownerKeys
    /// leaves all four null. Setting the properties directly bypasses this one-pair rule.
    /// </summary>
    public static SealSharePayload Create(ShareOwnerKeys ownerKeys, int generation,
        string payload, string? versionId, string accessHash, bool passwordProtected,
        IReadOnlyList<ShareItemSeal>? items = null) => new()
    {
        OwnerWrap = (ownerKeys as ShareOwnerKeys.Wrapped)?.OwnerWrap,
        KeyWrap = (ownerKeys as ShareOwnerKeys.Wrapped)?.KeyWrap,
        OwnerSecret = (ownerKeys as ShareOwnerKeys.Plain)?.OwnerSecret,
        OwnerShareKey = (ownerKeys as ShareOwnerKeys.Plain)?.OwnerShareKey,
        Generation = generation, Payload = payload, VersionId = versionId,
        AccessHash = accessHash, PasswordProtected = passwordProtected, Items = items,
    };

    /// <summary>
    /// OwnerWrap and KeyWrap are set together from Wrapped, and OwnerSecret and OwnerShareKey
    /// together from Plain.
    /// </summary>
    public string? OwnerWrap { get; init; }
    public string? KeyWrap { get; init; }
    public string? OwnerSecret { get; init; }
    public string? OwnerShareKey { get; init; }
    public int Generation { get; init; }
    public required string Payload { get; init; }
    /// <summary>Optimistic "latest Payload" version identity. Always serialized,
    /// even when null, hence the explicit <c>JsonIgnoreCondition.Never</c>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? VersionId { get; init; }
    public required string AccessHash { get; init; }
    public bool PasswordProtected { get; init; }
    /// <summary>Known inventory items; null when the items are unknown.</summary>
    public IReadOnlyList<ShareItemSeal>? Items { get; init; }
}

public sealed record PutSharePayloadPayload
{
    public int Generation { get; init; }
    public required string Payload { get; init; }
    /// <summary>
    /// Same optimistic-version meaning as <see cref="SealSharePayload.VersionId"/> —
    /// always serialized, even when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? VersionId { get; init; }
}

public sealed record PutShareItemsPayload(int Generation, IReadOnlyList<ShareItemSeal> Items);
public sealed record PutShareItemsResponse(IReadOnlyList<string> Rejected);
