// Stand-in for the TenkaPass account server's storage: accounts, sessions and one encrypted
// vault per account, kept in memory for as long as the process runs.
using System.Security.Cryptography;
using System.Text;
using TenkaPass.Core.Accounts;
using TenkaPass.Core.Models;

namespace TenkaPass.Stubs.AccountServer;

public sealed class Account
{
    public required string Email { get; init; }
    public required KdfConfig Kdf { get; set; }
    /// <summary>SHA-256 of the client's verifier: the stand-in keeps no value a client could replay.</summary>
    public required byte[] VerifierHash { get; set; }
    public bool EmailVerified { get; set; }
    public string VerificationCode { get; set; } = "";
    public string? Envelope { get; set; }
    public string? ETag { get; set; }
    public long Revision { get; set; }
    public int FailedLogins { get; set; }
    public DateTimeOffset? LockedUntil { get; set; }
}

public sealed class AccountStore
{
    public const int MaxFailedLogins = 5;
    public static readonly TimeSpan LockTime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(12);

    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Email, DateTimeOffset Expires)> _tokens = new(StringComparer.Ordinal);

    /// <summary>Every call runs under this lock; the stand-in serves one machine.</summary>
    public object Sync { get; } = new();

    public Account? Find(string email) => _accounts.GetValueOrDefault(email.Trim());

    public void Add(Account account) => _accounts[account.Email] = account;

    public void Remove(Account account)
    {
        _accounts.Remove(account.Email);
        foreach (var token in _tokens.Where(t => t.Value.Email == account.Email).Select(t => t.Key).ToList())
            _tokens.Remove(token);
    }

    public Account? FindByCode(string code) => _accounts.Values.FirstOrDefault(a => a.VerificationCode == code);

    public static byte[] Hash(string verifier) => SHA256.HashData(Encoding.UTF8.GetBytes(verifier));

    public static bool Matches(Account account, string? verifier)
        => CryptographicOperations.FixedTimeEquals(account.VerifierHash, Hash(verifier ?? ""));

    public AuthResponse IssueSession(Account account)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expires = DateTimeOffset.UtcNow + TokenLifetime;
        _tokens[token] = (account.Email, expires);
        return new AuthResponse
        {
            Token = token,
            ExpiresAt = expires,
            Email = account.Email,
            Plan = "free",
            EmailVerified = account.EmailVerified,
            Limits = PlanLimits.Free,
            Vault = new VaultInfo { ETag = account.ETag, Revision = account.Revision },
        };
    }

    public Account? FromToken(string? authorization)
    {
        const string prefix = "Bearer ";
        if (authorization is null || !authorization.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var token = authorization[prefix.Length..].Trim();
        if (!_tokens.TryGetValue(token, out var session)) return null;
        if (session.Expires <= DateTimeOffset.UtcNow)
        {
            _tokens.Remove(token);
            return null;
        }
        return Find(session.Email);
    }

    public void EndSession(string authorization) => _tokens.Remove(authorization["Bearer ".Length..].Trim());

    public static string NewCode() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
}
