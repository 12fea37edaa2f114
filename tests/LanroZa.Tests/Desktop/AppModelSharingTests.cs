/*
 * Exercises ShareController, which takes AppModel and a share target from the host and loads,
 * copies, limits, password-protects, emails and revokes a link. Each test starts a session, adds a
 * file, asks Host for the target by its path and calls LoadAsync before anything else on the
 * sheet, closing it at the end. What the controller sent is checked by reading the server's shares
 * back through Model.Api.
 */
using LanroZa.Core.Api;
using LanroZa.Desktop;

namespace LanroZa.Tests.Desktop;

/// <summary>Share links made through the Share sheet's controller, as the Share window drives it.</summary>
public sealed class AppModelSharingTests
{
    [Fact]
    public async Task ALink_IsCreatedAndCopied_GivenAnExpiry_AndDeleted()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        await app.AddFileAsync("report.txt");
        var target = (await app.Model.Host!.ShareTargetAsync(Path.Combine(app.Model.SyncRootPath, "report.txt")))!;
        var sheet = new ShareController(app.Model, target);

        await sheet.LoadAsync();

        Assert.Equal(SharePhase.Ready, sheet.Phase);
        // The link is the web address plus s/{share id}# followed by more text, so only the part
        // up to and including # is compared.
        Assert.StartsWith(new Uri(app.Server.WebUrl, $"s/{sheet.Share!.Id}#").AbsoluteUri, sheet.Link!.AbsoluteUri);
        sheet.CopyLink();
        Assert.Equal(sheet.Link.AbsoluteUri, Assert.Single(app.Shell.Copied));
        Assert.Contains(app.Model.RecentActivity, a => a.Kind == ActivityKind.LinkCopied && a.Name == "report.txt");

        // A whole-day UTC expiry seven days ahead, which must come back unchanged on the server's
        // share for the node.
        var expiry = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(7), TimeSpan.Zero);
        await sheet.SetExpiryAsync(expiry);
        Assert.Null(sheet.Error);
        Assert.Equal(expiry, (await app.Model.Api.ShareForNodeAsync(target.NodeId!))?.ExpiresAt);

        await sheet.RevokeAsync();
        Assert.Equal(SharePhase.Revoked, sheet.Phase);
        Assert.Empty(await app.Model.Api.SharesAsync());
        sheet.Close();
    }

    [Fact]
    public async Task ALink_IsReused_KeepsItsAddressUnderAPassword_AndIsEmailedUpToTheDailyLimit()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        await app.AddFileAsync("plan.txt");
        var target = (await app.Model.Host!.ShareTargetAsync(Path.Combine(app.Model.SyncRootPath, "plan.txt")))!;
        var sheet = new ShareController(app.Model, target);
        await sheet.LoadAsync();
        // A second sheet on the same target gets the same link, so loading reuses the existing
        // share rather than making another.
        var again = new ShareController(app.Model, target);
        await again.LoadAsync();
        Assert.Equal(sheet.Link, again.Link);

        await sheet.SetPasswordAsync("correct horse");

        Assert.Null(sheet.Error);
        Assert.True(sheet.Share!.PasswordProtected);
        // Setting a password keeps the link's address unchanged.
        Assert.Equal(again.Link, sheet.Link);
        var ten = Enumerable.Range(1, 10).Select(i => $"friend{i}@example.test").ToList();
        // The returned 40 is what remains of a 50-a-day allowance after these ten. Four more sends
        // of ten spend the other 40, so one further address goes over the limit.
        Assert.Equal(40, await sheet.SendEmailAsync(ten, null));
        for (var i = 0; i < 4; i++) await sheet.SendEmailAsync(ten, "Have a look");
        var refused = await Assert.ThrowsAsync<ApiException>(() => sheet.SendEmailAsync(["late@example.test"], null));
        // ShareErrorMessage turns the server's refusal into the sentence the sheet shows.
        Assert.Equal("You can send at most 50 share emails a day. Try again tomorrow.", AppModel.ShareErrorMessage(refused));
        sheet.Close();
        again.Close();
    }

    [Fact]
    public async Task AFileStillUploading_HasItsLinkAtOnce_AndTheSheetMovesOntoTheNode()
    {
        await using var app = await DesktopApp.LaunchAsync();
        await app.StartAsync();
        app.Model.UploadLimitBytesPerSecond = 100_000;
        // The first file leaves six seconds of the allowance owed, which the next one waits out.
        await app.AddFileAsync("big.bin", 600_000);
        var path = Path.Combine(app.Model.SyncRootPath, "later.txt");
        await File.WriteAllTextAsync(path, "on its way");
        var target = (await app.Model.Host!.ShareTargetAsync(path))!;
        // A file still waiting to upload has no node id yet, only its path.
        Assert.Null(target.NodeId);
        var sheet = new ShareController(app.Model, target);

        await sheet.LoadAsync();

        Assert.Equal(SharePhase.Ready, sheet.Phase);
        Assert.True(sheet.IsUploading);
        // The share is made against the upload session, named by UploadId, with no node, and still
        // yields a link at once.
        Assert.Null(sheet.Share!.NodeId);
        Assert.NotNull(sheet.Link);
        // Storage drops the session before the file is sent: the next session takes the link over.
        lock (app.Server.State.Gate) app.Server.State.Uploads.Remove(sheet.Share.UploadId!);
        // Until polls until the sheet learns its node id, which must then match the node the host
        // maps the path to.
        await DesktopApp.Until(() => sheet.NodeId is not null, "the sheet on the uploaded node");
        Assert.Equal(app.Model.Host.NodeIdForPath(path), sheet.NodeId);
        sheet.Close();
    }
}
