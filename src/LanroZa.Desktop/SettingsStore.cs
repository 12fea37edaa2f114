using System.Text.Json;

namespace LanroZa.Desktop;

/// <summary>The user's settings: <see cref="AppSettings"/> as JSON in one file.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerOptions.Web) { WriteIndented = true };
    private readonly string _path;
    private readonly Lock _lock = new();

    /// <summary>Reads the file now; a missing or unreadable file gives the defaults.</summary>
    public SettingsStore(string path)
    {
        _path = path;
        Current = Read(path);
    }

    /// <summary>The settings as last read or written. Never changed in place: <see cref="Update"/> swaps it.</summary>
    public AppSettings Current { get; private set; }

    /// <summary>Applies <paramref name="change"/> to a copy, writes it, and only then makes it current.</summary>
    public AppSettings Update(Action<AppSettings> change)
    {
        lock (_lock)
        {
            var next = Current with { };
            change(next);
            AtomicFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(next, Json));
            return Current = next;
        }
    }

    private static AppSettings Read(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(path), Json) ?? new AppSettings();
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            Log.Warn("settings unreadable, using defaults: " + error.Message);
        }
        return new AppSettings();
    }
}
