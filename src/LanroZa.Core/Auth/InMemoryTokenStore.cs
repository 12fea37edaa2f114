/*
 * Holds tokens and a device id in fields for the object's lifetime, optionally seeded through the
 * constructor. Every read and write runs under one lock, so callers on different threads see whole
 * values. Clear drops only the tokens and keeps the device id.
 */
namespace LanroZa.Core.Auth;

using LanroZa.Core.Models;

/// <summary>Non-persistent, in-memory token store.</summary>
public sealed class InMemoryTokenStore(AuthTokens? tokens = null, string? deviceId = null) : ITokenStore
{
    private readonly Lock _lock = new();
    private AuthTokens? _tokens = tokens;
    private string? _deviceId = deviceId;

    public AuthTokens? Load() { lock (_lock) return _tokens; }
    public void Save(AuthTokens tokens) { lock (_lock) _tokens = tokens; }
    public void Clear() { lock (_lock) _tokens = null; }
    public string? LoadDeviceId() { lock (_lock) return _deviceId; }
    public void SaveDeviceId(string deviceId) { lock (_lock) _deviceId = deviceId; }
}
