namespace LanroZa.Core.Models;

/// <param name="Email">Address the share was addressed to.</param>
/// <param name="SentAt">When the share was sent.</param>
public sealed record ShareRecipient(string Email,
                                    DateTimeOffset SentAt);
