using System.Globalization;
using System.Net.Http;
using LanroZa.Core.Api;

namespace LanroZa.Desktop;

/// <summary>How sizes, times and errors read in the app.</summary>
public static class Formatting
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB"];

    /// <summary>Decimal units, as storage is sold: 1,000,000 bytes is "1 MB".</summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 1000) return bytes == 1 ? "1 byte" : $"{bytes} bytes";
        double value = bytes;
        var unit = -1;
        while (value >= 1000 && unit < Units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        // One decimal below 10 (1.5 MB), whole numbers above (15 MB).
        return value.ToString(value < 10 ? "0.#" : "0", CultureInfo.CurrentCulture) + " " + Units[unit];
    }

    /// <summary>"Just now", "5 minutes ago", "Yesterday"; older than a week gives the date.</summary>
    public static string Relative(DateTimeOffset at)
    {
        var ago = DateTimeOffset.Now - at;
        if (ago < TimeSpan.FromMinutes(1)) return "Just now";
        if (ago < TimeSpan.FromHours(1)) return Count((int)ago.TotalMinutes, "minute") + " ago";
        if (ago < TimeSpan.FromDays(1)) return Count((int)ago.TotalHours, "hour") + " ago";
        if (ago < TimeSpan.FromDays(2)) return "Yesterday";
        if (ago < TimeSpan.FromDays(7)) return Count((int)ago.TotalDays, "day") + " ago";
        return Date(at);
    }

    public static string Date(DateTimeOffset at) =>
        at.ToLocalTime().ToString("D", CultureInfo.CurrentCulture);

    public static string DateTime(DateTimeOffset at) =>
        at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    /// <summary>One sentence for an error shown to the user.</summary>
    public static string Error(Exception error) => error switch
    {
        NotSignedInException => "You're signed out of LanroZa. Sign in again.",
        HttpRequestException or TimeoutException or TaskCanceledException =>
            "Couldn't reach LanroZa. Check your internet connection.",
        AggregateException { InnerException: { } inner } => Error(inner),
        _ => error.Message,
    };

    private static string Count(int n, string unit) => n == 1 ? $"1 {unit}" : $"{n} {unit}s";
}
