namespace LanroZa.Core.Models;

/// <param name="EmailCode">Email-verification code proving control of the mailbox.</param>
public sealed record KeyResetPayload(string EmailCode);
