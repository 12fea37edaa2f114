namespace LanroZa.Core.Keys;

/// <summary>
/// Record equality compares DevicePublicKey and Nonce by reference, not by content.
/// </summary>
public sealed record PairingRequester(
    string Id,
    DateTimeOffset ExpiresAt,
    string DeviceId,
    byte[] DevicePublicKey,
    byte[] Nonce);

/// <summary>Delivered while waiting, so the UI can prompt before the wait finishes.</summary>
public readonly record struct PairingProgress(PairingProgressKind Kind, string? Sas = null);

/// <summary>
/// Waiting: the other device hasn't answered yet. Confirm: both devices show the code in
/// <see cref="PairingProgress.Sas"/> to compare. Approved: this device holds the keys.
/// </summary>
public enum PairingProgressKind
{
    Waiting,
    Confirm,
    Approved,
}
