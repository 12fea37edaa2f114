namespace LanroZa.Core.Models;

/// <param name="ApproverPublicKey">
///     Public key of the device that will wrap the grant, base64.
/// </param>
public sealed record RespondPairingPayload(string ApproverPublicKey);
