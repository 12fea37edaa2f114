using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;

namespace LanroZa.Desktop;

/// <summary>
/// The Explorer verbs, as the shell passes them after <c>--shell</c>: share a link, copy it,
/// keep on this PC, free up space, play in the browser.
/// </summary>
public static class ShellActions
{
    public const string Share = "share";
    public const string CopyLink = "copy-link";
    public const string Pin = "pin";
    public const string FreeUp = "free-up";
    public const string Play = "play";
}

/// <summary>
/// The running instance's end of the shell pipe: reads one request line from
/// <see cref="ShellClient"/>, hands it to the app, and answers with one line.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ShellPipeServer(string instanceKey, Func<ShellRequest, Task> handler) : IAsyncDisposable
{
    /// <summary>The Explorer verbs the running instance answers.</summary>
    public static IReadOnlySet<string> Actions { get; } = new HashSet<string>(
        [ShellActions.Share, ShellActions.CopyLink, ShellActions.Pin, ShellActions.FreeUp, ShellActions.Play],
        StringComparer.Ordinal);

    private readonly CancellationTokenSource _stop = new();
    private Task? _accepting;

    /// <summary>One pipe per instance key and user, so profiles and other users' sessions never meet.</summary>
    public static string NameFor(string instanceKey) => $"{instanceKey}.{Environment.UserName}.shell";

    public void Start() => _accepting ??= Task.Run(() => AcceptAsync(_stop.Token));

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_accepting is not null)
            try { await _accepting; }
            catch (OperationCanceledException) { }
        _stop.Dispose();
    }

    private async Task AcceptAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(NameFor(instanceKey), PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            try { await pipe.WaitForConnectionAsync(cancellationToken); }
            catch (Exception error)
            {
                await pipe.DisposeAsync();
                if (cancellationToken.IsCancellationRequested) return;
                Log.Error("shell pipe: accepting failed", error);
                await Task.Delay(1000, cancellationToken);
                continue;
            }
            // Each client is served on its own, so a slow request doesn't hold up the next one.
            _ = ServeAsync(pipe, cancellationToken);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using var _ = pipe;
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync(cancellationToken);
            var request = line is null ? null : JsonSerializer.Deserialize(line, ShellJson.Default.WireRequest);
            WireResponse response;
            if (request is null || !Actions.Contains(request.Action) || request.Paths is not { Count: > 0 })
                response = new(false, "LanroZa couldn't do that.");
            else
                try
                {
                    await handler(new ShellRequest(request.Action, request.Paths));
                    response = new(true);
                }
                catch (Exception error)
                {
                    Log.Error($"shell {request.Action} failed", error);
                    response = new(false, Formatting.Error(error));
                }
            var reply = JsonSerializer.Serialize(response, ShellJson.Default.WireResponse) + "\n";
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(reply), cancellationToken);
            await pipe.FlushAsync(cancellationToken);
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or JsonException)
        {
            Log.Warn("shell pipe: request dropped: " + error.GetType().Name);
        }
    }

    /// <summary>The request line: the verb and the selected paths.</summary>
    public sealed record WireRequest(string Action, List<string> Paths);

    /// <summary>The reply line: Ok, or the sentence to show.</summary>
    public sealed record WireResponse(bool Ok, string? Error = null);
}
