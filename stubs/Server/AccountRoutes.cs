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
                var deviceId = body.DeviceId ?? StandInState.NewId();
                var platform = WireEnumConverter<DevicePlatform>.FromWire(code.Platform) ?? default;
                if (!account.Devices.TryGetValue(deviceId, out var device))
                    account.Devices[deviceId] = device = new(deviceId, code.DeviceName, platform);
                (device.Name, device.Platform, device.AppVersion) = (code.DeviceName, platform, body.AppVersion);
                return Json(new AuthResponse(account.User, s.NewSession(account, deviceId)));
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
        v1.MapPatch("/me", async (HttpContext c) =>
        {
            var body = await Read<UpdateProfilePayload>(c);
            return s.Run(c, u => Json(u.Account.User = u.Account.User with { DisplayName = body.DisplayName }));
        });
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
            long used = s.Used(u.Account), limit = StandInState.Limit(u.Account);
            return Json(new StorageUsage { Used = used, Limit = limit, OverLimit = used > limit });
        }));
        v1.MapGet("/billing/me", (HttpContext c) => s.Run(c, u =>
        {
            long used = s.Used(u.Account), limit = StandInState.Limit(u.Account);
            // Unpaid (the free plan) unless a test set otherwise.
            var billing = u.Account.Billing ?? new BillingMe { Enabled = true, Status = BillingStatus.Unpaid };
            return Json(billing with { Used = used, Limit = limit, OverLimit = used > limit });
        }));
        v1.MapGet("/billing/plans", (HttpContext c) => s.Run(c, _ => Json(new BillingPlansResponse(
            new FreePlan(Billing.FreeStorageBytes),
            Billing.Tiers.Select(t => new BillingPlan
            {
                Tier = t, StorageBytes = t * Billing.TBBytes, Amount = t * Billing.CentsPerTB, Currency = "usd",
                Interval = "month", LookupKey = Billing.LookupKey(t),
            }).ToList()))));
        // Checkout and portal lead to a page that takes no payment; nothing here changes the plan.
        v1.MapPost("/billing/checkout", async (HttpContext c) =>
        {
            var body = await Read<BillingCheckoutPayload>(c);
            return s.Run(c, _ => Json(new BillingRedirect(
                $"{c.Request.Scheme}://{c.Request.Host}/billing/checkout?tier={body.Tier}", BillingRedirectKind.Checkout)));
        });
        v1.MapPost("/billing/portal", (HttpContext c) => s.Run(c, _ => Json(new BillingRedirect(
            $"{c.Request.Scheme}://{c.Request.Host}/billing/portal", BillingRedirectKind.Portal))));
    }
}
