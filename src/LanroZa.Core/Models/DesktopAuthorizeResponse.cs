/*
 * Immutable record carrying one code string, with value-based equality and copying.
 */
namespace LanroZa.Core.Models;

public sealed record DesktopAuthorizeResponse(string Code);
