// Talks to the account server's plain API (api/auth/*) to log in and
// get the world list.

using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Cross_platform.Net.Client;

public sealed class AccountApi : IDisposable
{
	private readonly HttpClient _http;
	public string BaseUrl { get; }

	public AccountApi(string baseUrl, HttpMessageHandler? handler = null)
	{
		// Trailing slashes are trimmed so RegisterUrl and ForgotUrl never get a double slash,
		// while BaseAddress gets exactly one back.
		BaseUrl = baseUrl.TrimEnd('/');
		_http = handler != null ? new HttpClient(handler) : new HttpClient();
		// BaseAddress must end in "/" or relative paths like "api/auth/login" would replace the
		// last path segment of the base.
		_http.BaseAddress = new Uri(BaseUrl + "/");
		_http.Timeout = TimeSpan.FromSeconds(15);
	}

	public Task<Result<SignIn>> LoginAsync(string username, string password) =>
		Post<SignIn>("api/auth/login", new LoginBody(username, password));

	// Trades a saved refresh token for a fresh game ticket and the
	// world list.
	// Error + Unauthorized == the token is gone; ask for the password.
	public Task<Result<SignIn>> TicketAsync(string refreshToken) =>
		Post<SignIn>("api/auth/ticket", new RefreshBody(refreshToken));

	// Kills the server-side refresh session; called on Sign out.
	public async Task LogoutAsync(string refreshToken)
	{
		// Failures are swallowed so signing out locally still finishes when the server is
		// unreachable.
		try { await _http.PostAsJsonAsync("api/auth/logout", new RefreshBody(refreshToken)); }
		catch { }
	}

	// Account pages on the same server.
	public string RegisterUrl => BaseUrl + "/account/register";
	public string ForgotUrl => BaseUrl + "/account/forgot";

	private async Task<Result<T>> Post<T>(string path, object body) where T : class
	{
		try
		{
			using var reply = await _http.PostAsJsonAsync(path, body);
			if (reply.IsSuccessStatusCode)
				return new Result<T>(await reply.Content.ReadFromJsonAsync<T>(), "");
			string error = $"The account server said {(int)reply.StatusCode}.";
			try
			{
				var err = await reply.Content.ReadFromJsonAsync<ErrorBody>();
				// Only a non-empty server message replaces the status-code text; an unreadable or
				// empty error body keeps "said 401." and so on.
				if (err?.Error is { Length: > 0 } message)
					error = message;
			}
			catch { }
			// Applied after the body is read, so a 429 always shows this text, whatever the server
			// sent.
			if (reply.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
				error = "Too many tries. Wait a minute and try again.";
			return new Result<T>(null, error,
				Unauthorized: reply.StatusCode == System.Net.HttpStatusCode.Unauthorized);
		}
		catch (TaskCanceledException)
		{
			return new Result<T>(null, "The account server didn't answer in time.");
		}
		catch (HttpRequestException e)
		{
			return new Result<T>(null, "Can't reach the account server (" + e.Message + ").");
		}
	}

	public void Dispose() => _http.Dispose();

	public sealed class World
	{
		public string Name { get; set; } = "";
		public string Host { get; set; } = "";
		public int Port { get; set; }
		public int Protocol { get; set; }
		public int Online { get; set; }
		public int MaxPlayers { get; set; }
		public bool Up { get; set; }
	}

	// The login reply: account + a game ticket + the world list.
	public sealed class SignIn
	{
		public string Account { get; set; } = "";
		public string Ticket { get; set; } = "";
		// the long-lived "remember me" token.
		public string RefreshToken { get; set; } = "";
		public System.Collections.Generic.List<World> Worlds { get; set; } = new();
	}

	// Ok == true means Value was filled in.
	public sealed record Result<T>(T? Value, string Error, bool Unauthorized = false) where T : class
	{
		public bool Ok => Value != null;
	}

	private sealed class ErrorBody
	{
		public string Error { get; set; } = "";
	}

	private sealed record LoginBody(string Username, string Password);
	private sealed record RefreshBody(string RefreshToken);
}
