using TenkaPass.Core.Models;

namespace TenkaPass.Core.Accounts;

/// <summary>The account server's base address.</summary>
public interface IAccountEndpointProvider
{
    Uri BaseAddress { get; }
}

public sealed class RegisterRequest
{
    public string Email { get; set; } = "";
    public KdfConfig Kdf { get; set; } = new();
    public string AuthVerifier { get; set; } = "";
    public string VaultId { get; set; } = "";
    public string Envelope { get; set; } = "";
}

public sealed class ChangePasswordRequest
{
    public string CurrentAuthVerifier { get; set; } = "";
    public KdfConfig Kdf { get; set; } = new();
    public string AuthVerifier { get; set; } = "";
    public string Envelope { get; set; } = "";
}

/// <summary>What the server stores of a vault: the tag of the stored version and its revision.</summary>
public sealed class VaultInfo
{
    public string? ETag { get; set; }
    public long Revision { get; set; }
}

public sealed class VaultDownload
{
    /// <summary>"" when the account holds no vault.</summary>
    public string Content { get; set; } = "";
    public string? ETag { get; set; }
}

/// <summary>What a plan allows; 0 means unlimited.</summary>
public sealed class PlanLimits
{
    public static PlanLimits Free => new() { MaxEntries = 100, MaxEnvelopeBytes = 512000 };

    public int MaxEntries { get; set; }
    public long MaxEnvelopeBytes { get; set; }
}

public sealed class AuthResponse
{
    public string Token { get; set; } = "";
    public DateTimeOffset ExpiresAt { get; set; }
    public string Email { get; set; } = "";
    public string Plan { get; set; } = "free";
    public bool EmailVerified { get; set; }
    public PlanLimits Limits { get; set; } = PlanLimits.Free;
    public string? SubscriptionStatus { get; set; }
    public string? SubscriptionInterval { get; set; }
    public DateTimeOffset? SubscriptionEndsAt { get; set; }
    public VaultInfo Vault { get; set; } = new();
}

/// <summary>The KDF settings an account was registered with, so a new device derives the same key.</summary>
public sealed class KdfLookup
{
    public KdfConfig Kdf { get; set; } = new();

    public KdfConfig ToKdfConfig() => Kdf;
}

/// <summary>A page of the server's to send the user to (checkout, billing portal).</summary>
public sealed class BillingRedirect
{
    public string Url { get; set; } = "";
}

public sealed class InvalidCredentialsException() : TenkaPassException("The email or master password is not correct.");

public sealed class AccountSessionExpiredException() : TenkaPassException("Your session has expired. Sign in again.");

public sealed class AccountExistsException() : TenkaPassException("An account with this email already exists.");

public sealed class AccountLockedException(string message) : TenkaPassException(message);
