using System.Text.Json.Serialization;

namespace LanroZa.Core.Models
{
    /// <summary>
    /// An encrypted node/folder name: the ciphertext and its HMAC fingerprint.
    /// </summary>
    public sealed record EncryptedName(
        [property: JsonPropertyName("encryptedName")] string Ciphertext,
        string NameHmac);
}
