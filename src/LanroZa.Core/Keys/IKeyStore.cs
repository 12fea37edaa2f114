using System.Security.Cryptography;

namespace LanroZa.Core.Keys;

/// <summary>
/// Where this device keeps its own key pair and the account's keys. Each load hands out a key the
/// caller owns and disposes.
/// </summary>
public interface IKeyStore
{
    ECDiffieHellman? LoadDeviceKey();
    ECDiffieHellman CreateDeviceKey();
    StoredAccountKeys? LoadAccountKeys();
    void SaveAccountKeys(StoredAccountKeys keys);
    void DeleteAccountKeys();
    /// <summary>Forgets the account's keys and this device's key pair.</summary>
    void DeleteAll();
}
