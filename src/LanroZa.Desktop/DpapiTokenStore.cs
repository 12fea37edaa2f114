using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanroZa.Core.Auth;
using LanroZa.Core.Models;

namespace LanroZa.Desktop;

[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore(string path) : ITokenStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy. If it changes, existing session files no
    /// longer decrypt and are treated as empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LanroZa session v1");
    private readonly Lock _lock = new();

    // The device id lives beside the tokens so both survive in one protection
    // scope; it is a stable pseudonym, not a credential.
    private (bool Loaded, AuthTokens? Tokens, string? DeviceId) _state;

    public AuthTokens? Load()
    {
        using Lock.Scope _ = _lock.EnterScope(); return Read().Tokens;
    }
    public void Save(AuthTokens? tokens)
    {
        using Lock.Scope _ = _lock.EnterScope(); Write(tokens, Read().DeviceId);
    }
    public void Clear()
    {
        using Lock.Scope _ = _lock.EnterScope(); Write(null, Read().DeviceId);
    }
    public string? LoadDeviceId()
    {
        using Lock.Scope _ = _lock.EnterScope(); return Read().DeviceId;
    }
    public void SaveDeviceId(string deviceId)
    {
        using Lock.Scope _ = _lock.EnterScope(); Write(Read().Tokens, deviceId);
    }

    private (bool Loaded, AuthTokens? Tokens, string? DeviceId) Read()
    {
        if (_state.Loaded) return _state;
        // The loaded flag is set before the attempt, so an unreadable file counts as "no session"
        // and is not read again.
        _state = (true, null, null);
        try
        {
            if (File.Exists(path))
            {
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                    DataProtectionScope.CurrentUser);
                Stored? stored = JsonSerializer.Deserialize<Stored>(plain, JsonSerializerOptions.Web);
                // Tokens are restored only when both the access and refresh token are present.
                AuthTokens? tokens = stored?.AccessToken is { } access && stored.RefreshToken is { } refresh
                    ? new AuthTokens(access, refresh) : null;
                _state = (true, tokens, stored?.DeviceId);
            }
        }
        catch (Exception error) when (error is CryptographicException or JsonException or IOException)
        {
            // Type only: a CryptographicException message may reflect local
            // protected-data paths. A session blob that will not decrypt is
            // treated as no session; the next Save supersedes it.
            Log.Warn("session file unreadable: " + error.GetType().Name);
        }
        return _state;
    }

    private void Write(AuthTokens? tokens, string? deviceId)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(
            new Stored(tokens?.AccessToken, tokens?.RefreshToken, deviceId), JsonSerializerOptions.Web);
        AtomicFile.Write(path, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser));
        CryptographicOperations.ZeroMemory(json); // the serialized tokens do not linger in this buffer
        // The cache is updated only after the file is written, so a failed write leaves the
        // earlier state in place.
        _state = (true, tokens, deviceId);
    }

    private sealed record Stored(string? AccessToken, string? RefreshToken, string? DeviceId);
}
