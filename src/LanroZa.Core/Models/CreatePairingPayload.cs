namespace LanroZa.Core.Models;

/// <param name="DevicePublicKey">Public key of the device, base64.</param>
/// <param name="Commitment">Hash of the device's nonce, for the later reveal check.</param>
public sealed record CreatePairingPayload(string DevicePublicKey,
                                          string Commitment);
