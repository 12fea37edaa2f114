namespace LanroZa.Core.Api;

using System.Runtime.CompilerServices;
using System.Text;

/// <summary>One event off a text/event-stream: its type ("message" when unnamed) and its data lines joined by '\n'.</summary>
public sealed record ServerSentEvent(string Event, string Data);

/// <summary>
/// Reads a text/event-stream. Unlike System.Net.ServerSentEvents it sees comment lines, which the
/// server sends as keep-alives: every line, comments included, restarts the idle clock.
/// </summary>
public static class ServerSentEventParser
{
    /// <summary>
    /// Yields each complete event. The end of the stream, or no line at all for
    /// <paramref name="idleTimeout"/>, ends the enumeration normally; an event left half-written
    /// then is dropped. Only <paramref name="cancellationToken"/> makes it throw.
    /// </summary>
    public static async IAsyncEnumerable<ServerSentEvent> ReadAllAsync(
        Stream stream, TimeSpan idleTimeout, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, leaveOpen: true);
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        string type = "";
        var data = new StringBuilder();
        bool hasData = false;

        while (true)
        {
            idle.CancelAfter(idleTimeout);
            string? line;
            try
            {
                line = await reader.ReadLineAsync(idle.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                yield break;
            }
            if (line is null) yield break;

            if (line.Length == 0)
            {
                // A blank line dispatches; an event without data lines is dropped.
                if (hasData)
                {
                    yield return new ServerSentEvent(type.Length == 0 ? "message" : type, data.ToString());
                }
                type = "";
                data.Clear();
                hasData = false;
                continue;
            }
            if (line[0] == ':') continue;

            int colon = line.IndexOf(':');
            string field = colon < 0 ? line : line[..colon];
            string value = colon < 0 ? "" : line[(colon + 1)..];
            if (value.StartsWith(' ')) value = value[1..];

            switch (field)
            {
                case "event":
                    type = value;
                    break;
                case "data":
                    if (hasData) data.Append('\n');
                    data.Append(value);
                    hasData = true;
                    break;
            }
        }
    }
}
