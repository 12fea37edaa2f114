using LanroZa.Core.Crypto;
using LanroZa.Core.Models;

namespace LanroZa.Core.Keys;

/// <summary>
/// Holds the unlocked account keys and file keys, and resolves plaintext node names from encrypted ones. It
/// knows nothing about the network; the keys come from an <see cref="IKeyStore"/>, and
/// <see cref="Reload"/> drops everything so the next access asks the store again.
/// </summary>
public sealed class KeyRing
{
    /// <summary>Number of unwrapped file keys to keep.</summary>
    internal const int FileKeyCacheSize = 512;

    /// <summary>
    /// Applies only while no keys are loaded; once keys load, Load never re-reads the store until
    /// Reload.
    /// </summary>
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromSeconds(5);

    private readonly IKeyStore _store;
    private readonly TimeProvider _time;

    // Where Load() looked and when. If it looked already and found nothing, it doesn't look again for
    // RecheckInterval, so an account with no keys doesn't cost a store lookup on every call.
    private bool _loaded;
    private DateTimeOffset _checkedAt;

    private readonly Lock _lock = new();

    private StoredAccountKeys? _stored;
    private AccountKeys? _keys;

    // Bounded cache of unwrapped file keys by wrapped key, evicted oldest first so a long-running process
    // stays bounded. Cleared on Reload, so it can't outlive the keys it was unwrapped under.
    private readonly Dictionary<string, byte[]> _fileKeys = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _fileKeyOrder = new();

    public KeyRing(IKeyStore store, TimeProvider? time = null)
    {
        _store = store;
        _time = time ?? TimeProvider.System;
    }

    public void Reload()
    {
        using var scope = _lock.EnterScope();
        _loaded = false;
        _stored = null;
        _keys = null;
        _fileKeys.Clear();
        _fileKeyOrder.Clear();
    }

    /// <summary>
    /// The account keys, or null if none are stored or they can't be read. Without keys, re-asks the store
    /// at most every five seconds, so keys stored by another process become visible without restarting,
    /// while a long-lived client with no keys doesn't pay one store read per operation.
    /// <see cref="Reload"/> bypasses the throttle.
    /// </summary>
    public AccountKeys? AccountKeys { get { using var scope = _lock.EnterScope(); Load(); return _keys; } }

    /// <summary>
    /// The full stored value (keys plus policy), or null in the same cases as
    /// <see cref="AccountKeys"/>.
    /// </summary>
    public StoredAccountKeys? StoredKeys { get { using var scope = _lock.EnterScope(); Load(); return _stored; } }

    /// <summary>
    /// True when account keys are loaded and the stored policy says writes are encrypted.
    /// </summary>
    public bool EncryptsWrites { get { using var scope = _lock.EnterScope(); Load(); return _keys != null && _stored?.EncryptsWrites == true; } }

    private void Load()
    {
        var now = _time.GetUtcNow();

        // Loaded keys stay until Reload; without keys the store is asked again at most once per
        // RecheckInterval.
        if (_loaded)
        {
            // The time check is skipped whenever keys are present, so loaded keys never expire on
            // their own.
            if (_keys != null || now - _checkedAt < RecheckInterval)
            {
                return;
            }
        }

        // Marked as checked before the fetch, so a store that throws is throttled the same way as
        // one that returns nothing.
        _loaded = true;
        _checkedAt = now;

        try
        {
            var fetched = _store.LoadAccountKeys();
            if (fetched != null)
            {
                // _keys and _stored are set together under the lock, so EncryptsWrites never sees
                // one without the other.
                _keys = new AccountKeys(fetched.MasterKey);
                _stored = fetched;
                return;
            }
        }
        catch (Exception ex) when (
            ex is E2ECryptoException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // A stored record that can't be read is treated the same as no record, so a decrypt of a
            // plaintext listing still works.
        }

        // Reached both on an empty store and on a caught read failure.
        _keys = null;
        _stored = null;
    }

    private AccountKeys RequireKeys() => AccountKeys ?? throw new KeysLockedException();

    /// <summary>
    /// Resolves a file key, unwrapping it at most once per distinct key while it stays cached. The cache
    /// keeps a listing of N files from unwrapping the same key N times.
    /// <para>
    /// Throws <see cref="KeysLockedException"/> when no account keys are available, and
    /// <see cref="E2ECryptoException"/> for an unsupported content format.
    /// </para>
    /// </summary>
    public byte[] FileKey(FileEncryption enc)
    {
        using (_lock.EnterScope())
        {
            // A hit returns a copy, so a caller that changes or zeroes its array doesn't alter the
            // cached key.
            if (_fileKeys.TryGetValue(enc.WrappedKey, out var cached))
            {
                return (byte[])cached.Clone();
            }
        }

        if (enc.V != 1)
        {
            throw new E2ECryptoException(E2ECryptoError.UnsupportedFormat, $"content format v{enc.V}");
        }

        // Unwrap is safe outside the lock: it only reads the immutable derived keys.
        var keys = RequireKeys();
        var fileKey = keys.UnwrapFileKey(Base64Url.Decode(enc.WrappedKey));

        using (_lock.EnterScope())
        {
            // Two threads missing on the same wrapped key both unwrap it; TryAdd keeps the first,
            // and each caller still gets a correct copy. A key unwrapped under keys that a Reload
            // has dropped since is handed out but not cached.
            if (ReferenceEquals(keys, _keys) && _fileKeys.TryAdd(enc.WrappedKey, fileKey))
            {
                _fileKeyOrder.AddLast(enc.WrappedKey);
                // Eviction is by insertion order: a cache hit does not move an entry, so at most
                // FileKeyCacheSize (512) entries stay and the oldest inserted goes first.
                if (_fileKeyOrder.Count > FileKeyCacheSize)
                {
                    _fileKeys.Remove(_fileKeyOrder.First!.Value);
                    _fileKeyOrder.RemoveFirst();
                }
            }
        }

        // The cached array itself is never handed out.
        return (byte[])fileKey.Clone();
    }

    /// <summary>Wrapped file key for a new upload destined for the current account's keys.</summary>
    /// <exception cref="KeysLockedException">No keys.</exception>
    public (byte[] FileKey, FileEncryption Encryption) NewFileKey()
    {
        // Fails with KeysLockedException before any file key is generated.
        var keys = RequireKeys();
        var fileKey = AccountKeys.GenerateFileKey();
        return (fileKey, new FileEncryption
        {
            WrappedKey = Base64Url.Encode(keys.WrapFileKey(fileKey)),
            KeyVersion = AccountKeys.KeyVersion,
        });
    }

    /// <summary>
    /// Display name for a node being created, enveloped when writes are encrypted and plain otherwise.
    /// </summary>
    public NodeName NodeName(string name) =>
        EncryptsWrites ? LanroZa.Core.Models.NodeName.Of(EncryptedName(name)) : LanroZa.Core.Models.NodeName.Of(name);

    /// <summary>The `(encryptedName, nameHmac)` pair for a new name.</summary>
    /// <exception cref="KeysLockedException">No keys.</exception>
    public EncryptedName EncryptedName(string name)
    {
        var keys = RequireKeys();
        return new EncryptedName(Base64Url.Encode(keys.EncryptName(name)), keys.NameHmac(name));
    }

    /// <summary>
    /// The node with its name taken from the decrypted encrypted name. Returns the node unchanged when it
    /// isn't encrypted and has a plaintext name; the name is null when there is no encrypted name or it
    /// won't decrypt with the current keys.
    /// </summary>
    public DriveNode Decrypt(DriveNode node) =>
        !node.Encrypted && node.Name is not null
            ? node
            : node with { Name = node.EncryptedName is { } encryptedName ? DecryptName(encryptedName) : null };

    /// <summary>Plaintext of an encrypted name, or null when it can't be decrypted with the current keys.</summary>
    public string? DecryptName(string encryptedName)
    {
        // Read once, so a concurrent Reload can't swap the keys between the null check and the
        // decrypt.
        var keys = AccountKeys;
        // Malformed base64url yields null rather than an exception.
        if (keys == null || !Base64Url.TryDecode(encryptedName, out var envelope))
        {
            return null;
        }

        try
        {
            return keys.DecryptName(envelope);
        }
        catch (E2ECryptoException)
        {
            return null;
        }
    }
}
