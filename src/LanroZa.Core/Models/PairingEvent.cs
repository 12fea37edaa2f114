namespace LanroZa.Core.Models;

/// <param name="Id">Pairing identifier.</param>
/// <param name="Status">Current lifecycle position.</param>
public sealed record PairingEvent(string Id,
                                  PairingStatus Status);
