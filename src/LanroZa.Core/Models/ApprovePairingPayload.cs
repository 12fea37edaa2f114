namespace LanroZa.Core.Models;

/// <param name="Wrap">
///     Wrapped grant, base64.
/// </param>
public sealed record ApprovePairingPayload(string Wrap);
