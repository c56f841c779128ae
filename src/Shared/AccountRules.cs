using System.Security.Cryptography;
using System.Text;

namespace Cross_platform.Shared;

/// <summary>Rules the client and the servers share about accounts.</summary>
public static class AccountRules
{
    /// <summary>
    /// The hash the client sends in place of the password, so the plain password never
    /// crosses the game link. The fixed prefix keeps it from matching a bare SHA-256 of
    /// the password that another site may hold.
    /// </summary>
    public static string ClientHash(string password) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("cp-client:" + password)));
}
