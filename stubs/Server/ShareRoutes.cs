// Part of the stand-in for the LanroZa server (see Program.cs): the share routes.
using LanroZa.Core.Models;
using static LanroZa.StandInServer.StandInServer;

namespace LanroZa.StandInServer;

/// <summary>Public shares: create, seal, payload and items under the generation check, the pending queue and e-mail.</summary>
internal static class ShareRoutes
{
    public static void Map(RouteGroupBuilder v1, StandInState s, ILogger log)
    {
        v1.MapGet("/shares", (HttpContext c) => s.Run(c, u =>
            Json(new ShareList([.. u.Account.Shares.Values.Select(x => Wire(s, u.Account, x))]))));
        v1.MapPost("/shares", async (HttpContext c) =>
        {
            var body = await Read<CreateSharePayload>(c);
            return s.Run(c, u =>
            {
                var a = u.Account;
                ShareEntry? share;
                if (body.UploadId is { } uploadId)
                {
                    // Idempotent: the upload's share, even once the upload has become a node.
                    share = a.Shares.Values.FirstOrDefault(x => x.UploadId == uploadId);
                    if (share is null && !(s.Uploads.TryGetValue(uploadId, out var upload) && upload.Account == a))
                        throw NotFound("Upload");
                    share ??= new ShareEntry(null, uploadId, DriveNodeType.File);
                }
                else
                {
                    var node = DriveRoutes.Live(a, body.NodeId ?? throw Fail(400, DriveErrorCode.ValidationError, "nodeId or uploadId is required."));
                    share = a.Shares.Values.FirstOrDefault(x => x.NodeId == node.Id && Wire(s, a, x).Status != ShareStatus.Expired)
                        ?? new ShareEntry(node.Id, null, node.Type) { ExpiresAt = body.ExpiresAt };
                }
                a.Shares[share.Id] = share;
                return Json(Wire(s, a, share));
            });
        });
        v1.MapGet("/nodes/{id}/share", (HttpContext c, string id) => s.Run(c, u =>
            // The share create hands out: an expired one only when the node has no other.
            u.Account.Shares.Values.Where(x => x.NodeId == id).OrderBy(x => Wire(s, u.Account, x).Status == ShareStatus.Expired)
                .FirstOrDefault() is { } share ? Json(Wire(s, u.Account, share)) : throw NotFound("Share")));
        v1.MapPatch("/shares/{id}", async (HttpContext c, string id) =>
        {
            var body = await Read<UpdateSharePayload>(c);
            return s.Run(c, u =>
            {
                var share = Find(u.Account, id);
                (share.ExpiresAt, share.UpdatedAt) = (body.ExpiresAt, DateTimeOffset.UtcNow);
                return Json(Wire(s, u.Account, share));
            });
        });
        v1.MapDelete("/shares/{id}", (HttpContext c, string id) => s.Run(c, u =>
            u.Account.Shares.Remove(id) ? Results.NoContent() : throw NotFound("Share")));

        v1.MapPost("/shares/{id}/seal", async (HttpContext c, string id) =>
        {
            var body = await Read<SealSharePayload>(c);
            return s.Run(c, u =>
            {
                var share = Current(u.Account, id, body.Generation);
                // A new seal means a new share key: items sealed under the old one are void.
                share.Items.Clear();
                share.Seal = body with { Items = null };
                (share.Payload, share.PayloadVersionId) = (body.Payload, body.VersionId);
                share.Sealed = true;
                share.Generation++;
                share.UpdatedAt = DateTimeOffset.UtcNow;
                Accept(u.Account, share, body.Items ?? []);
                return Json(Wire(s, u.Account, share));
            });
        });
        v1.MapPut("/shares/{id}/payload", async (HttpContext c, string id) =>
        {
            var body = await Read<PutSharePayloadPayload>(c);
            return s.Run(c, u =>
            {
                var share = Current(u.Account, id, body.Generation);
                (share.Payload, share.PayloadVersionId, share.UpdatedAt) = (body.Payload, body.VersionId, DateTimeOffset.UtcNow);
                return Results.NoContent();
            });
        });
        v1.MapPost("/shares/{id}/items", async (HttpContext c, string id) =>
        {
            var body = await Read<PutShareItemsPayload>(c);
            if (body.Items.Count > ShareLimits.MaxItems) throw Fail(400, DriveErrorCode.ValidationError, "Too many items.");
            return s.Run(c, u => Json(new PutShareItemsResponse(Accept(u.Account, Current(u.Account, id, body.Generation), body.Items))));
        });
        v1.MapGet("/shares/pending", (HttpContext c) => s.Run(c, u =>
        {
            var a = u.Account;
            var pending = new List<SharePendingShare>();
            foreach (var share in a.Shares.Values.Where(x => x.Sealed && x.NodeId is not null && Wire(s, a, x).Status == ShareStatus.Active))
            {
                var root = a.Nodes[share.NodeId!].Node;
                var nodes = Descendants(a, root.Id)
                    .Where(n => !share.Items.TryGetValue(n.Id, out var item) || (n.Type == DriveNodeType.File && item.VersionId != n.VersionId))
                    .Take(ShareLimits.MaxItems)
                    .Select(n => new SharePendingNode
                    {
                        Id = n.Id, ParentId = n.ParentId!, Type = n.Type, Name = n.Name, Encrypted = n.Encrypted,
                        EncryptedName = n.EncryptedName, VersionId = n.VersionId, WrappedKey = n.Enc?.WrappedKey,
                    }).ToList();
                var stale = root.Type == DriveNodeType.File && share.PayloadVersionId != root.VersionId;
                if (nodes.Count > 0 || stale)
                    pending.Add(new SharePendingShare { Id = share.Id, Generation = share.Generation, PayloadStale = stale, Nodes = nodes });
            }
            return Json(new SharePendingResponse(pending));
        }));
        v1.MapPost("/shares/{id}/share-email", async (HttpContext c, string id) =>
        {
            var body = await Read<ShareEmailPayload>(c);
            return s.Run(c, u =>
            {
                Find(u.Account, id);
                if (body.Recipients.Count is 0 or > ShareLimits.EmailMaxRecipients || body.Message?.Length > ShareLimits.EmailMessageMax)
                    throw Fail(400, DriveErrorCode.ValidationError, "Too many recipients or too long a message.");
                var today = DateTimeOffset.UtcNow.Date;
                var remaining = ShareLimits.EmailDailyLimit - u.Account.Emails.Where(e => e.At.UtcDateTime.Date == today).Sum(e => e.Count);
                if (body.Recipients.Count > remaining)
                    throw new StandInError(429, DriveErrorCode.ShareEmailLimit, "Today's share e-mails are used up.", remaining);
                // Recorded, not sent.
                u.Account.Emails.Add((DateTimeOffset.UtcNow, body.Recipients.Count));
                log.LogInformation("Share e-mail for {Share} to {Recipients}: {Link}", id, string.Join(", ", body.Recipients), body.Link);
                return Json(new ShareEmailResponse(body.Recipients.Count, remaining - body.Recipients.Count));
            });
        });
    }

    static ShareEntry Find(Account account, string id) =>
        account.Shares.TryGetValue(id, out var share) ? share : throw NotFound("Share");

    /// <summary>The share, if the writer saw its current generation; 409 SHARE_CHANGED otherwise.</summary>
    static ShareEntry Current(Account account, string id, int generation)
    {
        var share = Find(account, id);
        return share.Generation == generation ? share
            : throw Fail(409, DriveErrorCode.ShareChanged, $"The share is at generation {share.Generation}.");
    }

    /// <summary>Stores the items for live nodes under the share at their current version; returns the rejected node ids.</summary>
    static List<string> Accept(Account account, ShareEntry share, IReadOnlyList<ShareItemSeal> items)
    {
        var inside = share.NodeId is { } root ? Descendants(account, root).ToDictionary(n => n.Id) : [];
        var rejected = new List<string>();
        foreach (var item in items)
        {
            if (inside.TryGetValue(item.NodeId, out var node) && (node.Type == DriveNodeType.Folder || item.VersionId == node.VersionId))
                share.Items[item.NodeId] = item;
            else
                rejected.Add(item.NodeId);
        }
        return rejected;
    }

    /// <summary>Live nodes below a folder, trashed subtrees left out.</summary>
    static IEnumerable<DriveNode> Descendants(Account account, string id)
    {
        foreach (var child in account.Nodes.Values.Select(e => e.Node).Where(n => n.ParentId == id && !n.Deleted && n.TrashedAt is null).ToList())
        {
            yield return child;
            foreach (var below in Descendants(account, child.Id)) yield return below;
        }
    }

    static Share Wire(StandInState s, Account account, ShareEntry share)
    {
        var node = share.NodeId is { } id && account.Nodes.TryGetValue(id, out var e) ? e.Node : null;
        var upload = share.UploadId is { } u && s.Uploads.TryGetValue(u, out var x) ? x.Payload : null;
        var status = !share.Sealed ? ShareStatus.Pending
            : share.NodeId is not null && node is not { Deleted: false, TrashedAt: null } ? ShareStatus.Unavailable
            : share.ExpiresAt < DateTimeOffset.UtcNow ? ShareStatus.Expired : ShareStatus.Active;
        return new Share
        {
            Id = share.Id, NodeId = share.NodeId, UploadId = share.UploadId, Kind = share.Kind, Status = status,
            Node = new ShareNodeSummary
            {
                Name = node?.Name ?? upload?.Name!, Encrypted = (node?.EncryptedName ?? upload?.EncryptedName) is not null,
                EncryptedName = node?.EncryptedName ?? upload?.EncryptedName, Size = node?.Size ?? upload?.Size ?? 0,
                Trashed = node?.TrashedAt is not null,
            },
            PasswordProtected = share.Seal?.PasswordProtected ?? false, ExpiresAt = share.ExpiresAt, Generation = share.Generation,
            OwnerWrap = share.Seal?.OwnerWrap, KeyWrap = share.Seal?.KeyWrap, OwnerSecret = share.Seal?.OwnerSecret,
            OwnerShareKey = share.Seal?.OwnerShareKey, CreatedAt = share.CreatedAt, UpdatedAt = share.UpdatedAt,
        };
    }
}
