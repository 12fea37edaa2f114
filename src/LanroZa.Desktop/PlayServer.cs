/*
 * Serves registered remote files to local players over a small HTTP/1.1 server bound to loopback,
 * with byte-range support. Register lazily starts the listener on an OS-chosen port, gives each
 * file an id in a shared concurrent map and returns a URL carrying that id. Each accepted
 * connection loops on its own task: read a request head, look the id up in the map, write headers
 * and stream the requested range from the fetcher's segments. DisposeAsync cancels the shared
 * token and stops the listener, which ends the accept loop.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using LanroZa.Core;
using LanroZa.Core.Auth;
using LanroZa.Core.Content;
using LanroZa.Core.Crypto;
using LanroZa.Core.Models;

namespace LanroZa.Desktop;

public sealed partial class PlayServer(ContentFetcher fetcher) : IAsyncDisposable
{
    public int Port { get; private set; }

    /// <summary>
    /// Maps URL ids to entries; lookups are ordinal, so ids match only with their exact casing.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private const int MaxHeaderBytes = 16 * 1024;
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);
    private TcpListener? _listener;
    private Task? _accepting;

    public void Start()
    {
        // Repeat calls return here, which lets Register call Start every time.
        if (_listener is not null) return;
        // Port 0 lets the OS pick a free port, which is read back into Port.
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = AcceptAsync(_stop.Token);
        Log.Info($"play server on 127.0.0.1:{Port}");
    }

    public Uri Register(RemoteFile file, string name)
    {
        Start();
        // If the file is already registered its id is reused, so earlier URLs keep working;
        // otherwise FirstOrDefault yields a default pair whose Key is null, and a new id is made
        // from 16 random bytes.
        string id = _entries.FirstOrDefault(pair => pair.Value.File == file).Key
            ?? Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
        // The name picks a MIME type, the allow-list narrows it, and QuickTime is relabeled. For
        // example, if the name maps to video/quicktime, it passes the allow-list and is stored as
        // video/mp4. A reused id gets its name and type overwritten.
        _entries[id] = new Entry(file, name, PlaybackType(SafeContentType(MimeTypes.ForName(name))));
        // Only the id segment is used for lookup; the escaped name after it is not checked when
        // serving.
        return new Uri($"http://127.0.0.1:{Port}/play/{id}/{Uri.EscapeDataString(name)}");
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop stops, then stop the listener to break a pending accept, then
        // await while ignoring the expected shutdown exceptions.
        _stop.Cancel();
        _listener?.Stop();
        if (_accepting is not null)
            try { await _accepting; }
            catch (Exception error) when (error is OperationCanceledException
                or ObjectDisposedException or SocketException) { }
        _stop.Dispose();
    }

    /// <summary>
    /// Types outside audio, video, image and PDF get a sandbox policy. For example, text/plain
    /// returns true and image/png returns false.
    /// </summary>
    internal static bool NeedsSandbox(string contentType) =>
        !contentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase)
        && !contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
        && !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        && !contentType.StartsWith("application/pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only QuickTime is rewritten; every other type passes through unchanged.
    /// </summary>
    internal static string PlaybackType(string contentType) =>
        contentType.Equals("video/quicktime", StringComparison.OrdinalIgnoreCase)
            ? "video/mp4" : contentType;

    // The type is echoed into a response header: only the allow-list below
    // (plus parameters such as charset) passes, and anything else downloads safely.
    public static string SafeContentType(string? type) =>
        type is not null && SafePattern().IsMatch(type) ? type : "application/octet-stream";

    /// <summary>
    /// The type must start the string and be followed by ';' or the end. So "text/plain;
    /// charset=utf-8" matches, but "text/plainx" and "text/html" fall back to octet-stream. Audio
    /// accepts any subtype made of word characters, dots, pluses and dashes.
    /// </summary>
    [GeneratedRegex(@"^(image/(png|jpeg|gif|webp|avif|bmp|x-icon)|video/(mp4|webm|quicktime|ogg|x-matroska)|audio/[\w.+-]+|application/pdf|application/zip|text/plain)(;|$)", RegexOptions.IgnoreCase)]
    private static partial Regex SafePattern();

    private async Task AcceptAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation throws here, and DisposeAsync absorbs that exception when it awaits
            // this loop.
            TcpClient client = await _listener!.AcceptTcpClientAsync(cancellationToken);
            // ServeAsync handles its own faults; the client is closed on every path.
            _ = ServeAsync(client, cancellationToken);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken cancellationToken)
    {
        using TcpClient _ = client;
        try
        {
            // Disables Nagle's algorithm so small header writes are sent without delay.
            client.NoDelay = true;
            NetworkStream stream = client.GetStream();
            while (!cancellationToken.IsCancellationRequested)
            {
                // Bounds how long an idle keep-alive connection may pin a task:
                // each request read gets a fresh half-minute.
                using CancellationTokenSource idle =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The timeout covers only reading the request. RespondAsync gets the outer token,
                // so a long body transfer is not cut off after thirty seconds.
                idle.CancelAfter(IdleTimeout);
                Request? request = await ReadRequestAsync(stream, idle.Token);
                // Null means the peer closed between requests; false means the client asked to
                // close.
                if (request is null || !await RespondAsync(stream, request, cancellationToken))
                    return;
            }
        }
        catch (Exception error) when (error is IOException or OperationCanceledException
            or SocketException or ObjectDisposedException) { }
        catch (Exception error)
        {
            // Network and cancellation faults end the connection silently; anything else is
            // logged.
            Log.Error("play server request failed", error);
        }
    }

    internal sealed record Request(string Method, string Path, Dictionary<string, string> Headers)
    {
        /// <summary>
        /// Connections persist by default; only a Connection header containing "close" ends the
        /// loop.
        /// </summary>
        public bool KeepAlive =>
            !Headers.TryGetValue("connection", out string? value)
            || !value.Contains("close", StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task<Request?> ReadRequestAsync(Stream stream, CancellationToken cancellationToken)
    {
        // Reading one byte at a time stops exactly at the blank line, so no bytes after the head
        // are consumed from the stream.
        var buffer = new List<byte>(1024);
        byte[] one = new byte[1];
        while (true)
        {
            if (await stream.ReadAsync(one, cancellationToken) == 0) return null; // peer hung up between requests
            buffer.Add(one[0]);
            // A head over 16 KiB throws IOException, which ServeAsync absorbs by closing the
            // connection.
            if (buffer.Count > MaxHeaderBytes) throw new IOException("request head too large");
            if (buffer.Count >= 4 && buffer[^1] == '\n' && buffer[^2] == '\r'
                && buffer[^3] == '\n' && buffer[^4] == '\r') break;
        }
        // RemoveEmptyEntries drops the blank lines at the end, leaving the request line first.
        string[] lines = Encoding.ASCII.GetString([.. buffer])
            .Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        string[] parts = lines[0].Split(' ');
        // "GET /play/abc/x.mp4 HTTP/1.1" splits into three parts; the version is not checked.
        if (parts.Length < 3) throw new IOException("bad request line");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            // Lines with no colon, or a colon at position 0, are skipped; a repeated header keeps
            // its last value.
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        return new Request(parts[0], parts[1], headers);
    }

    private async Task<bool> RespondAsync(Stream stream, Request request, CancellationToken cancellationToken)
    {
        // Other methods get an empty 405 response, but the connection stays open if the client
        // allows it.
        if (request.Method is not ("GET" or "HEAD"))
        {
            await WriteHeadAsync(stream, 405, "Method Not Allowed",
                new() { ["Allow"] = "GET, HEAD" }, 0, cancellationToken);
            return request.KeepAlive;
        }
        // The query is dropped. For example, "/play/id/name?x" gives ["play","id","name"], and
        // only the first two segments are checked.
        string[] segments = request.Path.Split('?')[0].Split(
            '/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 2 || segments[0] != "play" || !_entries.TryGetValue(segments[1], out Entry? entry))
        {
            await WriteHeadAsync(stream, 404, "Not Found", [], 0, cancellationToken);
            return request.KeepAlive;
        }
        long size = entry.File.Size;
        var head = new Dictionary<string, string>
        {
            ["Content-Type"] = entry.ContentType,
            ["Accept-Ranges"] = "bytes",
            ["X-Content-Type-Options"] = "nosniff",
            ["Cache-Control"] = "no-store",
            // RFC 5987 keeps the human name readable without trusting its bytes
            // as header structure.
            ["Content-Disposition"] = "inline; filename*=UTF-8''" + Uri.EscapeDataString(entry.Name),
        };
        if (NeedsSandbox(entry.ContentType)) head["Content-Security-Policy"] = "sandbox";
        (long First, long Last, bool Partial)? range = request.Headers.TryGetValue("Range", out string? header)
            ? ParseRange(header, size)
            : (0, size - 1, false);
        if (range is null)
        {
            head["Content-Range"] = $"bytes */{size}";
            await WriteHeadAsync(stream, 416, "Range Not Satisfiable", head, 0, cancellationToken);
            return request.KeepAlive;
        }
        var (first, last, partial) = range.Value;
        // For example, bytes 100-199 gives a length of 100.
        long length = size == 0 ? 0 : last - first + 1;
        if (partial) head["Content-Range"] = $"bytes {first}-{last}/{size}";
        // HEAD gets the same status, headers and Content-Length as GET, but no body.
        await WriteHeadAsync(stream, partial ? 206 : 200, partial ? "Partial Content" : "OK", head, length, cancellationToken);
        if (request.Method == "GET" && length > 0)
            await WriteBodyAsync(stream, entry.File, first, length, cancellationToken);
        return request.KeepAlive;
    }

    // IgnoreCase accepts any casing of the unit. The trailing (,.*)? lets a
    // multi-range request match; only its first range is served.
    [GeneratedRegex(@"^\s*bytes\s*=\s*(\d*)\s*-\s*(\d*)\s*(,.*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex RangePattern();

    /// <summary>
    /// For a 1000-byte file: an unrecognized header gives the whole file as 200; "bytes=-500" gives
    /// 500-999; "bytes=-5000" is clamped to 0-999; "bytes=900-5000" gives 900-999; "bytes=1000-" or
    /// "bytes=5-3" gives null.
    /// </summary>
    internal static (long First, long Last, bool Partial)? ParseRange(string header, long size)
    {
        Match match = RangePattern().Match(header);
        if (!match.Success) return (0, size - 1, false);
        string first = match.Groups[1].Value, last = match.Groups[2].Value;
        if (first.Length == 0)
        {
            // "bytes=-" and any suffix request on an empty file are unsatisfiable, as is a
            // zero-length suffix.
            if (last.Length == 0 || size == 0) return null;
            long tail = Math.Min(long.Parse(last, CultureInfo.InvariantCulture), size);
            return tail == 0 ? null : (size - tail, size - 1, true);
        }
        long begin = long.Parse(first, CultureInfo.InvariantCulture);
        if (begin >= size) return null;
        long end = last.Length == 0 ? size - 1 : Math.Min(long.Parse(last, CultureInfo.InvariantCulture), size - 1);
        return end < begin ? null : (begin, end, true);
    }

    private static async Task WriteHeadAsync(
        Stream stream, int status, string reason, Dictionary<string, string> headers,
        long length, CancellationToken cancellationToken)
    {
        var builder = new StringBuilder($"HTTP/1.1 {status} {reason}\r\n");
        // Values are written as-is: the type comes from the allow-list and the name is
        // percent-escaped, so both stay ASCII. Content-Length is always written last.
        foreach ((string name, string value) in headers) builder.Append(name).Append(": ").Append(value).Append("\r\n");
        builder.Append("Content-Length: ").Append(length.ToString(CultureInfo.InvariantCulture)).Append("\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(builder.ToString()), cancellationToken);
    }

    private async Task WriteBodyAsync(Stream stream, RemoteFile file, long first, long length, CancellationToken cancellationToken)
    {
        // end is exclusive.
        long end = first + length;
        // Segments may not line up with the range, so only their overlap with [first, end) is
        // written. For example, range 100-299 and a segment covering 0-255 copy 156 bytes from
        // slice offset 100.
        await foreach (ContentSegment segment in fetcher.ReadAsync(file, first, length, cancellationToken))
        {
            long copyFirst = Math.Max(first, segment.Offset);
            long copyEnd = Math.Min(end, segment.End);
            if (copyFirst < copyEnd)
                await stream.WriteAsync(segment.Data.Slice((int)(copyFirst - segment.Offset),
                    (int)(copyEnd - copyFirst)), cancellationToken);
        }
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// ContentType holds the final playback type, after the allow-list and the QuickTime relabel.
    /// </summary>
    private sealed record Entry(RemoteFile File, string Name, string ContentType);
}
