using HeyRed.Mime;

namespace LanroZa.Core;

/// <summary>Media types by file name, from the file's extension.</summary>
public static class MimeTypes
{
    /// <summary>An unknown or missing extension gives application/octet-stream.</summary>
    public static string ForName(string name) => MimeTypesMap.GetMimeType(name);
}
