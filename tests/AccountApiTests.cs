/*
 * Tests the account HTTP client against a fake message handler that answers by request path and
 * records every path it sees. The first test checks page URLs built from a base address that has a
 * path, the parsing of a successful login, a refused ticket refresh that keeps the server's own
 * error text, and that logout reaches the logout path. The second test checks the fixed texts
 * given for a 429 reply, for any other failing status, and for a thrown HttpRequestException.
 */
using System.Net;
using Cross_platform.Net.Client;
using Xunit;

namespace Cross_platform.Net.Tests;

public class AccountApiTests
{
    /// <summary>
    /// Takes the place of the network: each request's path is recorded, then the supplied function
    /// builds the reply synchronously.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<string> Paths = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Paths keeps the order of calls, so Paths[^1] is the most recent request.
            Paths.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(answer(request));
        }
    }

    private static HttpResponseMessage Reply(HttpStatusCode code, string json) =>
        new(code) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    [Fact]
    public async Task LoginReadsTheSignInAndErrorsGetTheirTexts()
    {
        // Paths are matched in full, including the "/game" prefix that comes from the base
        // address; any other path gets an empty JSON object with 200.
        var handler = new Handler(req => req.RequestUri!.AbsolutePath switch
        {
            "/game/api/auth/login" => Reply(HttpStatusCode.OK,
                """{"Account":"ann","Ticket":"t1","RefreshToken":"r1","Worlds":[{"Name":"W","Host":"127.0.0.1","Port":9050,"Up":true}]}"""),
            "/game/api/auth/ticket" => Reply(HttpStatusCode.Unauthorized, """{"Error":"Session expired."}"""),
            _ => Reply(HttpStatusCode.OK, "{}"),
        });
        // The base ends in "game/", so relative routes land under it, as the two URL checks below
        // show.
        using var api = new AccountApi("http://host/game/", handler);
        Assert.Equal("http://host/game/account/register", api.RegisterUrl);
        Assert.Equal("http://host/game/account/forgot", api.ForgotUrl);

        var ok = await api.LoginAsync("ann", "pw");
        Assert.True(ok.Ok);
        Assert.Equal(("t1", 9050), (ok.Value!.Ticket, ok.Value.Worlds[0].Port));

        var expired = await api.TicketAsync("r1");
        // A 401 body's Error text passes through unchanged and sets Unauthorized.
        Assert.Equal(("Session expired.", true), (expired.Error, expired.Unauthorized));

        await api.LogoutAsync("r1");
        Assert.Equal("/game/api/auth/logout", handler.Paths[^1]);
    }

    [Fact]
    public async Task TooManyTriesAndAnUnreachableServerGetTheirTexts()
    {
        // Here the server's own text "slow down" is replaced by a fixed message, and a 429 does
        // not count as unauthorized.
        using var limited = new AccountApi("http://host", new Handler(_ => Reply(HttpStatusCode.TooManyRequests, """{"Error":"slow down"}""")));
        var busy = await limited.LoginAsync("ann", "pw");
        Assert.Equal(("Too many tries. Wait a minute and try again.", false), (busy.Error, busy.Unauthorized));

        using var failing = new AccountApi("http://host", new Handler(_ => Reply(HttpStatusCode.ServiceUnavailable, "{}")));
        // Other failing statuses are reported by their number, here 503.
        Assert.Equal("The account server said 503.", (await failing.LoginAsync("ann", "pw")).Error);

        using var down = new AccountApi("http://host", new Handler(_ => throw new HttpRequestException("refused")));
        // The exception's message is shown in parentheses inside the fixed text.
        Assert.Equal("Can't reach the account server (refused).", (await down.LoginAsync("ann", "pw")).Error);
    }
}
