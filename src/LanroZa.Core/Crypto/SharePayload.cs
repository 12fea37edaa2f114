namespace LanroZa.Core.Crypto;

/// <summary>The cleartext sealed for a recipient: the file key, name and media type.</summary>
public sealed record SharePayload(byte[] FileKey, string Name, string? MimeType);
