namespace LanroZa.Core.Models;

/// <param name="Nonce">
///     Plaintext nonce, to match what was committed at create.
/// </param>
public sealed record RevealPairingPayload(string Nonce);
