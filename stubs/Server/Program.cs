// Stand-in for the LanroZa server, which can't be had here: an in-memory ASP.NET Core app that serves the
// routes the client's ApiClient calls, the web sign-in page and the presigned storage URLs.
// Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
// Then point the app's settings at it: ApiBaseUrl = http://127.0.0.1:5080/api/, WebUrl = http://127.0.0.1:5080/
LanroZa.StandInServer.StandInServer.Build(args).Run();
