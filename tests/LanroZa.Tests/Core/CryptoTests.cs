/*
 * Exercises the content cipher, recovery keys, sealed key and name envelopes, and share-link
 * secrets as round trips. Each kind of tampering or wrong input must then fail with the expected
 * E2ECryptoError. The two helpers run a whole encrypt or decrypt through memory streams, so the
 * tests compare plain byte arrays.
 */
using System.Security.Cryptography;
using LanroZa.Core.Crypto;
using Xunit;

namespace LanroZa.Tests.Core;

/// <summary>Content encryption, recovery keys, sealed envelopes and share links.</summary>
public sealed class CryptoTests
{
    /// <summary>
    /// Two full chunks plus five bytes: the last chunk is short, and the first two are full and
    /// equal in length.
    /// </summary>
    private const long ThreeChunks = 2L * ContentLayout.ChunkSize + 5;

    private static async Task<byte[]> EncryptAsync(byte[] key, byte[] plain)
    {
        // The cipher is given the plaintext size up front. Decryption takes the size too, which is
        // how the truncated bodies below are told apart.
        using var cipher = new ContentCipher(key, plain.Length);
        var output = new MemoryStream();
        await cipher.EncryptAsync(new MemoryStream(plain), output);
        return output.ToArray();
    }

    private static async Task<byte[]> DecryptAsync(byte[] key, long size, byte[] body)
    {
        using var cipher = new ContentCipher(key, size);
        var output = new MemoryStream();
        await cipher.DecryptAsync(new MemoryStream(body), output);
        return output.ToArray();
    }

    [Fact]
    public async Task ContentRoundTripsOverSeveralChunksAndByRange()
    {
        var key = AccountKeys.GenerateFileKey();
        var plain = RandomNumberGenerator.GetBytes((int)ThreeChunks);

        var body = await EncryptAsync(key, plain);

        // The encrypted length follows from the plain size alone.
        Assert.Equal(ContentLayout.EncryptedSize(ThreeChunks), body.Length);
        Assert.Equal(plain, await DecryptAsync(key, ThreeChunks, body));

        // A range across the first chunk boundary reads from the whole chunks that cover it.
        long start = ContentLayout.ChunkSize - 3, end = ContentLayout.ChunkSize + 7;
        // CipherRange maps plain offsets to the slice of the encrypted body that holds the
        // covering chunks. Here ChunkSize-3 to ChunkSize+7 spans chunks 0 and 1.
        var span = ContentLayout.CipherRange(ThreeChunks, start, end);
        using var cipher = new ContentCipher(key, ThreeChunks);
        var range = new byte[end - start];
        var written = cipher.DecryptRange(start, end, body.AsSpan((int)span.CipherStart, (int)span.Length), range);
        // end minus start is 10, and all 10 bytes are written.
        Assert.Equal(10, written);
        Assert.Equal(plain.AsSpan((int)start, 10).ToArray(), range);

        // A run of chunks is read from a source that still holds the chunks after it.
        var source = new MemoryStream(body);
        var runs = new MemoryStream();
        // Chunk indexes are inclusive: (0, 0) reads chunk 0, then (1, 2) continues from the same
        // stream position and reads the remaining two chunks.
        await cipher.DecryptAsync(source, runs, 0, 0);
        await cipher.DecryptAsync(source, runs, 1, 2);
        Assert.Equal(plain, runs.ToArray());
    }

    [Fact]
    public async Task TamperedContentFailsAuthentication()
    {
        var key = AccountKeys.GenerateFileKey();
        var plain = RandomNumberGenerator.GetBytes((int)ThreeChunks);
        var body = await EncryptAsync(key, plain);

        async Task Rejects(long size, byte[] tampered)
        {
            var error = await Assert.ThrowsAsync<E2ECryptoException>(() => DecryptAsync(key, size, tampered));
            Assert.Equal(E2ECryptoError.Authentication, error.Error);
        }

        var flipped = (byte[])body.Clone();
        // Flips one bit 100 bytes into chunk 1 of the encrypted body.
        flipped[ContentLayout.CipherChunkSize + 100] ^= 1;
        await Rejects(ThreeChunks, flipped);

        // Chunks 0 and 1 are the same length, so only their nonces tell them apart.
        var swapped = (byte[])body.Clone();
        body.AsSpan(0, ContentLayout.CipherChunkSize).CopyTo(swapped.AsSpan(ContentLayout.CipherChunkSize));
        body.AsSpan(ContentLayout.CipherChunkSize, ContentLayout.CipherChunkSize).CopyTo(swapped);
        await Rejects(ThreeChunks, swapped);

        // Cut after two whole chunks and presented as a two-chunk file: chunk 1 was not sealed as last.
        var truncated = body.AsSpan(0, 2 * ContentLayout.CipherChunkSize).ToArray();
        // 2 × ChunkSize is exactly two full chunks, so for this size chunk 1 is expected to be the
        // final chunk.
        await Rejects(2L * ContentLayout.ChunkSize, truncated);
        // The same cut against the real size is a short stream.
        await Rejects(ThreeChunks, truncated);

        // The right bytes under another key.
        var other = await Assert.ThrowsAsync<E2ECryptoException>(() => DecryptAsync(AccountKeys.GenerateFileKey(), ThreeChunks, body));
        Assert.Equal(E2ECryptoError.Authentication, other.Error);
    }

    [Fact]
    public void RecoveryKeyDecodesAsTypedAndATypoFailsTheChecksum()
    {
        // Multiples of 37 give a fixed key, so the test repeats exactly.
        var key = Enumerable.Range(1, RecoveryKey.Size).Select(i => (byte)(i * 37)).ToArray();

        var text = RecoveryKey.Encode(key);

        Assert.Equal(64, text.Length);
        Assert.Equal(key, RecoveryKey.Decode(text));
        // Users may type it lower-case, without dashes, split over lines.
        Assert.Equal(key, RecoveryKey.Decode(text.Replace("-", "").ToLowerInvariant().Insert(26, "\n")));

        // Position 5 is replaced with a different letter. The text keeps its length and alphabet,
        // so only the checksum can catch the change.
        var typo = text[..5] + (text[5] == 'A' ? 'B' : 'A') + text[6..];
        var error = Assert.Throws<E2ECryptoException>(() => RecoveryKey.Decode(typo));
        Assert.Equal(E2ECryptoError.Checksum, error.Error);

        // A missing character is reported as invalid input, not as a checksum error.
        var tooShort = Assert.Throws<E2ECryptoException>(() => RecoveryKey.Decode(text[..^1]));
        Assert.Equal(E2ECryptoError.InvalidInput, tooShort.Error);
    }

    [Fact]
    public void RecoveryWrapOpensOnlyForItsUser()
    {
        var recovery = RecoveryKey.Generate();
        var master = AccountKeys.GenerateMasterKey();
        const string user = "65f0a1b2c3d4e5f607182930";

        // The user id is bound into the wrap, so the same recovery key cannot open it for another
        // user.
        var wrap = RecoveryKey.WrapMasterKey(recovery, user, master);

        Assert.Equal(master, RecoveryKey.UnwrapMasterKey(recovery, user, wrap));
        Assert.Equal(E2ECryptoError.Authentication,
            Assert.Throws<E2ECryptoException>(() => RecoveryKey.UnwrapMasterKey(recovery, "65d3a678b1a98b996f0548c4", wrap)).Error);
        Assert.Equal(E2ECryptoError.Authentication,
            Assert.Throws<E2ECryptoException>(() => RecoveryKey.UnwrapMasterKey(RecoveryKey.Generate(), user, wrap)).Error);
    }

    [Fact]
    public void SealedFileKeysAndNamesOpenOnlyWithTheirKeyAndLabel()
    {
        using var keys = new AccountKeys(AccountKeys.GenerateMasterKey());
        using var stranger = new AccountKeys(AccountKeys.GenerateMasterKey());
        var fileKey = AccountKeys.GenerateFileKey();

        var wrapped = keys.WrapFileKey(fileKey);
        // The envelope adds exactly Seal.Overhead bytes to the key.
        Assert.Equal(fileKey.Length + Seal.Overhead, wrapped.Length);
        Assert.Equal(fileKey, keys.UnwrapFileKey(wrapped));
        Assert.Equal(E2ECryptoError.Authentication,
            Assert.Throws<E2ECryptoException>(() => stranger.UnwrapFileKey(wrapped)).Error);
        // A file-key envelope is not a name, even under the right key.
        Assert.Equal(E2ECryptoError.Authentication,
            Assert.Throws<E2ECryptoException>(() => Seal.Decrypt(keys.WrapKey, SealLabel.Name, wrapped)).Error);

        // Names are stored NFC and padded to a 32-byte bucket.
        var name = keys.EncryptName("Cafe\u0301 plans.txt");
        // Every short name seals to the same padded length.
        Assert.Equal(Names.Padding + Seal.Overhead, name.Length);
        Assert.Equal("Caf\u00e9 plans.txt", keys.DecryptName(name));
        Assert.Equal(E2ECryptoError.Authentication,
            Assert.Throws<E2ECryptoException>(() => stranger.DecryptName(name)).Error);
        // Case-only differences index alike.
        Assert.Equal(keys.NameHmac("Report.PDF"), keys.NameHmac("report.pdf"));

        var future = (byte[])name.Clone();
        // Setting the first byte to 2 yields UnsupportedFormat rather than Authentication.
        future[0] = 2;
        Assert.Equal(E2ECryptoError.UnsupportedFormat,
            Assert.Throws<E2ECryptoException>(() => keys.DecryptName(future)).Error);
    }

    [Fact]
    public void ShareLinkSecretRoundTripsToThePayload()
    {
        const string shareId = "65f0a1b2c3d4e5f607182930";
        var secret = ShareLink.GenerateSecret();

        var fragment = ShareLink.EncodeFragment(secret);
        Assert.Equal(22, fragment.Length);
        var decoded = ShareLink.DecodeFragment("#" + fragment);
        Assert.Equal(secret, decoded);

        // Owner and recipient derive the same keys from the secret alone.
        var owner = ShareLink.DeriveSecrets(secret, shareId);
        var recipient = ShareLink.DeriveSecrets(decoded, shareId);
        Assert.Equal(owner.ShareKey, recipient.ShareKey);
        Assert.Equal(owner.AccessHash, recipient.AccessHash);
        // The access hash is the lower-case hex SHA-256 of the access token.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(recipient.AccessToken)), owner.AccessHash);

        var fileKey = AccountKeys.GenerateFileKey();
        // The decomposed é and the quotes check that the payload name comes back exact and
        // NFC-normalized, as with sealed names.
        var sealedPayload = ShareLink.SealPayload(owner.ShareKey, shareId, new SharePayload(fileKey, "Cafe\u0301 \"q\".pdf", "application/pdf"));
        var opened = ShareLink.OpenPayload(recipient.ShareKey, shareId, sealedPayload);
        Assert.Equal(fileKey, opened.FileKey);
        Assert.Equal("Caf\u00e9 \"q\".pdf", opened.Name);
        Assert.Equal("application/pdf", opened.MimeType);

        // Bound to its share id, and a password changes every derived key.
        Assert.Throws<E2ECryptoException>(() => ShareLink.OpenPayload(recipient.ShareKey, "65d3a678b1a98b996f0548c4", sealedPayload));
        var withPassword = ShareLink.DeriveSecrets(secret, shareId, "hunter2");
        Assert.NotEqual(owner.AccessHash, withPassword.AccessHash);
        Assert.Throws<E2ECryptoException>(() => ShareLink.OpenPayload(withPassword.ShareKey, shareId, sealedPayload));

        Assert.Throws<E2ECryptoException>(() => ShareLink.DecodeFragment(fragment[..^1]));
    }
}
