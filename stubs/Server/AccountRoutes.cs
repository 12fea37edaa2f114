// Part of the stand-in for the LanroZa server (see Program.cs): the account routes.
using System.Text.Json.Nodes;
using LanroZa.Core.Auth;
using LanroZa.Core.Models;
using static LanroZa.StandInServer.StandInServer;

namespace LanroZa.StandInServer;

/// <summary>Sign-in, tokens, the user, devices, storage and billing.</summary>
internal static class AccountRoutes
{
    public static void Map(RouteGroupBuilder v1, StandInState s)
    {
        v1.MapPost("/desktop/token", async (HttpContext c) =>
        {
            var body = await Read<DesktopTokenPayload>(c);
            lock (s.Gate)
            {
                // One-shot: the code is gone whether or not the verifier matches.
                if (!s.Codes.Remove(body.Code, out var code) || code.ExpiresAt < DateTimeOffset.UtcNow ||
                    Pkce.ChallengeFor(body.CodeVerifier) != code.Challenge)
                    throw Fail(400, DriveErrorCode.InvalidCode, "The sign-in code is invalid or expired.");
                var account = s.Account(code.Email);
                var clientId = body.DeviceId ?? StandInState.NewId();
                // Only the Windows app signs in through this page; a missing platform is taken as Windows.
                var platform = WireEnumConverter<DevicePlatform>.FromWire(code.Platform ?? "windows") ?? default;
                // The session is bound to the server's id for the device the client names.
                var device = account.Devices.Values.FirstOrDefault(d => d.ClientId == clientId);
                if (device is null) account.Devices[(device = new(clientId, code.DeviceName, platform)).Id] = device;
                (device.Name, device.Platform, device.AppVersion) = (code.DeviceName, platform, body.AppVersion);
                return Json(new AuthResponse(account.User, s.NewSession(account, device.Id)));
            }
        });
        v1.MapPost("/auth/refresh", async (HttpContext c) =>
        {
            var body = await Read<RefreshTokenPayload>(c);
            lock (s.Gate)
            {
                var session = s.Sessions.Values.FirstOrDefault(x => x.RefreshToken == body.RefreshToken)
                    ?? throw Fail(401, DriveErrorCode.Unknown, "The refresh token is invalid.");
                return Json(s.NewSession(session.Account, session.DeviceId, session));
            }
        });
        v1.MapPost("/auth/sign-out", async (HttpContext c) =>
        {
            var body = await Read<SignOutPayload>(c);
            lock (s.Gate)
                foreach (var session in s.Sessions.Values.Where(x => x.RefreshToken == body.RefreshToken).ToList())
                    s.Sessions.Remove(session.AccessToken);
            return Results.NoContent();
        });

        v1.MapGet("/me", (HttpContext c) => s.Run(c, u => Json(u.Account.User)));
        v1.MapGet("/devices", (HttpContext c) => s.Run(c, u => Json(new ItemsResponse<Device>(
            u.Account.Devices.Values.Select(d => new Device
            {
                Id = d.Id, Name = d.Name, Platform = d.Platform, AppVersion = d.AppVersion, LastSeenAt = d.LastSeenAt,
                CreatedAt = d.CreatedAt, Current = d.Id == u.DeviceId,
                HasKeys = u.Account.DeviceKeys.TryGetValue(d.Id, out var keys) && keys.Grant is not null,
                SignedIn = s.Sessions.Values.Any(x => x.Account == u.Account && x.DeviceId == d.Id),
            }).ToList()))));
        v1.MapDelete("/devices/{id}", (HttpContext c, string id) => s.Run(c, u =>
        {
            if (!u.Account.Devices.Remove(id)) throw NotFound("Device");
            u.Account.DeviceKeys.Remove(id);
            s.EndSessions(u.Account, id);
            return Results.NoContent();
        }));

        v1.MapGet("/storage", (HttpContext c) => s.Run(c, u =>
        {
            long used = s.Used(u.Account), limit = Billing.FreeStorageBytes;
            return Json(new StorageUsage { Used = used, Limit = limit, OverLimit = used > limit });
        }));
        v1.MapGet("/billing/me", (HttpContext c) => s.Run(c, u =>
        {
            long used = s.Used(u.Account), limit = Billing.FreeStorageBytes;
            // The free plan, never paid for: no tier and no status.
            return Results.Text(new JsonObject { ["used"] = used, ["limit"] = limit, ["overLimit"] = used > limit }
                .ToJsonString(), "application/json");
        }));
    }
}
