using System.Security.Cryptography;

namespace LanroZa.Core.Crypto;

/// <summary>
/// Derived per-account keys. One 256-bit master secret per account; everything else comes off it via
/// HKDF-SHA256. Rotating the master is a new <see cref="AccountKeys"/>, not a new primitive.
/// </summary>
/// <remarks>
/// Not thread-safe to dispose while another thread is using it; value objects otherwise.
/// </remarks>
public sealed class AccountKeys : IDisposable
{
    /// <summary>Version recorded on wrapped file keys, so the derivation can change without ambiguity.</summary>
    public const int KeyVersion = 1;

    public AccountKeys(ReadOnlySpan<byte> masterKey)
    {
        // The length is checked before any sub-key is derived from it.
        MasterKey = E2E.Expect(masterKey, E2E.KeySize, "master key");
        // Each label yields an independent key. Changing a label changes that key, and data
        // already sealed under the old one no longer opens.
        WrapKey = E2E.Hkdf(masterKey, "wrap");
        NameKey = E2E.Hkdf(masterKey, "name");
        NameIndexKey = E2E.Hkdf(masterKey, "name-index");
        OwnerProof = E2E.Hkdf(masterKey, "owner-proof");
    }

    public byte[] MasterKey { get; }
    public byte[] WrapKey { get; }
    public byte[] NameKey { get; }
    public byte[] NameIndexKey { get; }

    /// <summary>
    /// Shown to the server to prove the caller holds the keys; the server stores only its hash,
    /// <see cref="OwnerProofHash"/>.
    /// </summary>
    public byte[] OwnerProof { get; }

    /// <summary>The value the server stores: SHA-256 of <see cref="OwnerProof"/>.</summary>
    public byte[] OwnerProofHash => ComputeOwnerProofHash(OwnerProof);

    /// <summary>New random 32-byte master key.</summary>
    public static byte[] GenerateMasterKey() => E2E.RandomBytes(E2E.KeySize);

    /// <summary>New random 32-byte file key.</summary>
    public static byte[] GenerateFileKey() => E2E.RandomBytes(E2E.KeySize);

    /// <summary>Host-side hash a caller is compared against. See <see cref="OwnerProof"/>.</summary>
    public static byte[] ComputeOwnerProofHash(ReadOnlySpan<byte> ownerProof) =>
        E2E.Sha256(E2E.Expect(ownerProof, 32, "owner proof"));

    /// <summary>Wraps a file key for storage with the file's metadata.</summary>
    public static byte[] WrapFileKey(ReadOnlySpan<byte> wrapKey, ReadOnlySpan<byte> fileKey)
    {
        // Only 32-byte file keys are wrapped; the unwrap side enforces the same length.
        E2E.ExpectLength(fileKey, E2E.KeySize, "file key");
        return Seal.Encrypt(wrapKey, SealLabel.FileKey, fileKey);
    }

    /// <summary>Opens a file key wrapped with <see cref="WrapFileKey(ReadOnlySpan{byte},ReadOnlySpan{byte})"/>.</summary>
    public static byte[] UnwrapFileKey(ReadOnlySpan<byte> wrapKey, ReadOnlySpan<byte> wrapped) =>
        E2E.ExpectUnwrapped(Seal.Decrypt(wrapKey, SealLabel.FileKey, wrapped), E2E.KeySize, "file key");

    public byte[] WrapFileKey(ReadOnlySpan<byte> fileKey) => WrapFileKey(WrapKey, fileKey);
    public byte[] UnwrapFileKey(ReadOnlySpan<byte> wrapped) => UnwrapFileKey(WrapKey, wrapped);

    /// <summary>Encrypts a file name under the account's name key. See <see cref="Names"/> for the envelope.</summary>
    public byte[] EncryptName(string name) => Names.Encrypt(NameKey, name);

    /// <summary>Decrypts a file name. See <see cref="Names.Decrypt(ReadOnlySpan{byte},ReadOnlySpan{byte})"/>.</summary>
    public string DecryptName(ReadOnlySpan<byte> encryptedName) => Names.Decrypt(NameKey, encryptedName);

    /// <summary>Stable keyed hash of a plaintext name, for name queries the server can make.</summary>
    public string NameHmac(string name) => Names.Hmac(NameIndexKey, name);

    public void Dispose()
    {
        // Zeroes the arrays in place. The properties return these same arrays, so any holder of a
        // reference sees zeros afterwards.
        E2E.Zero(MasterKey);
        E2E.Zero(WrapKey);
        E2E.Zero(NameKey);
        E2E.Zero(NameIndexKey);
        E2E.Zero(OwnerProof);
    }
}
