// Part of the stand-in for the LanroZa server (see Program.cs): the in-memory state it serves.
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using LanroZa.Core.Crypto;
using LanroZa.Core.Models;
using Microsoft.AspNetCore.Http;

namespace LanroZa.StandInServer;

/// <summary>
/// Everything the stand-in server knows, held in memory behind one lock. A test holding this object can read
/// what the real server would only e-mail (the key reset code).
/// </summary>
public sealed class StandInState(string email = StandInState.DefaultEmail)
{
    /// <summary>The account signed in when the sign-in page is opened without an <c>email</c> value.</summary>
    public const string DefaultEmail = "owner@example.test";

    internal readonly Lock Gate = new();
    internal readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Sessions by access token.</summary>
    internal readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, SignInCode> Codes = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, UploadEntry> Uploads = new(StringComparer.Ordinal);
    /// <summary>Stored objects by version id.</summary>
    internal readonly Dictionary<string, byte[]> Blobs = new(StringComparer.Ordinal);
    /// <summary>Signs the storage URLs the stand-in hands out.</summary>
    internal readonly byte[] UrlKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>The change cursor; every change to any node takes the next value.</summary>
    internal long Seq;

    /// <summary>The e-mail address the sign-in page uses when none is given.</summary>
    public string Email { get; } = email;

    /// <summary>The last key reset code, which the real server e-mails and the stand-in writes to its log.</summary>
    public string? LastResetCode { get; internal set; }

    internal Account Account(string email)
    {
        if (!Accounts.TryGetValue(email, out var account))
            Accounts[email] = account = new(new User(NewId(), email, true, null, null));
        return account;
    }

    /// <summary>Runs an API call for the signed-in caller under the lock.</summary>
    internal IResult Run(HttpContext context, Func<Session, IResult> action)
    {
        lock (Gate) return action(Authenticate(context));
    }

    /// <summary>The caller's session from its bearer token; 401 for a missing, unknown or revoked token.</summary>
    internal Session Authenticate(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !Sessions.TryGetValue(header[7..], out var session))
            throw new StandInError(StatusCodes.Status401Unauthorized, DriveErrorCode.Unknown, "Not signed in.");
        if (session.Account.Devices.TryGetValue(session.DeviceId, out var device)) device.LastSeenAt = DateTimeOffset.UtcNow;
        return session;
    }

    /// <summary>A fresh token pair for the device; the pair it replaces, if any, stops working.</summary>
    internal AuthTokens NewSession(Account account, string deviceId, Session? replaced = null)
    {
        if (replaced is not null) Sessions.Remove(replaced.AccessToken);
        var session = new Session(NewToken(), NewToken(), account, deviceId);
        Sessions[session.AccessToken] = session;
        return new AuthTokens { AccessToken = session.AccessToken, RefreshToken = session.RefreshToken, ExpiresIn = 3600 };
    }

    /// <summary>Ends every session of a device and closes its event streams.</summary>
    internal void EndSessions(Account account, string deviceId)
    {
        foreach (var session in Sessions.Values.Where(s => s.Account == account && s.DeviceId == deviceId).ToList())
            Sessions.Remove(session.AccessToken);
        foreach (var stream in account.Streams.Where(s => s.DeviceId == deviceId))
            stream.Events.Writer.TryComplete();
    }

    /// <summary>Stores a node under the next cursor value and tells the account's event streams.</summary>
    internal DriveNode Save(Account account, NodeEntry entry)
    {
        entry.Node = entry.Node with { Seq = ++Seq, UpdatedAt = DateTimeOffset.UtcNow };
        account.Nodes[entry.Node.Id] = entry;
        account.Publish("change", JsonSerializer.Serialize(new SyncChangeEvent(Seq), LanroZaJson.Default.SyncChangeEvent));
        return entry.Node;
    }

    /// <summary>Bytes the account's current file versions take in storage.</summary>
    internal long Used(Account account) => account.Nodes.Values
        .Where(e => !e.Node.Deleted && e.Node.VersionId is not null)
        .Sum(e => Blobs.TryGetValue(e.Node.VersionId!, out var blob) ? blob.LongLength : 0);

    /// <summary>A new id in the server's form, 24 hex digits, which the client's crypto binds to.</summary>
    internal static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));

    static string NewToken() => Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
}

/// <summary>One signed-in device: its tokens, account and device id.</summary>
internal sealed record Session(string AccessToken, string RefreshToken, Account Account, string DeviceId);

/// <summary>A one-shot sign-in code from the web page, bound to the PKCE challenge.</summary>
internal sealed record SignInCode(string Email, string Challenge, string DeviceName, string? Platform, DateTimeOffset ExpiresAt);

/// <summary>One user's drive, keys, shares and devices.</summary>
internal sealed class Account(User user)
{
    public User User { get; } = user;
    public readonly Dictionary<string, DeviceEntry> Devices = new(StringComparer.Ordinal);
    public readonly Dictionary<string, NodeEntry> Nodes = new(StringComparer.Ordinal);
    public readonly Dictionary<string, ShareEntry> Shares = new(StringComparer.Ordinal);
    public readonly Dictionary<string, PairingRequest> Pairings = new(StringComparer.Ordinal);
    public readonly Dictionary<string, DeviceKeys> DeviceKeys = new(StringComparer.Ordinal);
    public readonly List<EventStream> Streams = [];
    /// <summary>Share e-mails sent: when, and to how many recipients.</summary>
    public readonly List<(DateTimeOffset At, int Count)> Emails = [];
    public KeyBundle? Bundle { get; set; }
    public (string Code, DateTimeOffset ExpiresAt)? ResetCode { get; set; }

    /// <summary>Sends one event to every open stream of the account except the device that caused it.</summary>
    public void Publish(string name, string data, string? exceptDevice = null)
    {
        foreach (var stream in Streams.Where(s => s.DeviceId != exceptDevice))
            stream.Events.Writer.TryWrite($"event: {name}\ndata: {data}\n\n");
    }
}

/// <summary>A device of the account: the server's id for it, and the id the client itself sends.</summary>
internal sealed class DeviceEntry(string clientId, string name, DevicePlatform platform)
{
    public string Id { get; } = StandInState.NewId();
    public string ClientId { get; } = clientId;
    public string Name { get; set; } = name;
    public DevicePlatform Platform { get; set; } = platform;
    public string? AppVersion { get; set; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>A node as sent, with the key its name is compared under (folded plain name or name HMAC).</summary>
internal sealed class NodeEntry(DriveNode node, string nameKey)
{
    public DriveNode Node { get; set; } = node;
    public string NameKey { get; set; } = nameKey;
}

/// <summary>An open upload session and the parts stored so far.</summary>
internal sealed class UploadEntry(Account account, CreateUploadPayload payload)
{
    public Account Account { get; } = account;
    public CreateUploadPayload Payload { get; } = payload;
    public string Id { get; } = StandInState.NewId();
    public string VersionId { get; } = StandInState.NewId();
    public UploadMode Mode { get; init; }
    public long PartSize { get; init; }
    public int PartCount { get; init; }
    public long StoredSize { get; init; }
    public DateTimeOffset ExpiresAt { get; } = DateTimeOffset.UtcNow.AddDays(1);
    public readonly Dictionary<int, (byte[] Body, string ETag)> Parts = [];
}

/// <summary>A public share and what its owner sealed into it.</summary>
internal sealed class ShareEntry(string? nodeId, string? uploadId, DriveNodeType kind)
{
    public string Id { get; } = StandInState.NewId();
    public string? NodeId { get; set; } = nodeId;
    public string? UploadId { get; set; } = uploadId;
    public DriveNodeType Kind { get; } = kind;
    public DateTimeOffset? ExpiresAt { get; set; }
    public int Generation { get; set; }
    public bool Sealed { get; set; }
    public SealSharePayload? Seal { get; set; }
    public string? Payload { get; set; }
    public string? PayloadVersionId { get; set; }
    /// <summary>Sealed items of a folder share by node id.</summary>
    public readonly Dictionary<string, ShareItemSeal> Items = new(StringComparer.Ordinal);
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>One open <c>sync/events</c> connection.</summary>
internal sealed class EventStream(string deviceId)
{
    public string DeviceId { get; } = deviceId;
    public readonly Channel<string> Events = Channel.CreateUnbounded<string>();
}

/// <summary>An error answered with the API's error body.</summary>
internal sealed class StandInError(int status, DriveErrorCode code, string message, int? remainingToday = null) : Exception(message)
{
    public int Status { get; } = status;
    public DriveErrorCode Code { get; } = code;
    public int? RemainingToday { get; } = remainingToday;
}
