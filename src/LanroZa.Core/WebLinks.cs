namespace LanroZa.Core;

/// <summary>
/// Addresses on the web site. A share's secret travels in the fragment, which browsers never send
/// to the server.
/// </summary>
public static class WebLinks
{
    /// <summary>The public link of a share: {WebUrl}s/{id}#{fragment}.</summary>
    public static Uri Share(string shareId, string fragment, LanroZaEnvironment environment) =>
        new(environment.WebUrl, $"s/{Uri.EscapeDataString(shareId)}#{fragment}");

    /// <summary>The web app's drive view.</summary>
    public static Uri App(LanroZaEnvironment environment) => new(environment.WebUrl, "app");

    /// <summary>The account page, where the profile and the plan are managed.</summary>
    public static Uri Account(LanroZaEnvironment environment) => new(environment.WebUrl, "account");

    /// <summary>The page that deletes the account after an e-mailed code.</summary>
    public static Uri DeleteAccount(LanroZaEnvironment environment) => new(environment.WebUrl, "account/delete");

    /// <summary>The plan list.</summary>
    public static Uri Plans(LanroZaEnvironment environment) => new(environment.WebUrl, "pricing");
}
