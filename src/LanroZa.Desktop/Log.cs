using System.Globalization;

namespace LanroZa.Desktop;

/// <summary>
/// The app's small file log: one line per entry in <c>LanroZa.log</c> under the logs folder.
/// Entries before <see cref="Start"/> go nowhere.
/// </summary>
public static class Log
{
    private static readonly Lock Gate = new();
    private static string? _file;

    /// <summary>Starts writing under <paramref name="logsDirectory"/>. Called twice at launch; the second call does nothing.</summary>
    public static void Start(string logsDirectory)
    {
        lock (Gate)
        {
            if (_file is not null) return;
            try
            {
                Directory.CreateDirectory(logsDirectory);
                _file = Path.Combine(logsDirectory, "LanroZa.log");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        Info("log started");
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception error) =>
        Write("ERROR", $"{message}: {error.GetType().Name}: {error.Message}{Environment.NewLine}{error.StackTrace}");

    private static void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture)} {level} {message}{Environment.NewLine}";
        lock (Gate)
        {
            if (_file is null) return;
            // A log that can't be written must never take the app down with it.
            try { File.AppendAllText(_file, line); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }
}
