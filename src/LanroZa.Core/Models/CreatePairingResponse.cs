namespace LanroZa.Core.Models;

/// <param name="Id">Pairing identifier.</param>
/// <param name="ExpiresAt">When this pairing lapses.</param>
public sealed record CreatePairingResponse(string Id,
                                           DateTimeOffset ExpiresAt);
