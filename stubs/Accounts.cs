// Stand-in for the account server's account store, which can't be had here: accounts come
// from accounts.json; tickets, refresh tokens and failed tries live in memory only.

using System.Security.Cryptography;
using System.Text.Json;
using Cross_platform.Net.Client;
using Cross_platform.Shared;

namespace Cross_platform.Stubs;

public sealed class Accounts
{
    /// <summary>Failed tries for one name within a minute before it gets 429.</summary>
    public const int MaxFailures = 5;

    private sealed record Account(string Username, string Password, string Guild);

    private readonly Dictionary<string, Account> _byName;
    private readonly Func<AccountApi.World> _world;
    private readonly Dictionary<string, string> _tickets = new();
    private readonly Dictionary<string, string> _refresh = new();
    private readonly Dictionary<string, List<DateTime>> _failures = new();
    private readonly object _lock = new();

    /// <param name="world">The game server as the world list shows it, read at each sign-in.</param>
    public Accounts(string path, Func<AccountApi.World> world)
    {
        var list = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(path)) ?? [];
        _byName = list.ToDictionary(a => a.Username, StringComparer.OrdinalIgnoreCase);
        _world = world;
    }

    /// <summary>The SignIn, else the HTTP status and error text.</summary>
    public (AccountApi.SignIn? SignIn, int Status, string Error) Login(string username, string password)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var failures = _failures.TryGetValue(username, out var f) ? f : _failures[username] = [];
            failures.RemoveAll(t => now - t > TimeSpan.FromMinutes(1));
            if (failures.Count >= MaxFailures) return (null, 429, "Too many tries.");
            if (!_byName.TryGetValue(username, out var account) || account.Password != password)
            {
                failures.Add(now);
                return (null, 401, "Wrong username or password.");
            }
            var refresh = NewToken();
            _refresh[refresh] = account.Username;
            return (SignIn(account.Username, refresh), 200, "");
        }
    }

    /// <summary>A fresh SignIn for a live refresh token; null for an unknown or logged-out one.</summary>
    public AccountApi.SignIn? Refresh(string refreshToken)
    {
        lock (_lock)
            return _refresh.TryGetValue(refreshToken, out var name) ? SignIn(name, refreshToken) : null;
    }

    public void Logout(string refreshToken)
    {
        lock (_lock) _refresh.Remove(refreshToken);
    }

    /// <summary>The account a ticket was issued to, using the ticket up; null if unknown.</summary>
    public string? TakeTicket(string ticket)
    {
        lock (_lock) return _tickets.Remove(ticket, out var name) ? name : null;
    }

    /// <summary>The account name when the hash is the client hash of its password.</summary>
    public string? CheckHash(string username, string passwordHash) =>
        _byName.TryGetValue(username, out var a) && AccountRules.ClientHash(a.Password) == passwordHash ? a.Username : null;

    public string GuildOf(string username) => _byName.TryGetValue(username, out var a) ? a.Guild : "";

    public IEnumerable<string> MembersOf(string guild) =>
        _byName.Values.Where(a => a.Guild == guild).Select(a => a.Username);

    private AccountApi.SignIn SignIn(string name, string refresh)
    {
        var ticket = NewToken();
        _tickets[ticket] = name;
        return new AccountApi.SignIn { Account = name, Ticket = ticket, RefreshToken = refresh, Worlds = [_world()] };
    }

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}
