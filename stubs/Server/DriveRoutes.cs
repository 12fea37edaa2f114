// Part of the stand-in for the LanroZa server (see Program.cs): the drive routes.
using LanroZa.Core.Crypto;
using LanroZa.Core.Models;
using LanroZa.Core.Uploads;
using static LanroZa.StandInServer.StandInServer;

namespace LanroZa.StandInServer;

/// <summary>Nodes, the change feed, upload sessions and download URLs.</summary>
internal static class DriveRoutes
{
    static readonly TimeSpan PartUrlLifetime = TimeSpan.FromHours(1);
    static readonly TimeSpan DownloadUrlLifetime = TimeSpan.FromMinutes(15);

    public static void Map(RouteGroupBuilder v1, StandInState s)
    {
        v1.MapGet("/sync/changes", (HttpContext c, long? since, int? limit) => s.Run(c, u =>
        {
            var from = since ?? 0;
            var take = Math.Clamp(limit ?? 500, 1, 1000);
            var items = u.Account.Nodes.Values.Select(e => e.Node).Where(n => n.Seq > from)
                .OrderBy(n => n.Seq).Take(take + 1).ToList();
            var more = items.Count > take;
            if (more) items.RemoveAt(take);
            return Json(new SyncChangesResponse(items, more ? items[^1].Seq : Math.Max(from, s.Seq), more));
        }));

        v1.MapGet("/nodes/{id}", (HttpContext c, string id) => s.Run(c, u =>
        {
            var node = Live(u.Account, id, trashed: true);
            var path = new List<DrivePathComponent>();
            for (var p = node.ParentId; p is not null && u.Account.Nodes.TryGetValue(p, out var parent); p = parent.Node.ParentId)
                path.Insert(0, new DrivePathComponent { Id = p, Name = parent.Node.Name, EncryptedName = parent.Node.EncryptedName });
            return Json(new DriveNodeWithPath
            {
                Id = node.Id, ParentId = node.ParentId, Type = node.Type, Name = node.Name, Encrypted = node.Encrypted,
                EncryptedName = node.EncryptedName, Size = node.Size, MimeType = node.MimeType, VersionId = node.VersionId,
                Sha256 = node.Sha256, Enc = node.Enc, Seq = node.Seq, CreatedAt = node.CreatedAt, UpdatedAt = node.UpdatedAt,
                TrashedAt = node.TrashedAt, Deleted = node.Deleted, Path = path,
            });
        }));
        v1.MapPost("/folders", async (HttpContext c) =>
        {
            var body = await Read<NodeBody>(c);
            return s.Run(c, u =>
            {
                var parent = Parent(u.Account, body.ParentId.Value);
                var (name, encrypted, key) = NameOf(body.Name, body.EncryptedName, body.NameHmac);
                Clash(u.Account, parent, key, except: null);
                var node = new DriveNode
                {
                    Id = StandInState.NewId(), ParentId = parent, Type = DriveNodeType.Folder, Name = name,
                    EncryptedName = encrypted, Encrypted = encrypted is not null, CreatedAt = DateTimeOffset.UtcNow,
                };
                return Json(s.Save(u.Account, new NodeEntry(node, key)));
            });
        });
        v1.MapPatch("/nodes/{id}", async (HttpContext c, string id) =>
        {
            var body = await Read<NodeBody>(c);
            return s.Run(c, u =>
            {
                var entry = u.Account.Nodes[Live(u.Account, id).Id];
                var node = entry.Node;
                var key = entry.NameKey;
                if (body.Name is not null || body.EncryptedName is not null)
                {
                    var (name, encrypted, newKey) = NameOf(body.Name, body.EncryptedName, body.NameHmac);
                    (node, key) = (node with { Name = name, EncryptedName = encrypted, Encrypted = encrypted is not null }, newKey);
                }
                if (body.ParentId.IsSet)
                {
                    var parent = Parent(u.Account, body.ParentId.Value);
                    // A folder can't move into itself or below itself.
                    for (var p = parent; p is not null; p = u.Account.Nodes[p].Node.ParentId)
                        if (p == id) throw Fail(400, DriveErrorCode.InvalidMove, "A folder can't move into itself.");
                    node = node with { ParentId = parent };
                }
                Clash(u.Account, node.ParentId, key, except: id);
                (entry.Node, entry.NameKey) = (node, key);
                return Json(s.Save(u.Account, entry));
            });
        });
        v1.MapPost("/nodes/{id}/trash", (HttpContext c, string id) => s.Run(c, u =>
        {
            var entry = u.Account.Nodes[Live(u.Account, id, trashed: true).Id];
            if (entry.Node.TrashedAt is null)
            {
                entry.Node = entry.Node with { TrashedAt = DateTimeOffset.UtcNow };
                s.Save(u.Account, entry);
            }
            return Results.NoContent();
        }));

        v1.MapPost("/uploads", async (HttpContext c) =>
        {
            var body = await Read<CreateUploadPayload>(c);
            return s.Run(c, u => CreateUpload(c, s, u.Account, body));
        });
        v1.MapPost("/uploads/{id}/parts", async (HttpContext c, string id) =>
        {
            var body = await Read<UploadPartsPayload>(c);
            if (body.PartNumbers.Count > 100) throw Fail(400, DriveErrorCode.ValidationError, "At most 100 parts per call.");
            return s.Run(c, u => Json(PartUrls(c, s, Upload(s, u.Account, id), body.PartNumbers)));
        });
        v1.MapPost("/uploads/{id}/renew", async (HttpContext c, string id, string? replaces) =>
        {
            var body = await Read<UploadPartsPayload>(c);
            return s.Run(c, u =>
            {
                var upload = Upload(s, u.Account, id);
                if (replaces is not null && replaces != id) Replace(s, u.Account, replaces, id);
                return Json(PartUrls(c, s, upload, body.PartNumbers));
            });
        });
        v1.MapPost("/uploads/{id}/complete", async (HttpContext c, string id) =>
        {
            var body = await Read<CompleteUploadPayload>(c);
            return s.Run(c, u => Complete(s, u.Account, Upload(s, u.Account, id), body));
        });
        v1.MapDelete("/uploads/{id}", (HttpContext c, string id) => s.Run(c, u =>
        {
            if (s.Uploads.TryGetValue(id, out var upload) && upload.Account == u.Account) s.Uploads.Remove(id);
            return Results.NoContent();
        }));

        v1.MapPost("/download-urls", async (HttpContext c) =>
        {
            var body = await Read<DownloadUrlsPayload>(c);
            if (body.Ids.Count > 100) throw Fail(400, DriveErrorCode.ValidationError, "At most 100 ids per call.");
            return s.Run(c, u =>
            {
                var expires = DateTimeOffset.UtcNow + DownloadUrlLifetime;
                var items = body.Ids.Distinct()
                    .Select(id => u.Account.Nodes.TryGetValue(id, out var e) ? e.Node : null)
                    .Where(n => n is { Deleted: false, VersionId: { } v } && s.Blobs.ContainsKey(v))
                    .Select(n => new DownloadUrl
                    {
                        Id = n!.Id, VersionId = n.VersionId!, ExpiresAt = expires,
                        Url = StorageUrl(c, s, $"storage/blobs/{n.VersionId}", expires),
                    }).ToList();
                return Json(new ItemsResponse<DownloadUrl>(items));
            });
        });
    }

    static IResult CreateUpload(HttpContext c, StandInState s, Account account, CreateUploadPayload p)
    {
        if (p.Size < 0) throw Fail(400, DriveErrorCode.ValidationError, "The size is negative.");
        if (p.NodeId is { } nodeId)
        {
            if (Live(account, nodeId).Type != DriveNodeType.File) throw Fail(400, DriveErrorCode.ValidationError, "Not a file.");
        }
        else
        {
            Parent(account, p.ParentId);
            NameOf(p.Name, p.EncryptedName, p.NameHmac);
        }
        var stored = p.Enc is not null ? ContentLayout.EncryptedSize(p.Size) : p.Size;
        if (s.Used(account) + stored > Billing.FreeStorageBytes)
            throw Fail(413, DriveErrorCode.QuotaExceeded, "The file doesn't fit in the storage left.");
        // The client's upload math: one part up to 32 MiB, else whole-MiB parts, counted in cipher chunks when
        // the content is encrypted.
        var mode = UploadMath.Mode(p.Size);
        var plainPart = mode == UploadMode.Single ? Math.Max(p.Size, 1) : UploadMath.PartSize(p.Size);
        var upload = new UploadEntry(account, p)
        {
            Mode = mode, StoredSize = stored,
            PartCount = mode == UploadMode.Single ? 1 : UploadMath.Parts(p.Size, plainPart).Count,
            PartSize = mode == UploadMode.Single ? stored : p.Enc is not null ? ContentLayout.CipherPartSize(plainPart) : plainPart,
        };
        s.Uploads[upload.Id] = upload;
        if (p.ReplacesUploadId is { } replaces) Replace(s, account, replaces, upload.Id);
        var urls = PartUrls(c, s, upload, [.. Enumerable.Range(1, Math.Min(upload.PartCount, 100))]);
        return Json(new UploadSession
        {
            UploadId = upload.Id, VersionId = upload.VersionId, Mode = mode, PartSize = upload.PartSize,
            PartCount = upload.PartCount, StoredSize = stored, Parts = urls.Parts, ExpiresAt = urls.ExpiresAt,
        });
    }

    /// <summary>A session that takes an abandoned one's place inherits its shares; the old one is dropped.</summary>
    static void Replace(StandInState s, Account account, string replaced, string by)
    {
        foreach (var share in account.Shares.Values.Where(x => x.UploadId == replaced && x.NodeId is null))
            share.UploadId = by;
        if (s.Uploads.TryGetValue(replaced, out var old) && old.Account == account) s.Uploads.Remove(replaced);
    }

    static UploadPartsResponse PartUrls(HttpContext c, StandInState s, UploadEntry upload, IReadOnlyList<int> numbers)
    {
        // Renewing a resumed session asks for all its parts at once, so the 100-part cap is the parts route's alone.
        if (numbers.Any(n => n < 1 || n > upload.PartCount))
            throw Fail(400, DriveErrorCode.ValidationError, "Part numbers are out of range.");
        var expires = DateTimeOffset.UtcNow + PartUrlLifetime;
        return new([.. numbers.Select(n => new UploadPartUrl(n, StorageUrl(c, s, $"storage/parts/{upload.Id}/{n}", expires)))], expires);
    }

    static IResult Complete(StandInState s, Account account, UploadEntry upload, CompleteUploadPayload body)
    {
        var p = upload.Payload;
        // Multipart needs every part with the ETag storage gave it; a single upload needs its one part.
        var complete = Enumerable.Range(1, upload.PartCount).All(n => upload.Parts.ContainsKey(n) &&
            (upload.Mode == UploadMode.Single || body.Parts?.Any(x => x.PartNumber == n && x.Etag == upload.Parts[n].ETag) == true));
        var content = complete ? upload.Parts.OrderBy(x => x.Key).SelectMany(x => x.Value.Body).ToArray() : [];
        if (!complete || content.LongLength != upload.StoredSize)
            throw Fail(400, DriveErrorCode.UploadIncomplete, $"Stored {content.Length} of {upload.StoredSize} bytes.");

        var conflict = false;
        NodeEntry entry;
        if (p.NodeId is { } nodeId && (p.BaseVersionId is null || p.BaseVersionId == Live(account, nodeId).VersionId))
            entry = account.Nodes[Live(account, nodeId).Id];
        else
        {
            // A new file, or a write based on a version that is no longer current: the latter becomes a
            // conflict copy next to the file under the client's conflict name.
            var parent = p.NodeId is { } replaced ? Live(account, replaced).ParentId : Parent(account, p.ParentId);
            conflict = p.NodeId is not null;
            IEnumerable<EncryptedName> fallbacks = conflict ? [.. p.ConflictName is { } cn ? [cn] : Array.Empty<EncryptedName>()]
                : p.OnConflict == UploadConflictStrategy.Fail ? [] : p.AltNames ?? [];
            // The client sends fallbacks for encrypted names only; a plain name gets them here, as a server that
            // reads it would make them.
            var plain = conflict ? Live(account, p.NodeId!).Name : p.Name;
            IEnumerable<string> plainFallbacks = plain is null ? []
                : conflict ? [UploadNames.ConflictCopyName(plain, DateTimeOffset.UtcNow)]
                : p.OnConflict == UploadConflictStrategy.Fail ? []
                : Enumerable.Range(1, UploadNames.MaximumAlternatives).Select(n => UploadNames.WithCopySuffix(plain, n));
            var names = (conflict ? [] : new[] { NameOf(p.Name, p.EncryptedName, p.NameHmac) })
                .Concat(fallbacks.Select(a => NameOf(null, a.Ciphertext, a.NameHmac)))
                .Concat(plainFallbacks.Select(n => NameOf(n, null, null)));
            var (name, encrypted, key) = names.FirstOrDefault(n => !Taken(account, parent, n.Key, null));
            if (key is null) throw Fail(409, DriveErrorCode.NameConflict, "The name is taken.");
            entry = new NodeEntry(new DriveNode
            {
                Id = StandInState.NewId(), ParentId = parent, Type = DriveNodeType.File, Name = name,
                EncryptedName = encrypted, Encrypted = encrypted is not null, CreatedAt = DateTimeOffset.UtcNow,
            }, key);
        }
        if (entry.Node.VersionId is { } previous) s.Blobs.Remove(previous);
        s.Blobs[upload.VersionId] = content;
        entry.Node = entry.Node with
        {
            VersionId = upload.VersionId, Size = p.Size, Enc = p.Enc, MimeType = p.MimeType, Sha256 = body.Sha256,
        };
        s.Uploads.Remove(upload.Id);
        foreach (var share in account.Shares.Values.Where(x => x.UploadId == upload.Id && x.NodeId is null))
            share.NodeId = entry.Node.Id;
        return Json(new CompleteUploadResponse { Node = s.Save(account, entry), Conflict = conflict });
    }

    static UploadEntry Upload(StandInState s, Account account, string id)
    {
        if (!s.Uploads.TryGetValue(id, out var upload) || upload.Account != account) throw NotFound("Upload");
        if (upload.ExpiresAt < DateTimeOffset.UtcNow) throw Fail(410, DriveErrorCode.UploadExpired, "The upload expired.");
        return upload;
    }

    /// <summary>A node that exists and isn't deleted (nor trashed, unless allowed); 404 otherwise.</summary>
    internal static DriveNode Live(Account account, string id, bool trashed = false) =>
        account.Nodes.TryGetValue(id, out var e) && !e.Node.Deleted && (trashed || e.Node.TrashedAt is null)
            ? e.Node : throw NotFound("Node");

    /// <summary>The parent for a create or move: null is the root, anything else must be a live folder.</summary>
    static string? Parent(Account account, string? id) =>
        id is null ? null : Live(account, id).Type == DriveNodeType.Folder ? id : throw Fail(400, DriveErrorCode.InvalidMove, "The parent is not a folder.");

    /// <summary>The name as stored and its comparison key: the folded plain name, or the HMAC of an encrypted one.</summary>
    static (string? Name, string? Encrypted, string Key) NameOf(string? name, string? encrypted, string? hmac) =>
        name is { Length: > 0 } ? (name, null, "p:" + Names.Fold(name))
        : encrypted is { Length: > 0 } && hmac is { Length: > 0 } ? (null, encrypted, Names.EncryptedNameKey(hmac))
        : throw Fail(400, DriveErrorCode.ValidationError, "A name is required.");

    static bool Taken(Account account, string? parent, string key, string? except) => account.Nodes.Values.Any(e =>
        e.Node.ParentId == parent && e.NameKey == key && e.Node.Id != except && !e.Node.Deleted && e.Node.TrashedAt is null);

    static void Clash(Account account, string? parent, string key, string? except)
    {
        if (Taken(account, parent, key, except)) throw Fail(409, DriveErrorCode.NameConflict, "The name is taken.");
    }
}
