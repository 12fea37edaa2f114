using System.Security.Cryptography;
using LanroZa.Core.Crypto;

namespace LanroZa.Core.Keys;

/// <summary>
/// One signed-in account's keying material: which account and what it decrypts with, stored as a unit.
/// Equality compares the master key in constant time.
/// </summary>
/// <param name="EncryptsWrites">Whether encrypted writes are enabled. <b>Default true</b>.</param>
public sealed record StoredAccountKeys(string UserId, string DeviceId, byte[] MasterKey, bool EncryptsWrites = true)
{
    /// <summary>
    /// FixedTimeEquals returns false for keys of different lengths.
    /// </summary>
    public bool Equals(StoredAccountKeys? other) =>
        other is not null
        && UserId == other.UserId
        && DeviceId == other.DeviceId
        && EncryptsWrites == other.EncryptsWrites
        && CryptographicOperations.FixedTimeEquals(MasterKey, other.MasterKey);

    /// <summary>
    /// MasterKey is left out of the hash. Equal records still hash alike because Equals also
    /// requires the other three fields to match.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(UserId, DeviceId, EncryptsWrites);
}

/// <summary>
/// A volatile <see cref="IKeyStore"/>: keying material lives in this object
/// and evaporates with it. Never reaches the OS keychain, so it suits tests and hosts
/// without a keychain; callers opt in deliberately.
/// </summary>
public sealed class InMemoryKeyStore : IKeyStore
{
    private readonly Lock _lock = new();
    /// <summary>
    /// Raw scalar and public point are kept instead of the object, so each load imports a fresh
    /// instance that the caller owns.
    /// </summary>
    private (byte[] D, byte[] Q)? _deviceKey;
    private StoredAccountKeys? _accountKeys;

    public ECDiffieHellman? LoadDeviceKey()
    {
        using var scope = _lock.EnterScope();
        return _deviceKey is { } key ? P256.ImportPrivateKey(key.D, key.Q) : null;
    }

    public ECDiffieHellman CreateDeviceKey()
    {
        // Generated outside the lock. When two creates run concurrently the last write wins, and
        // the other caller holds a key that is no longer stored.
        var key = P256.GenerateKey();
        using var scope = _lock.EnterScope();
        _deviceKey = (P256.ExportPrivateScalar(key), P256.ExportPublicKey(key));
        return key;
    }

    public StoredAccountKeys? LoadAccountKeys()
    {
        using var scope = _lock.EnterScope();
        // Hands out the stored record itself, so the caller shares the same MasterKey array.
        return _accountKeys;
    }

    public void SaveAccountKeys(StoredAccountKeys keys)
    {
        using var scope = _lock.EnterScope();
        _accountKeys = keys;
    }

    public void DeleteAccountKeys()
    {
        using var scope = _lock.EnterScope();
        _accountKeys = null;
    }

    public void DeleteAll()
    {
        using var scope = _lock.EnterScope();
        _accountKeys = null;
        _deviceKey = null;
    }
}
