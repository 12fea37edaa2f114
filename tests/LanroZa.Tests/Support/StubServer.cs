namespace LanroZa.Tests.Support;

using System.Net;
using LanroZa.Core;
using LanroZa.Core.Api;
using LanroZa.Core.Auth;
using LanroZa.Core.Models;
using LanroZa.StandInServer;
using Microsoft.AspNetCore.Builder;

/// <summary>
/// The stand-in server (stubs/Server), started in-process on 127.0.0.1 with a free port. Its API URL is its web
/// URL + <c>api/</c>.
/// </summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app, StandInState state, Uri webUrl)
    {
        _app = app;
        State = state;
        WebUrl = webUrl;
    }

    public Uri WebUrl { get; }

    public Uri ApiUrl => new(WebUrl, StandInServer.ApiPath);

    public LanroZaEnvironment Environment => new(ApiUrl, WebUrl);

    /// <summary>The server's state, e.g. <see cref="StandInState.LastResetCode"/>.</summary>
    public StandInState State { get; }

    /// <summary>Starts a server whose sign-in page signs in <see cref="StandInState.DefaultEmail"/>.</summary>
    public static async Task<StubServer> StartAsync()
    {
        var state = new StandInState();
        var app = StandInServer.Build(
            ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--hostBuilder:reloadConfigOnChange=false"], state);
        await app.StartAsync();
        return new(app, state, new Uri(app.Urls.First().TrimEnd('/') + "/"));
    }

    /// <summary>A client pointed at this server, with its own in-memory token store.</summary>
    public ApiClient Client() => new(Environment, new InMemoryTokenStore());

    /// <summary>
    /// Signs the client in as the app does: the authorize page in place of the browser, its redirect as the
    /// callback, then <see cref="DesktopAuth.CompleteAsync"/>.
    /// </summary>
    public async Task<AuthResponse> SignInAsync(ApiClient api, string deviceName = "Test PC")
    {
        var auth = DesktopAuth.Start(api.Environment, deviceName);
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await browser.GetAsync(auth.AuthorizeUrl);
        if (response.StatusCode != HttpStatusCode.Redirect || response.Headers.Location is not { } callback)
            throw new InvalidOperationException($"The sign-in page answered {(int)response.StatusCode}.");
        return await auth.CompleteAsync(callback, api, "test");
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
