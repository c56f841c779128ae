// Stand-ins for the account server and the game server, which can't be had here: the account
// API over HTTP and the game server over the library's LiteNetServer, in one process.
// Settings (command line --Name=value or environment): AccountUrl (default http://127.0.0.1:5080),
// GameHost (the host the world list names, default 127.0.0.1), GamePort (UDP, default 9050).

using System.Diagnostics;
using Cross_platform.Net;
using Cross_platform.Net.Client;
using Cross_platform.Sim.Core;
using Cross_platform.Stubs;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;
var app = builder.Build();
app.Urls.Add(config["AccountUrl"] ?? "http://127.0.0.1:5080");

using var transport = new LiteNetServer(int.Parse(config["GamePort"] ?? "9050"));
GameServer? game = null;
var accounts = new Accounts(Path.Combine(AppContext.BaseDirectory, "accounts.json"), () => new AccountApi.World
{
    Name = "Stand-in", Host = config["GameHost"] ?? "127.0.0.1", Port = transport.Port,
    Protocol = GameServer.ProtocolVersion, Online = game?.Online ?? 0, MaxPlayers = 200, Up = true,
});
game = new GameServer(transport, accounts);

app.MapPost("/api/auth/login", (LoginBody b) =>
{
    var (signIn, status, error) = accounts.Login(b.Username, b.Password);
    return signIn != null ? Results.Json(signIn) : Results.Json(new { Error = error }, statusCode: status);
});
app.MapPost("/api/auth/ticket", (RefreshBody b) =>
    accounts.Refresh(b.RefreshToken) is { } signIn ? Results.Json(signIn)
        : Results.Json(new { Error = "Sign in again." }, statusCode: 401));
app.MapPost("/api/auth/logout", (RefreshBody b) => { accounts.Logout(b.RefreshToken); return Results.Ok(); });

// The game ticks on its own thread at Tick.Rate; the account API answers on the web host's.
new Thread(() =>
{
    var clock = Stopwatch.StartNew();
    for (long n = 1; ; n++)
    {
        game.Step();
        var wait = TimeSpan.FromSeconds(n * Tick.Seconds) - clock.Elapsed;
        if (wait > TimeSpan.Zero) Thread.Sleep(wait);
    }
}) { IsBackground = true }.Start();

Console.WriteLine($"Game stand-in on UDP port {transport.Port}.");
app.Run();

internal sealed record LoginBody(string Username, string Password);
internal sealed record RefreshBody(string RefreshToken);
