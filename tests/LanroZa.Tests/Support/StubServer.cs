namespace LanroZa.Tests.Support;

using System.Net;
using LanroZa.Core;
using LanroZa.Core.Api;
using LanroZa.Core.Auth;
using LanroZa.Core.Models;
using LanroZa.StandInServer;
using Microsoft.AspNetCore.Builder;

/// <summary>
/// The stand-in server (stubs/Server), started in-process on 127.0.0.1 with a free port. Its web URL is the base
/// URL and its API URL the base URL + <c>api/</c>.
/// </summary>
public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StubServer(WebApplication app, StandInState state, Uri baseUrl)
    {
        _app = app;
        State = state;
        BaseUrl = baseUrl;
    }

    public Uri BaseUrl { get; }

    public Uri WebUrl => BaseUrl;

    public Uri ApiUrl => new(BaseUrl, StandInServer.ApiPath);

    public LanroZaEnvironment Environment => new(ApiUrl, WebUrl);

    /// <summary>The server's state, e.g. <see cref="StandInState.LastResetCode"/>.</summary>
    public StandInState State { get; }

    /// <summary>Starts a server whose sign-in page signs in <paramref name="email"/> unless told another address.</summary>
    public static async Task<StubServer> StartAsync(string email = StandInState.DefaultEmail)
    {
        var state = new StandInState(email);
        var app = StandInServer.Build(
            ["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", "--hostBuilder:reloadConfigOnChange=false"], state);
        await app.StartAsync();
        return new(app, state, new Uri(app.Urls.First().TrimEnd('/') + "/"));
    }

    /// <summary>A client pointed at this server, with its own in-memory token store.</summary>
    public ApiClient Client(ITokenStore? tokens = null) => new(Environment, tokens ?? new InMemoryTokenStore());

    /// <summary>
    /// Signs the client in as the app does: the authorize page in place of the browser, its redirect as the
    /// callback, then <see cref="DesktopAuth.CompleteAsync"/>.
    /// </summary>
    public async Task<AuthResponse> SignInAsync(ApiClient api, string? email = null, string deviceName = "Test PC")
    {
        var auth = DesktopAuth.Start(api.Environment, deviceName);
        var url = email is null ? auth.AuthorizeUrl : new Uri($"{auth.AuthorizeUrl}&email={Uri.EscapeDataString(email)}");
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await browser.GetAsync(url);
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
