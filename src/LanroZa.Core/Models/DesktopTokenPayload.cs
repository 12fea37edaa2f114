/*
 * Immutable record that must be given a code and verifier, while app version and device id may
 * stay null.
 */
namespace LanroZa.Core.Models;

public sealed record DesktopTokenPayload
{
    public required string Code { get; init; }
    public required string CodeVerifier { get; init; }
    public string? AppVersion { get; init; }
    public string? DeviceId { get; init; }
}
