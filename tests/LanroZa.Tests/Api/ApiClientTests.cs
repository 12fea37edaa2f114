/*
 * Tests ApiClient against an in-process HttpMessageHandler whose reply to every request, the token
 * refresh included, comes from a function each test supplies. Client builds every ApiClient the
 * same way, over an InMemoryTokenStore and that handler, so each test fully decides what the
 * client sees. The tests check four behaviours: concurrent 401s share a single refresh and then
 * retry, a rejected refresh clears the tokens but keeps the device id, an error body maps onto
 * ApiException fields, and a 404 gives null only on some calls.
 */
namespace LanroZa.Tests.Api;

using System.Net;
using System.Text;
using LanroZa.Core;
using LanroZa.Core.Api;
using LanroZa.Core.Auth;
using LanroZa.Core.Models;
using Xunit;

public class ApiClientTests
{
    private const string UserJson = """{"id":"u1","email":"a@example.com","emailVerified":true}""";

    /// <summary>Answers each request through the test's own function, as the server would.</summary>
    private sealed class Server(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The cancellation token is ignored; every request goes straight to the test's function.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            answer(request);
    }

    /// <summary>
    /// With no JSON the reply has no content at all, as for the bare 401 in the concurrency test.
    /// </summary>
    private static HttpResponseMessage Reply(HttpStatusCode status, string? json = null) => new(status)
    {
        Content = json is null ? null : new StringContent(json, Encoding.UTF8, "application/json"),
    };

    /// <summary>
    /// The API base ends in /api, which is why the recorded paths in the last test start with
    /// /api/v1.
    /// </summary>
    private static ApiClient Client(ITokenStore tokens, Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) =>
        new(LanroZaEnvironment.From("http://127.0.0.1:9/api", "http://127.0.0.1:9"), tokens, new HttpClient(new Server(answer)));

    [Fact]
    public async Task ConcurrentUnauthorizedCallsShareOneRefreshThenRetry()
    {
        // The store starts with access token "old", refresh token "r1" and device id "device".
        var tokens = new InMemoryTokenStore(new AuthTokens("old", "r1"), "device");
        int refreshes = 0, stale = 0;
        var bothRejected = new TaskCompletionSource();
        using var api = Client(tokens, async request =>
        {
            // The refresh call is counted and must carry r1; it hands back the new pair "new" and
            // "r2".
            if (request.RequestUri!.AbsolutePath.EndsWith("/v1/auth/refresh"))
            {
                Interlocked.Increment(ref refreshes);
                Assert.Contains("\"refreshToken\":\"r1\"", await request.Content!.ReadAsStringAsync());
                return Reply(HttpStatusCode.OK, """{"accessToken":"new","refreshToken":"r2","expiresIn":3600}""");
            }
            // Only a request carrying the refreshed access token succeeds, so a success proves the
            // call was retried.
            if (request.Headers.Authorization?.Parameter == "new") return Reply(HttpStatusCode.OK, UserJson);
            // Both calls are turned away before either refreshes, so the second must reuse the first's refresh.
            if (Interlocked.Increment(ref stale) == 2) bothRejected.SetResult();
            // If the second stale call never arrives, WaitAsync throws after 30 seconds, so the
            // test fails instead of hanging.
            await bothRejected.Task.WaitAsync(TimeSpan.FromSeconds(30));
            return Reply(HttpStatusCode.Unauthorized);
        });

        var users = await Task.WhenAll(api.MeAsync(), api.MeAsync());

        Assert.All(users, user => Assert.Equal("u1", user.Id));
        // Two rejected calls but one refresh, and the store keeps the rotated refresh token r2.
        Assert.Equal(1, refreshes);
        Assert.Equal("r2", tokens.Load()?.RefreshToken);
    }

    [Fact]
    public async Task RejectedRefreshClearsTheTokensAndSignsOut()
    {
        var tokens = new InMemoryTokenStore(new AuthTokens("old", "r1"), "device");
        // Every request gets 401, the refresh call included, so the refresh itself is rejected.
        using var api = Client(tokens, _ => Task.FromResult(Reply(HttpStatusCode.Unauthorized, """{"code":"UNAUTHORIZED"}""")));

        await Assert.ThrowsAsync<NotSignedInException>(() => api.MeAsync());

        // The tokens are gone but the device id survives the sign-out.
        Assert.Null(tokens.Load());
        Assert.Equal("device", tokens.LoadDeviceId());
        // Without tokens nothing is sent at all.
        await Assert.ThrowsAsync<NotSignedInException>(() => api.StorageUsageAsync());
    }

    [Fact]
    public async Task ErrorBodyBecomesApiException()
    {
        var tokens = new InMemoryTokenStore(new AuthTokens("a", "r"), "device");
        using var api = Client(tokens, _ =>
        {
            // The status, the body's code, message and remainingToday, and the Retry-After header
            // of 7 seconds should each land on the exception.
            var reply = Reply((HttpStatusCode)429, """{"code":"SHARE_EMAIL_LIMIT","message":"No more today","remainingToday":0}""");
            reply.Headers.RetryAfter = new(TimeSpan.FromSeconds(7));
            return Task.FromResult(reply);
        });

        var error = await Assert.ThrowsAsync<ApiException>(() => api.EmailShareAsync("s1",
            new ShareEmailPayload { Recipients = ["b@example.com"], Link = "http://127.0.0.1:9/s/s1", Name = "a.txt" }));

        Assert.Equal(429, error.Status);
        Assert.Equal(DriveErrorCode.ShareEmailLimit, error.Code);
        Assert.Equal("No more today", error.Message);
        Assert.Equal(TimeSpan.FromSeconds(7), error.RetryAfter);
        Assert.Equal(0, error.RemainingToday);
        // A 429 counts as a refusal worth retrying, not as a connectivity failure.
        Assert.True(ApiErrors.IsRetryableRefusal(error));
        Assert.False(ApiErrors.IsConnectivity(error));
    }

    [Fact]
    public async Task NotFoundIsNullOnlyWhereAbsenceIsAnAnswer()
    {
        var tokens = new InMemoryTokenStore(new AuthTokens("a", "r"), "device");
        var paths = new List<string>();
        using var api = Client(tokens, request =>
        {
            paths.Add(request.RequestUri!.AbsolutePath);
            // Every request gets 404, whatever its path.
            return Task.FromResult(Reply(HttpStatusCode.NotFound, """{"code":"NOT_FOUND"}"""));
        });

        // The key bundle and a node's share come back as null, while the node lookup throws.
        Assert.Null(await api.KeyBundleAsync());
        Assert.Null(await api.ShareForNodeAsync("n1"));
        var error = await Assert.ThrowsAsync<ApiException>(() => api.NodeAsync("n1"));

        Assert.True(error.IsNotFound);
        Assert.Equal(DriveErrorCode.NotFound, error.Code);
        // One path per call, in call order, shows that none of the 404s was retried.
        Assert.Equal(["/api/v1/keys", "/api/v1/nodes/n1/share", "/api/v1/nodes/n1"], paths);
    }
}
