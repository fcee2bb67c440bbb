using System.Security.Cryptography;
using TenkaPass.Core;
using TenkaPass.Core.Accounts;
using TenkaPass.Core.Security;
using TenkaPass.Core.Serialization;
using TenkaPass.Core.Services;

namespace TenkaPass.UI.Services;

/// <summary>
/// UI-facing wrapper over <see cref="AccountApiClient"/> and <see cref="AccountSession"/>
/// that keeps the vault settings in sync and raises a change event.
/// </summary>
public sealed class AccountService
{
    private readonly AccountApiClient _api;
    private readonly AccountSession _session;
    private readonly VaultService _vault;
    /// <summary>
    /// Serializes register, sign-in restore, link and password change so two of them never
    /// interleave their vault and settings writes; the shorter calls run outside it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AccountService(AccountApiClient api, AccountSession session, VaultService vault)
    {
        _api = api;
        _session = session;
        _vault = vault;
    }

    public bool IsSignedIn => _session.IsAuthenticated;

    public string? Email => _vault.Settings.AccountEmail;

    public bool HasAccount => !string.IsNullOrWhiteSpace(Email);

    public bool UsesAccount => _vault.Settings.SyncProvider == "account";

    /// <summary>Plan of the signed-in account.</summary>
    public string Plan => _session.Plan;

    public bool IsPaid => string.Equals(_session.Plan, "plus", StringComparison.OrdinalIgnoreCase);

    /// <summary>True once the account has a subscription status: settings then offers management.</summary>
    public bool HasSubscription => !string.IsNullOrWhiteSpace(_session.SubscriptionStatus);

    /// <summary>Subscription status of the session; null when never subscribed.</summary>
    public string? SubscriptionStatus => _session.SubscriptionStatus;

    public string? SubscriptionInterval => _session.SubscriptionInterval;

    /// <summary>End of the paid period: when a cancelled plan actually lapses.</summary>
    public DateTimeOffset? SubscriptionEndsAt => _session.SubscriptionEndsAt;

    public bool EmailVerified => _session.EmailVerified;

    public PlanLimits Limits => _session.Limits;

    public int EntryCount => _vault.Entries.Count;

    /// <summary>True when the current plan cannot hold another entry, the state Plus exists to lift.</summary>
    public bool EntryLimitReached => _session.Limits.MaxEntries > 0
                                      && _vault.Entries.Count >= _session.Limits.MaxEntries;

    /// <summary>The commercial site's pricing page, for an upgrade prompt to send the user to.</summary>
    public string PlanUrl => _vault.Settings.AccountServerUrl.TrimEnd('/') + "/pricing";

    /// <summary>Fires whenever sign-in state or the linked account changes; UI should re-render.</summary>
    public event Action? Changed;

    /// <summary>
    /// Creates an account, creates the vault under the account master password, and uploads it.
    /// The local vault is adopted only after the server accepts it, so a rejected sign-up leaves
    /// the device exactly as it was.
    /// </summary>
    public async Task RegisterAsync(string email, string vaultName, string password, CancellationToken ct = default)
    {
        email = NormalizeEmail(email);
        ValidateEmail(email);
        if (password.Length < 10)
        {
            throw new TenkaPassException("Use at least 10 characters for the master password.");
        }

        await _gate.WaitAsync(ct);
        try
        {
            var prepared = await _vault.PrepareCreateAsync(vaultName, password, ct);
            var committed = false;
            try
            {
                // The server only ever gets a verifier derived from the key-encryption key, never
                // the password or the key itself.
                var verifier = VerifierFromKek(prepared.Sealed.KeyEncryptionKey);
                var response = await _api.RegisterAsync(new RegisterRequest
                {
                    Email = email,
                    Kdf = prepared.Sealed.Envelope.Kdf,
                    AuthVerifier = verifier,
                    VaultId = prepared.Sealed.Envelope.VaultId,
                    Envelope = TenkaPassJson.Serialize(prepared.Sealed.Envelope)
                }, ct);
                // The session is set before the local commit, so a commit that fails still leaves
                // this device signed in to the new account.
                _session.Set(response);

                await _vault.CommitCreateAsync(prepared, ct);
                // Once committed, the vault owns the keys; from here the finally block must not
                // zero them.
                committed = true;

                _vault.Settings.SyncProvider = "account";
                _vault.Settings.AccountEmail = email;
                _vault.Settings.LastRemoteETag = response.Vault.ETag;
                _vault.Settings.LastSyncedRevision = response.Vault.Revision;
                _vault.Settings.LastSyncAt = DateTimeOffset.UtcNow;
                _vault.Settings.LastSyncError = null;
                await _vault.SaveSettingsAsync(ct);
                RaiseChanged();
            }
            finally
            {
                // Any failure before the commit, including a server rejection, wipes the
                // uncommitted data key and key-encryption key.
                if (!committed)
                {
                    ZeroPrepared(prepared);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Signs into an existing account and adopts its vault. This is the disaster-recovery path:
    /// a fresh device with no local vault downloads the ciphertext and opens it with the master password.
    /// </summary>
    public async Task SignInAndRestoreAsync(string email, string password, CancellationToken ct = default)
    {
        email = NormalizeEmail(email);
        ValidateEmail(email);
        if (password.Length == 0)
        {
            throw new TenkaPassException("Enter your master password.");
        }
        // Restoring would replace the local vault, so a device that has one must unlock it
        // instead.
        if (_vault.HasVault)
        {
            throw new TenkaPassException("This device already has a vault. Unlock it instead of restoring.");
        }

        await _gate.WaitAsync(ct);
        try
        {
            // The KDF settings come from the server so the key derived here matches the one the
            // account was registered with.
            var lookup = await _api.GetKdfAsync(email, ct);
            var kek = await VaultKdf.DeriveAsync(password, lookup.ToKdfConfig(), ct);
            try
            {
                var verifier = VerifierFromKek(kek);
                var response = await _api.LoginAsync(email, verifier, ct);
                _session.Set(response);

                var download = await _api.GetVaultAsync(response.Token, ct);
                // An empty download means the account exists but never uploaded a vault; nothing
                // is adopted and the session stays set.
                if (string.IsNullOrWhiteSpace(download.Content))
                {
                    throw new TenkaPassException("Your account has no stored vault yet.");
                }

                await _vault.AdoptCloudVaultAndUnlockAsync(download.Content, kek, download.ETag, ct);

                _vault.Settings.SyncProvider = "account";
                _vault.Settings.AccountEmail = email;
                _vault.Settings.LastRemoteETag = download.ETag;
                // The revision comes from the adopted vault, not the server response, since the
                // download carries only content and an ETag.
                _vault.Settings.LastSyncedRevision = _vault.LocalRevision;
                _vault.Settings.LastSyncAt = DateTimeOffset.UtcNow;
                _vault.Settings.LastSyncError = null;
                await _vault.SaveSettingsAsync(ct);
                RaiseChanged();
            }
            finally
            {
                // The derived key is zeroed on every path, success or failure, once the vault has
                // taken what it needs.
                CryptographicOperations.ZeroMemory(kek);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Signs in silently using the unlocked vault, so opening the app never needs the account
    /// master password a second time. A failure leaves the session empty and is returned as a message.
    /// </summary>
    public async Task<string?> AuthenticateAsync(CancellationToken ct = default)
    {
        // No linked account is not a failure, so the caller gets no message.
        if (!HasAccount)
        {
            return null;
        }
        if (!_vault.IsUnlocked)
        {
            return "Unlock the vault to sign in to your account.";
        }
        // An existing session is reused only when it belongs to the email in the vault settings,
        // compared ignoring case; a session for another email triggers a fresh login.
        if (_session.IsAuthenticated
            && string.Equals(_session.Email, Email, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Any other session is dropped first, so a failed login leaves the session empty.
        _session.Clear();

        try
        {
            // The verifier comes from the unlocked vault, which is why the master password is not
            // asked for again.
            var verifier = _vault.DeriveAccountVerifier();
            var response = await _api.LoginAsync(Email!, verifier, ct);
            _session.Set(response);
            RaiseChanged();
            return null;
        }
        catch (InvalidCredentialsException)
        {
            return "The server does not accept this master password. If it was changed on another device, unlock with the new one.";
        }
        catch (AccountLockedException ex)
        {
            return ex.Message;
        }
        catch (Exception ex)
        {
            return "Could not reach TenkaPass: " + ex.Message;
        }
    }

    /// <summary>Ensures a session exists before a vault transfer needs one.</summary>
    public async Task EnsureSessionAsync(CancellationToken ct = default)
    {
        if (IsSignedIn)
        {
            return;
        }
        if (!HasAccount)
        {
            throw new TenkaPassException("This vault is not linked to a TenkaPass account.");
        }
        var failure = await AuthenticateAsync(ct);
        if (failure is not null)
        {
            throw new TenkaPassException(failure);
        }
    }

    /// <summary>Asks the server to mail a fresh verification link.</summary>
    public async Task ResendVerificationAsync(CancellationToken ct = default)
    {
        await EnsureSessionAsync(ct);
        // Checked again because a session set above may still have no usable token, for example
        // after it expired.
        if (!_session.TryGetToken(out var token))
        {
            throw new AccountSessionExpiredException();
        }
        await _api.ResendVerificationAsync(token, ct);
    }

    /// <summary>
    /// Opens a checkout for the chosen interval and returns the page to send the user to.
    /// Nothing here marks the account paid.
    /// </summary>
    public async Task<string> StartCheckoutAsync(string interval, CancellationToken ct = default)
    {
        await EnsureSessionAsync(ct);
        if (!_session.TryGetToken(out var token))
        {
            throw new AccountSessionExpiredException();
        }
        var redirect = await _api.CreateCheckoutAsync(token, interval, ct);
        return redirect.Url;
    }

    /// <summary>Opens the billing portal the user manages billing from.</summary>
    public async Task<string> OpenBillingPortalAsync(CancellationToken ct = default)
    {
        await EnsureSessionAsync(ct);
        if (!_session.TryGetToken(out var token))
        {
            throw new AccountSessionExpiredException();
        }
        var redirect = await _api.CreatePortalAsync(token, ct);
        return redirect.Url;
    }

    /// <summary>
    /// Re-reads the account so plan and limits reflect a just-finished purchase.
    /// </summary>
    public async Task RefreshPlanAsync(CancellationToken ct = default)
    {
        // Returns quietly when it cannot log in without a password; the plan then stays as last
        // read.
        if (!HasAccount || !_vault.IsUnlocked)
        {
            return;
        }
        var verifier = _vault.DeriveAccountVerifier();
        var response = await _api.LoginAsync(Email!, verifier, ct);
        _session.Set(response);
        RaiseChanged();
    }

    /// <summary>
    /// Attaches this device's local vault to a TenkaPass account, creating it first if needed, so
    /// the vault starts syncing. The account master password is the one that unlocks the vault.
    /// If the account already holds a different vault, the local one is left untouched and the
    /// user is told to sign in there instead of being forced to overwrite either side.
    /// </summary>
    public async Task LinkAccountAsync(string email, CancellationToken ct = default)
    {
        email = NormalizeEmail(email);
        ValidateEmail(email);
        if (!_vault.IsUnlocked)
        {
            throw new TenkaPassException("Unlock the vault first.");
        }

        await _gate.WaitAsync(ct);
        try
        {
            var envelope = _vault.Envelope ?? throw new TenkaPassException("There is no vault on this device.");
            var verifier = _vault.DeriveAccountVerifier();
            var transport = TenkaPassJson.Serialize(envelope);

            AuthResponse response;
            VaultDownload? remote = null;
            try
            {
                // Registration is tried first; an existing account is only detected by the
                // exception it raises.
                response = await _api.RegisterAsync(new RegisterRequest
                {
                    Email = email,
                    Kdf = envelope.Kdf,
                    AuthVerifier = verifier,
                    VaultId = envelope.VaultId,
                    Envelope = transport
                }, ct);
            }
            catch (AccountExistsException)
            {
                // The account exists, so the same verifier must log in; a wrong password fails
                // here before any vault is read.
                response = await _api.LoginAsync(email, verifier, ct);
                remote = await _api.GetVaultAsync(response.Token, ct);
                var theirs = TenkaPassJson.DeserializeEnvelope(remote.Content);
                // Vaults are matched by VaultId with an exact comparison; a missing or unreadable
                // remote envelope counts as different, and nothing is written locally.
                if (theirs is null || !string.Equals(theirs.VaultId, envelope.VaultId, StringComparison.Ordinal))
                {
                    throw new TenkaPassException(
                        "That account already holds a different vault. Sign in on a fresh device to restore it instead of linking this one.");
                }
            }

            _session.Set(response);
            _vault.Settings.SyncProvider = "account";
            _vault.Settings.AccountEmail = email;
            // On a fresh account the response describes the just-uploaded vault; when linking to
            // an existing one the remote ETag is used instead.
            _vault.Settings.LastRemoteETag = remote?.ETag ?? response.Vault.ETag;
            // Revision 0 and no sync time for an existing remote vault mean the next sync treats
            // this device as never synced and reconciles with the server copy.
            _vault.Settings.LastSyncedRevision = remote is null ? response.Vault.Revision : 0;
            _vault.Settings.LastSyncAt = remote is null ? DateTimeOffset.UtcNow : null;
            _vault.Settings.LastSyncError = null;
            await _vault.SaveSettingsAsync(ct);
            RaiseChanged();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Switches this device's already-linked vault to account sync. The account master password
    /// is the one that unlocks the vault.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct = default)
    {
        if (!HasAccount)
        {
            throw new TenkaPassException("Enter an email address first.");
        }
        if (!_vault.IsUnlocked)
        {
            throw new TenkaPassException("Unlock the vault first.");
        }

        await EnsureSessionAsync(ct);
        _vault.Settings.SyncProvider = "account";
        // The ETag is cleared so the next sync compares content instead of trusting a stale tag.
        _vault.Settings.LastRemoteETag = null;
        _vault.Settings.LastSyncError = null;
        await _vault.SaveSettingsAsync(ct);
        RaiseChanged();
    }

    /// <summary>Ends the server session and drops the stored token.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // Logout is sent only when a token exists; if it throws, the local session and settings
        // are left as they were.
        if (_session.TryGetToken(out var token))
        {
            await _api.LogoutAsync(token, ct);
        }

        _session.Clear();
        // Only account sync is switched off; another sync provider and the linked email stay in
        // place.
        if (_vault.Settings.SyncProvider == "account")
        {
            _vault.Settings.SyncProvider = "";
            _vault.Settings.LastRemoteETag = null;
            _vault.Settings.LastSyncError = null;
            await _vault.SaveSettingsAsync(ct);
        }
        RaiseChanged();
    }

    public async Task ChangePasswordAsync(string current, string next, CancellationToken ct = default)
    {
        if (!_vault.IsUnlocked)
        {
            throw new TenkaPassException("Unlock the vault first.");
        }

        await _gate.WaitAsync(ct);
        try
        {
            // Prepares the re-encrypted vault without replacing the current one, so a server
            // refusal leaves the old password working.
            var prepared = await _vault.PreparePasswordChangeAsync(current, next, ct);
            var committed = false;
            try
            {
                VaultInfo? info = null;
                if (HasAccount)
                {
                    // For a linked account the server must accept the new verifier and envelope
                    // before the local vault commits, keeping both sides on the same password.
                    await EnsureSessionAsync(ct);
                    if (!_session.TryGetToken(out var token))
                    {
                        throw new AccountSessionExpiredException();
                    }
                    // The current verifier still comes from the old key because the change has not
                    // been committed yet.
                    var currentVerifier = _vault.DeriveAccountVerifier();
                    var nextVerifier = VerifierFromKek(prepared.Sealed.KeyEncryptionKey);
                    info = await _api.ChangePasswordAsync(token, new ChangePasswordRequest
                    {
                        CurrentAuthVerifier = currentVerifier,
                        Kdf = prepared.Sealed.Envelope.Kdf,
                        AuthVerifier = nextVerifier,
                        Envelope = TenkaPassJson.Serialize(prepared.Sealed.Envelope)
                    }, ct);
                }

                await _vault.CommitPasswordChangeAsync(prepared, ct);
                committed = true;
                // Sync settings are updated only when the server stored the new envelope; a vault
                // with no account just commits locally.
                if (info is not null)
                {
                    _vault.Settings.SyncProvider = "account";
                    _vault.Settings.LastRemoteETag = info.ETag;
                    _vault.Settings.LastSyncedRevision = info.Revision;
                    _vault.Settings.LastSyncAt = DateTimeOffset.UtcNow;
                    _vault.Settings.LastSyncError = null;
                    await _vault.SaveSettingsAsync(ct);
                }
                RaiseChanged();
            }
            finally
            {
                if (!committed)
                {
                    ZeroPrepared(prepared);
                }
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAccountAsync(CancellationToken ct = default)
    {
        if (!_vault.IsUnlocked)
        {
            throw new TenkaPassException("Unlock the vault first.");
        }
        // The server account is deleted first; if that throws, the local vault is never wiped.
        if (HasAccount)
        {
            await EnsureSessionAsync(ct);
            if (!_session.TryGetToken(out var token))
            {
                throw new AccountSessionExpiredException();
            }
            var verifier = _vault.DeriveAccountVerifier();
            await _api.DeleteAccountAsync(token, verifier, ct);
        }

        _session.Clear();
        // The local vault is wiped even when there is no linked account, so this also erases a
        // vault that never synced.
        await _vault.WipeAsync(ct);
        RaiseChanged();
    }

    public void ClearSession()
    {
        // Skips the Changed event when there is nothing to clear, so the UI does not re-render for
        // no reason.
        if (!_session.IsAuthenticated && string.IsNullOrEmpty(_session.Email))
        {
            return;
        }
        _session.Clear();
        RaiseChanged();
    }

    private static string VerifierFromKek(byte[] kek)
    {
        var authKey = AccountKeys.DeriveAuthKey(kek);
        try
        {
            return AccountKeys.ComputeVerifier(authKey);
        }
        finally
        {
            // The intermediate auth key is zeroed even if computing the verifier throws.
            CryptographicOperations.ZeroMemory(authKey);
        }
    }

    private static void ZeroPrepared(PreparedVault prepared)
    {
        CryptographicOperations.ZeroMemory(prepared.Sealed.DataKey);
        CryptographicOperations.ZeroMemory(prepared.Sealed.KeyEncryptionKey);
    }

    private static string NormalizeEmail(string? email)
        => (email ?? "").Trim().ToLowerInvariant();

    private static void ValidateEmail(string email)
    {
        // A rough shape check only: 3 to 320 characters, no space, text before the first '@' and
        // something after the last one. "a@b" passes, while "@b.c" and "a@" fail.
        if (email.Length is < 3 or > 320 || email.Contains(' ')
            || email.IndexOf('@') <= 0 || email.LastIndexOf('@') == email.Length - 1)
        {
            throw new TenkaPassException("Enter a valid email address.");
        }
    }

    private void RaiseChanged() => Changed?.Invoke();
}
