// Part of the stand-in for the LanroZa server (see Program.cs): the key and pairing routes.
using System.Security.Cryptography;
using System.Text.Json;
using LanroZa.Core.Crypto;
using LanroZa.Core.Models;
using static LanroZa.StandInServer.StandInServer;

namespace LanroZa.StandInServer;

/// <summary>The key bundle, device keys, owner-proof checks, reset by e-mailed code, and device pairing.</summary>
internal static class KeyRoutes
{
    /// <summary>The header carrying base64url(owner proof) on the calls that need it.</summary>
    public const string OwnerProofHeader = "X-Owner-Proof";

    static readonly TimeSpan PairingLifetime = TimeSpan.FromMinutes(10);

    public static void Map(RouteGroupBuilder v1, StandInState s, ILogger log)
    {
        v1.MapGet("/keys", (HttpContext c) => s.Run(c, u => Json(u.Account.Bundle ?? throw NotFound("Key bundle"))));
        // The client names itself by its own id; the answer carries the server's id for it.
        v1.MapGet("/keys/device/{id}", (HttpContext c, string id) => s.Run(c, u =>
        {
            var device = u.Account.Devices.Values.FirstOrDefault(d => d.Id == id || d.ClientId == id) ?? throw NotFound("Device");
            return Json(u.Account.DeviceKeys.GetValueOrDefault(device.Id) ?? new DeviceKeys { DeviceId = device.Id });
        }));
        v1.MapPost("/keys/setup", async (HttpContext c) =>
        {
            var body = await Read<KeySetupPayload>(c);
            return s.Run(c, u =>
            {
                if (u.Account.Bundle is not null) throw Fail(409, DriveErrorCode.KeysExist, "The account already has keys.");
                u.Account.Bundle = new KeyBundle
                {
                    State = KeyState.Enabled, RecoveryWrap = body.RecoveryWrap, OwnerProofHash = body.OwnerProofHash,
                    DropPublicKey = body.DropPublicKey, DropPrivateWrap = body.DropPrivateWrap,
                };
                // The setup carries no device id: the grant is for the device the session belongs to.
                u.Account.DeviceKeys[u.DeviceId] = new DeviceKeys
                {
                    DeviceId = u.DeviceId, PublicKey = body.DevicePublicKey, Grant = body.DeviceGrant,
                };
                return Json(u.Account.Bundle);
            });
        });
        v1.MapPut("/keys/device", async (HttpContext c) =>
        {
            var body = await Read<PutDeviceKeysPayload>(c);
            return s.Run(c, u =>
            {
                Prove(c, u.Account);
                var keys = new DeviceKeys { DeviceId = u.DeviceId, PublicKey = body.PublicKey, Grant = body.Grant };
                return Json(u.Account.DeviceKeys[u.DeviceId] = keys);
            });
        });
        v1.MapPut("/keys/recovery", async (HttpContext c) =>
        {
            var body = await Read<PutRecoveryPayload>(c);
            return s.Run(c, u =>
            {
                u.Account.Bundle = Prove(c, u.Account) with { RecoveryWrap = body.RecoveryWrap };
                return Results.NoContent();
            });
        });
        v1.MapPost("/keys/disable", (HttpContext c) => s.Run(c, u =>
        {
            u.Account.Bundle = Prove(c, u.Account) with { State = KeyState.Disabling };
            return Json(new DisableKeysResponse(WireEnumConverter<KeyState>.ToWire(KeyState.Disabling)!));
        }));
        v1.MapPost("/keys/reset-code", (HttpContext c) => s.Run(c, u =>
        {
            var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
            var expires = DateTimeOffset.UtcNow.AddMinutes(15);
            u.Account.ResetCode = (code, expires);
            s.LastResetCode = code;
            // The real server e-mails this code; the stand-in logs it instead.
            log.LogInformation("Key reset code for {Email}: {Code}", u.Account.User.Email, code);
            return Json(new ResetCodeResponse(expires));
        }));
        v1.MapPost("/keys/reset", async (HttpContext c) =>
        {
            var body = await Read<KeyResetPayload>(c);
            return s.Run(c, u =>
            {
                if (u.Account.ResetCode is not { } sent || sent.Code != body.EmailCode || sent.ExpiresAt < DateTimeOffset.UtcNow)
                    throw Fail(400, DriveErrorCode.InvalidCode, "The code is wrong or expired.");
                u.Account.ResetCode = null;
                u.Account.Bundle = null;
                u.Account.DeviceKeys.Clear();
                u.Account.Pairings.Clear();
                return Results.NoContent();
            });
        });

        v1.MapPost("/pairings", async (HttpContext c) =>
        {
            var body = await Read<CreatePairingPayload>(c);
            return s.Run(c, u =>
            {
                if (u.Account.Bundle is null) throw Fail(409, DriveErrorCode.E2ENotEnabled, "The account has no keys.");
                u.Account.Devices.TryGetValue(u.DeviceId, out var device);
                var now = DateTimeOffset.UtcNow;
                var pairing = new PairingRequest
                {
                    Id = StandInState.NewId(), DeviceId = u.DeviceId, DeviceName = device?.Name, DevicePlatform = device?.Platform,
                    DevicePublicKey = body.DevicePublicKey, Commitment = body.Commitment, Status = PairingStatus.Pending,
                    ExpiresAt = now + PairingLifetime, CreatedAt = now,
                };
                Store(u, pairing);
                return Json(new CreatePairingResponse(pairing.Id, pairing.ExpiresAt));
            });
        });
        v1.MapGet("/pairings", (HttpContext c) => s.Run(c, u => Json(new ItemsResponse<PairingRequest>(
            [.. u.Account.Pairings.Keys.ToList().Select(id => Current(u.Account, id)).Where(Open)]))));
        v1.MapGet("/pairings/{id}", (HttpContext c, string id) => s.Run(c, u => Json(Current(u.Account, id))));
        v1.MapPost("/pairings/{id}/respond", async (HttpContext c, string id) =>
        {
            var body = await Read<RespondPairingPayload>(c);
            return s.Run(c, u =>
            {
                var pairing = Expect(u.Account, id, PairingStatus.Pending);
                if (pairing.DeviceId == u.DeviceId) throw Fail(409, DriveErrorCode.PairingState, "A device can't approve itself.");
                return Json(Store(u, pairing with
                {
                    Status = PairingStatus.Responded, ApproverPublicKey = body.ApproverPublicKey, ApproverDeviceId = u.DeviceId,
                }));
            });
        });
        v1.MapPost("/pairings/{id}/reveal", async (HttpContext c, string id) =>
        {
            var body = await Read<RevealPairingPayload>(c);
            return s.Run(c, u =>
            {
                var pairing = Expect(u.Account, id, PairingStatus.Responded);
                if (pairing.DeviceId != u.DeviceId) throw Fail(409, DriveErrorCode.PairingState, "Only the requesting device reveals.");
                try
                {
                    Pairing.VerifyCommitment(Base64Url.Decode(pairing.Commitment), Base64Url.Decode(pairing.DevicePublicKey),
                        Base64Url.Decode(body.Nonce));
                }
                catch (Exception e) when (e is E2ECryptoException or FormatException)
                {
                    throw Fail(409, DriveErrorCode.CommitmentMismatch, "The nonce doesn't match the commitment.");
                }
                return Json(Store(u, pairing with { Status = PairingStatus.Revealed, Nonce = body.Nonce }));
            });
        });
        v1.MapPost("/pairings/{id}/approve", async (HttpContext c, string id) =>
        {
            var body = await Read<ApprovePairingPayload>(c);
            return s.Run(c, u =>
            {
                var bundle = Prove(c, u.Account);
                var pairing = Expect(u.Account, id, PairingStatus.Revealed);
                if (pairing.ApproverDeviceId != u.DeviceId) throw Fail(409, DriveErrorCode.PairingState, "Another device answered.");
                var grant = new DeviceGrantPayload { ApproverPublicKey = pairing.ApproverPublicKey!, Wrap = body.Wrap, KeyVersion = bundle.KeyVersion };
                // The requester's later device-keys read must find its key and grant.
                u.Account.DeviceKeys[pairing.DeviceId] = new DeviceKeys
                {
                    DeviceId = pairing.DeviceId, PublicKey = pairing.DevicePublicKey, Grant = grant,
                };
                return Json(Store(u, pairing with { Status = PairingStatus.Approved, Grant = grant }));
            });
        });
        v1.MapPost("/pairings/{id}/deny", (HttpContext c, string id) => s.Run(c, u =>
        {
            var pairing = Current(u.Account, id);
            if (!Open(pairing)) throw Fail(409, DriveErrorCode.PairingState, "The pairing is closed.");
            Store(u, pairing with { Status = PairingStatus.Denied });
            return Results.NoContent();
        }));
    }

    /// <summary>The bundle, once the owner-proof header hashes to its proof hash; 403 INVALID_KEY_PROOF otherwise.</summary>
    static KeyBundle Prove(HttpContext c, Account account)
    {
        var bundle = account.Bundle ?? throw Fail(409, DriveErrorCode.E2ENotEnabled, "The account has no keys.");
        var header = c.Request.Headers[OwnerProofHeader].ToString();
        if (!Base64Url.TryDecode(header, out var proof) || Base64Url.Encode(SHA256.HashData(proof)) != bundle.OwnerProofHash)
            throw Fail(403, DriveErrorCode.InvalidKeyProof, "The owner proof doesn't match the account's keys.");
        return bundle;
    }

    static bool Open(PairingRequest p) => p.Status is PairingStatus.Pending or PairingStatus.Responded or PairingStatus.Revealed;

    /// <summary>The pairing as it stands now; an open one past its expiry has expired.</summary>
    static PairingRequest Current(Account account, string id)
    {
        if (!account.Pairings.TryGetValue(id, out var pairing)) throw NotFound("Pairing");
        if (Open(pairing) && pairing.ExpiresAt < DateTimeOffset.UtcNow)
            account.Pairings[id] = pairing = pairing with { Status = PairingStatus.Expired };
        return pairing;
    }

    static PairingRequest Expect(Account account, string id, PairingStatus status)
    {
        var pairing = Current(account, id);
        if (pairing.Status == PairingStatus.Expired) throw Fail(410, DriveErrorCode.PairingExpired, "The pairing expired.");
        return pairing.Status == status ? pairing : throw Fail(409, DriveErrorCode.PairingState, $"The pairing is {pairing.Status}.");
    }

    /// <summary>Stores a pairing's new state and tells the account's other devices.</summary>
    static PairingRequest Store(Session u, PairingRequest pairing)
    {
        u.Account.Pairings[pairing.Id] = pairing;
        u.Account.Publish("pairing", JsonSerializer.Serialize(new PairingEvent(pairing.Id, pairing.Status), LanroZaJson.Default.PairingEvent), u.DeviceId);
        return pairing;
    }
}
