namespace LanroZa.Core.Crypto;

/// <summary>The cleartext a recipient parses out of the URL fragment.</summary>
public sealed record SharePayload(byte[] FileKey, string Name, string? MimeType);
