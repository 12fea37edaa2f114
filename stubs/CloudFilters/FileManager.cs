// The stand-in's own call for what a user does in the file manager: on Windows, deleting or renaming a
// placeholder in Explorer makes the cloud files engine ask the provider first (NOTIFY_DELETE / NOTIFY_RENAME)
// and tell it after (the completions). Nothing on Linux does that for a plain rm or mv, so tests use these.
using System.ComponentModel;

namespace Windows.Win32.Storage.CloudFilters;

public static class FileManager
{
    /// <summary>Deletes a file or folder as the user would; throws when the provider refuses it.</summary>
    public static void Delete(string path) => Check(Engine.UserDelete(path), $"Deleting {path}");

    /// <summary>Renames or moves a file or folder as the user would; throws when the provider refuses it.</summary>
    public static void Move(string path, string target) => Check(Engine.UserMove(path, target), $"Moving {path}");

    static void Check(Foundation.HRESULT hr, string what)
    {
        if (hr.Failed) throw new Win32Exception(hr.Value, $"{what} failed: 0x{hr.Value:X8}");
    }
}
