using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanroZa.Core.Crypto;
using LanroZa.Core.Keys;

namespace LanroZa.Desktop;

/// <summary>Stores the device key in a CNG key and the master key encrypted with the user's data protection.</summary>
/// <remarks>The TPM provider is tried first for the device key; the Microsoft software
/// provider is the fallback.</remarks>
[SupportedOSPlatform("windows")]
public sealed class CngKeyStore : IKeyStore
{
    private static readonly CngProvider PlatformProvider = CngProvider.MicrosoftPlatformCryptoProvider;

    /// <summary>
    /// Protect and Unprotect must use the same entropy; changing it makes existing files fail to
    /// decrypt, and LoadAccountKeys then returns null.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("LanroZa master key v1");

    private readonly string masterKeyPath;
    private readonly string keyName;
    private readonly Lock _lock = new();

    public CngKeyStore(string keyName, string masterKeyPath)
    {
        this.keyName = keyName;
        this.masterKeyPath = masterKeyPath;
    }

    public DeviceKeyProvider Provider
    {
        get
        {
            // Only reports where the key lives. The opened handle is disposed before returning,
            // and the result is None when neither provider holds the key.
            lock (_lock) return Open() is { } key
                ? Dispose(key, ProviderOf(key))
                : DeviceKeyProvider.None;
        }
    }

    public ECDiffieHellman? LoadDeviceKey()
    {
        // The caller owns and disposes the returned key, which holds its own handle; the opened one is disposed.
        lock (_lock) return Open() is { } key ? Dispose(key, new ECDiffieHellmanCng(key)) : null;
    }

    public ECDiffieHellman CreateDeviceKey()
    {
        lock (_lock)
        {
            // Clears the key name from both providers first, so that after a software fallback no
            // older TPM key remains for Open to find ahead of the new one.
            DeleteKey();

            // the TPM provider may hold the device key yet fail to derive grant keys; check
            // that, and fall back to the software provider rather than ship keys that fail
            var tpm = TryCreate(PlatformProvider);
            if (tpm is not null)
            {
                if (SupportsGrants(tpm))
                {
                    Log.Info("device key created in the TPM");
                    return Dispose(tpm, new ECDiffieHellmanCng(tpm));
                }
                Log.Warn("the TPM can't derive grant keys; using the software key provider");
                // Open checks the platform provider first, so a TPM key left in place here would
                // be loaded instead of the software key.
                tpm.Delete();
            }

            var software = TryCreate(CngProvider.MicrosoftSoftwareKeyStorageProvider)
                ?? throw new CryptographicException("Couldn't create a device key");
            Log.Info("device key created in the software key provider");
            return Dispose(software, new ECDiffieHellmanCng(software));
        }
    }

    public StoredAccountKeys? LoadAccountKeys()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(masterKeyPath)) return null;
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(masterKeyPath), Entropy,
                    DataProtectionScope.CurrentUser);
                try
                {
                    // The Web options give camelCase property names, so the saved field names
                    // depend on these options matching SaveAccountKeys.
                    var stored = JsonSerializer.Deserialize<Stored>(bytes, JsonSerializerOptions.Web);
                    return stored is null ? null : new StoredAccountKeys(
                        stored.UserId, stored.DeviceId, Base64Url.Decode(stored.MasterKey),
                        stored.EncryptsWrites);
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            catch (Exception error) when (error is CryptographicException or JsonException
                or IOException or E2ECryptoException)
            {
                // An unreadable file counts as having no stored keys. Only the exception type is
                // logged, so no file content reaches the log.
                Log.Warn("master key file unreadable: " + error.GetType().Name);
                return null;
            }
        }
    }

    public void SaveAccountKeys(StoredAccountKeys keys)
    {
        lock (_lock)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(
                new Stored(keys.UserId, keys.DeviceId, Base64Url.Encode(keys.MasterKey),
                    keys.EncryptsWrites),
                JsonSerializerOptions.Web);
            // CurrentUser scope: only the same Windows user can decrypt the file.
            AtomicFile.Write(masterKeyPath, ProtectedData.Protect(json, Entropy,
                DataProtectionScope.CurrentUser));
            CryptographicOperations.ZeroMemory(json);
        }
    }

    public void DeleteAccountKeys()
    {
        // File.Delete doesn't throw when the file is already gone.
        lock (_lock) File.Delete(masterKeyPath);
    }

    public void DeleteAll()
    {
        lock (_lock)
        {
            File.Delete(masterKeyPath);
            DeleteKey();
        }
    }

    private CngKey? Open()
    {
        foreach (var provider in new[] { PlatformProvider, CngProvider.MicrosoftSoftwareKeyStorageProvider })
        {
            try
            {
                if (CngKey.Exists(keyName, provider)) return CngKey.Open(keyName, provider);
            }
            catch (CryptographicException) { /* provider unavailable; try the next */ }
        }
        return null;
    }

    /// <summary>Deletes the device key wherever it lives — a leftover in the TPM would shadow
    /// a fresh key in the software provider.</summary>
    private void DeleteKey()
    {
        while (Open() is { } key) key.Delete();
    }

    private CngKey? TryCreate(CngProvider provider)
    {
        // created unexportable: the private key never leaves the provider
        try
        {
            return CngKey.Create(CngAlgorithm.ECDiffieHellmanP256, keyName, new CngKeyCreationParameters
            {
                Provider = provider,
                KeyCreationOptions = CngKeyCreationOptions.OverwriteExistingKey,
                ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.KeyAgreement,
            });
        }
        catch (CryptographicException error)
        {
            Log.Info($"no device key in {provider.Provider}: 0x{error.HResult:x8}");
            return null;
        }
    }

    /// <summary>A throwaway HMAC derivation checks whether the provider can derive the
    /// keys that grants need.</summary>
    private static bool SupportsGrants(CngKey key)
    {
        try
        {
            using var cng = new ECDiffieHellmanCng(key);
            using var peer = P256.GenerateKey();
            // The derived bytes are discarded. Only whether the call throws matters.
            cng.DeriveKeyFromHmac(peer.PublicKey, HashAlgorithmName.SHA256, new byte[32]);
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    private static DeviceKeyProvider ProviderOf(CngKey key)
    {
        // A key with no provider name counts as Software.
        return key.Provider?.Provider == PlatformProvider.Provider
            ? DeviceKeyProvider.Tpm
            : DeviceKeyProvider.Software;
    }

    private static T Dispose<T>(IDisposable disposable, T value)
    {
        disposable.Dispose();
        return value;
    }

    private sealed record Stored(
        string UserId,
        string DeviceId,
        string MasterKey,
        bool EncryptsWrites);
}

/// <summary>Writes via a temp file and rename, so a crash never leaves a torn file.</summary>
internal static class AtomicFile
{
    public static void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The temp file sits beside the target, so the move is a rename within one directory.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, overwrite: true);
    }
}
