// Part of the stand-in for the LanroZa server (see Program.cs): the app, its sign-in page and storage URLs.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanroZa.Core.Crypto;
using LanroZa.Core.Models;
using Microsoft.AspNetCore.Http.Features;

namespace LanroZa.StandInServer;

/// <summary>
/// The stand-in's app. The base URL is the web URL (the sign-in page, <c>desktop/authorize</c>); the API base
/// URL is the base URL + <c>api/</c>, under which the client's <c>v1/…</c> paths live; storage URLs are
/// <c>storage/…</c>, signed and timed like presigned object-store URLs.
/// </summary>
public static class StandInServer
{
    /// <summary>The API base URL's path under the base URL.</summary>
    public const string ApiPath = "api/";

    static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(20);

    /// <summary>Builds the app from command-line arguments (<c>--urls</c>, <c>--email</c>); a test passes its own state.</summary>
    public static WebApplication Build(string[] args, StandInState? state = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Single uploads reach 32 MiB plus tags, above Kestrel's default body limit.
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 1L << 30);
        // Per-request lines would bury the reset codes the stand-in logs.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var s = state ?? new StandInState(builder.Configuration["email"] ?? StandInState.DefaultEmail);
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (StandInError e) when (!context.Response.HasStarted) { await WriteError(context, e); }
            catch (JsonException e) when (!context.Response.HasStarted)
            {
                await WriteError(context, new StandInError(400, DriveErrorCode.ValidationError, e.Message));
            }
        });

        app.MapGet("/desktop/authorize", (HttpContext c, string? challenge, string? state, string? device, string? platform, string? email) =>
        {
            if (string.IsNullOrEmpty(challenge) || string.IsNullOrEmpty(state))
                return Results.BadRequest("challenge and state are required");
            var code = StandInState.NewId();
            lock (s.Gate)
            {
                s.Account(email ?? s.Email);
                s.Codes[code] = new(email ?? s.Email, challenge, device ?? "Device", platform, DateTimeOffset.UtcNow.AddMinutes(10));
            }
            return Results.Redirect($"lanroza://auth/callback?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(state)}");
        });

        app.MapPut("/storage/parts/{uploadId}/{part:int}", async (HttpContext c, string uploadId, int part) =>
        {
            Verify(c, s);
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            lock (s.Gate)
            {
                if (!s.Uploads.TryGetValue(uploadId, out var upload) || part < 1 || part > upload.PartCount)
                    return Results.NotFound();
                var etag = $"\"{Convert.ToHexStringLower(MD5.HashData(body.ToArray()))}\"";
                upload.Parts[part] = (body.ToArray(), etag);
                c.Response.Headers.ETag = etag;
                return Results.Ok();
            }
        });
        app.MapGet("/storage/blobs/{versionId}", (HttpContext c, string versionId) =>
        {
            Verify(c, s);
            lock (s.Gate)
                return s.Blobs.TryGetValue(versionId, out var blob)
                    ? Results.Bytes(blob, "application/octet-stream", enableRangeProcessing: true)
                    : Results.NotFound();
        });

        var v1 = app.MapGroup("/" + ApiPath + "v1");
        AccountRoutes.Map(v1, s);
        DriveRoutes.Map(v1, s);
        KeyRoutes.Map(v1, s, app.Logger);
        ShareRoutes.Map(v1, s, app.Logger);
        v1.MapGet("/sync/events", async (HttpContext c) =>
        {
            Account account;
            EventStream stream;
            lock (s.Gate)
            {
                var session = s.Authenticate(c);
                account = session.Account;
                stream = new EventStream(session.DeviceId);
                account.Streams.Add(stream);
            }
            c.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
            c.Response.ContentType = "text/event-stream";
            c.Response.Headers.CacheControl = "no-cache";
            var ct = c.RequestAborted;
            try
            {
                await c.Response.WriteAsync(": connected\n\n", ct);
                await c.Response.Body.FlushAsync(ct);
                while (true)
                {
                    using var tick = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    tick.CancelAfter(KeepAlive);
                    string text;
                    try { text = await stream.Events.Reader.ReadAsync(tick.Token); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested) { text = ": keepalive\n\n"; }
                    await c.Response.WriteAsync(text, ct);
                    await c.Response.Body.FlushAsync(ct);
                }
            }
            catch (Exception e) when (e is OperationCanceledException or System.Threading.Channels.ChannelClosedException) { }
            finally { lock (s.Gate) account.Streams.Remove(stream); }
        });
        return app;
    }

    /// <summary>A JSON response in the client's wire form.</summary>
    internal static IResult Json<T>(T value, int status = 200) =>
        Results.Text(JsonSerializer.Serialize(value, typeof(T), LanroZaJson.Default), "application/json", Encoding.UTF8, status);

    /// <summary>Reads a JSON request body in the client's wire form.</summary>
    internal static async Task<T> Read<T>(HttpContext context) =>
        (T?)await JsonSerializer.DeserializeAsync(context.Request.Body, typeof(T), LanroZaJson.Default, context.RequestAborted)
        ?? throw Fail(400, DriveErrorCode.ValidationError, "The request has no body.");

    internal static StandInError Fail(int status, DriveErrorCode code, string message) => new(status, code, message);

    internal static StandInError NotFound(string what) => new(404, DriveErrorCode.NotFound, $"{what} not found.");

    /// <summary>A storage URL valid until <paramref name="expiresAt"/>, signed with the server's key.</summary>
    internal static string StorageUrl(HttpContext context, StandInState s, string path, DateTimeOffset expiresAt)
    {
        var expires = expiresAt.ToUnixTimeSeconds();
        return $"{context.Request.Scheme}://{context.Request.Host}/{path}?expires={expires}&sig={Signature(s, "/" + path, expires)}";
    }

    /// <summary>403 for a storage URL that is unsigned, altered or past its expiry, as an object store answers.</summary>
    static void Verify(HttpContext context, StandInState s)
    {
        var query = context.Request.Query;
        if (!long.TryParse(query["expires"], out var expires) || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ||
            query["sig"] != Signature(s, context.Request.Path.Value!, expires))
            throw new StandInError(403, DriveErrorCode.Unknown, "The storage URL is invalid or expired.");
    }

    static string Signature(StandInState s, string path, long expires) =>
        Base64Url.Encode(HMACSHA256.HashData(s.UrlKey, Encoding.UTF8.GetBytes($"{path}|{expires}")));

    static Task WriteError(HttpContext context, StandInError e)
    {
        var body = new ApiErrorBody
        {
            Message = e.Message, RemainingToday = e.RemainingToday,
            Code = e.Code == DriveErrorCode.Unknown ? null : WireEnumConverter<DriveErrorCode>.ToWire(e.Code),
        };
        context.Response.StatusCode = e.Status;
        context.Response.ContentType = "application/json";
        return context.Response.WriteAsync(JsonSerializer.Serialize(body, LanroZaJson.Default.ApiErrorBody));
    }
}
