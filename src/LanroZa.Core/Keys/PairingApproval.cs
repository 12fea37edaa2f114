using LanroZa.Core.Models;

namespace LanroZa.Core.Keys;

/// <summary>
/// A request this device is holding the keys for. Holds raw key material; drop it once resolved.
/// </summary>
public sealed record PairingApproval(PairingRequest Request, byte[] EphemeralScalar, byte[] EphemeralPublicKey)
{
    /// <summary>
    /// Read through Request, so the approval's Id can never drift from the request's.
    /// </summary>
    public string Id => Request.Id;
    /// <summary>The claimed name. Shown as given; a placeholder when the request bound none.</summary>
    public string DeviceName => Request.DeviceName ?? "Unknown device";
}
