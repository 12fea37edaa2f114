namespace LanroZa.Core.Auth;

using LanroZa.Core.Models;

/// <summary>Where the signed-in session's tokens and this install's device id are kept.</summary>
public interface ITokenStore
{
    /// <summary>The saved tokens, or null when signed out.</summary>
    AuthTokens? Load();

    void Save(AuthTokens tokens);

    /// <summary>Drops the tokens only; the device id stays for the next sign-in.</summary>
    void Clear();

    /// <summary>The device id saved earlier, or null on a fresh install.</summary>
    string? LoadDeviceId();

    void SaveDeviceId(string deviceId);
}
