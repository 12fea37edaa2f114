using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanroZa.Desktop;

/// <summary>
/// Hands a shell command's request to the running instance over a local named pipe,
/// starting the app when no instance is listening yet.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ShellClient
{
    public static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// How long to wait for the running instance to finish the request and reply.
    /// </summary>
    public static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The request from this process's own command line, which is the shell's when the
    /// process was started for one, null otherwise.
    /// </summary>
    public static ShellRequest? Parse(IReadOnlyList<string> args)
    {
        var index = args.ToList().FindIndex(arg => string.Equals(arg, "--shell", StringComparison.OrdinalIgnoreCase));
        // At least the action and one argument must follow the flag; ["--shell", "share"] gives
        // null.
        if (index < 0 || index + 2 >= args.Count) return null;
        var action = args[index + 1];
        // Blank paths are dropped; if none remain, the request is null.
        var paths = args.Skip(index + 2).Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
        return ShellPipeServer.Actions.Contains(action) && paths.Count > 0
            ? new ShellRequest(action, paths)
            : null;
    }

    /// <summary>
    /// Delivers <paramref name="request"/> to the running instance, starting one through
    /// <paramref name="startApp"/> when there is none, then waits for it to finish the
    /// work. The returned string is the failure to show, null on success.
    /// </summary>
    public static async Task<string?> SendAsync(
        string pipeName, ShellRequest request, Action startApp,
        CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(
            new ShellPipeServer.WireRequest(request.Action, request.Paths.ToList()),
            ShellJson.Default.WireRequest);
        // One deadline covers both launching the app and its startup.
        var deadline = DateTime.UtcNow + StartupTimeout;
        var started = false;
        while (true)
        {
            using var pipe = new NamedPipeClientStream(
                ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // A short first try finds a running instance quickly; after launching, each try
                // waits longer.
                await pipe.ConnectAsync(TimeSpan.FromMilliseconds(started ? 1000 : 300), cancellationToken);
            }
            catch (TimeoutException)
            {
                if (!started)
                {
                    started = true;
                    // The app is launched at most once per call.
                    startApp();
                }
                // The deadline is only checked after a timed-out attempt, so the total wait can
                // exceed it by about one attempt and one delay.
                if (DateTime.UtcNow > deadline)
                    return "LanroZa didn't respond. Open LanroZa and try again.";
                await Task.Delay(250, cancellationToken);
                // The pipe is disposed at the end of each iteration, so every attempt connects on
                // a fresh stream.
                continue;
            }
            // The reply deadline starts only once connected, separately from the startup deadline.
            using var reply = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            reply.CancelAfter(ReplyTimeout);
            string line;
            try
            {
                // The request is one line of JSON; the newline marks its end for the server.
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(body + "\n"), reply.Token);
                await pipe.FlushAsync(reply.Token);
                line = await ReadLineAsync(pipe, reply.Token);
            }
            // Only the reply deadline, not the caller's own cancellation, means no answer.
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return "LanroZa didn't respond. Try again in a moment.";
            }
            // An unparseable or null response, or one without Ok, becomes a failure message.
            ShellPipeServer.WireResponse? response = null;
            try { response = JsonSerializer.Deserialize(line, ShellJson.Default.WireResponse); }
            catch (JsonException) { }
            return response is { Ok: true } ? null : response?.Error ?? "LanroZa couldn't do that.";
        }
    }

    private static async Task<string> ReadLineAsync(Stream pipe, CancellationToken ct)
    {
        var buffer = new byte[4096];
        using var data = new MemoryStream();
        int read;
        do
        {
            read = await pipe.ReadAsync(buffer, ct);
            // Zero bytes means the server closed the pipe; whatever was read so far is returned.
            if (read == 0) break;
            data.Write(buffer, 0, read);
        }
        while (!buffer.AsSpan(0, read).Contains((byte)'\n'));
        // Trim removes the newline and any trailing whitespace before parsing.
        return Encoding.UTF8.GetString(data.ToArray()).Trim();
    }
}
