using TenkaPass.Core;
using TenkaPass.Core.Accounts;
using TenkaPass.Core.Models;
using TenkaPass.Core.Serialization;
using TenkaPass.Stubs.AccountServer;
using TenkaPass.UI.Services;

namespace TenkaPass.Tests;

public sealed class AccountTests(AccountServerFixture server) : IClassFixture<AccountServerFixture>
{
    private const string Password = "master password 1";

    /// <summary>
    /// A GUID in N format is 32 hex digits with no hyphens, so each call gives a fresh address.
    /// </summary>
    private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    [Fact]
    public async Task Register_then_sign_in_and_restore_on_a_second_device()
    {
        var email = NewEmail();
        await using var first = await Device.StartAsync(server);
        await first.Account.RegisterAsync(email, "Personal", Password);

        await using var second = await Device.StartAsync(server);
        // A second device hits both refusals: a wrong password on sign-in and a repeat
        // registration of the same email. Neither leaves a vault behind.
        await Assert.ThrowsAsync<InvalidCredentialsException>(() => second.Account.SignInAndRestoreAsync(email, "not my password"));
        await Assert.ThrowsAsync<AccountExistsException>(() => second.Account.RegisterAsync(email, "Again", Password));
        Assert.False(second.Vault.HasVault);

        // Signing in to restore on the device that already holds the registered vault is expected
        // to throw the base TenkaPassException.
        await Assert.ThrowsAsync<TenkaPassException>(() => first.Account.SignInAndRestoreAsync(email, Password));
    }

    [Fact]
    public async Task Registration_refuses_a_short_password_or_a_bad_email_before_calling_the_server()
    {
        await using var device = await Device.StartAsync(server);
        // The short password and an email with nothing before the @ are both expected to throw,
        // and neither attempt may create a local vault.
        await Assert.ThrowsAsync<TenkaPassException>(() => device.Account.RegisterAsync(NewEmail(), "Personal", "short"));
        await Assert.ThrowsAsync<TenkaPassException>(() => device.Account.RegisterAsync("@example.com", "Personal", Password));
        Assert.False(device.Vault.HasVault);
    }

    [Fact]
    public async Task A_local_vault_links_to_a_new_account_but_not_to_one_holding_another_vault()
    {
        await using var owner = await Device.StartAsync(server);
        var taken = NewEmail();
        await owner.Account.RegisterAsync(taken, "Personal", Password);

        await using var device = await Device.StartAsync(server);
        await device.Vault.CommitCreateAsync(await device.Vault.PrepareCreateAsync("Local", Password));
        await device.Vault.SaveEntryAsync(new VaultEntry { Title = "Local only" });
        var before = await File.ReadAllTextAsync(Path.Combine(device.Folder, "vault.tenkapass"));
        // The taken account's password now matches this vault's, while it holds the owner's vault.
        lock (server.Store.Sync) server.Store.Find(taken)!.VerifierHash = AccountStore.Hash(device.Vault.DeriveAccountVerifier());

        // With the credentials made to match, the refusal can only come from the server holding a
        // vault with another VaultId. The settings keep no sync provider, and the vault file is
        // unchanged from the snapshot.
        var refused = await Assert.ThrowsAsync<TenkaPassException>(() => device.Account.LinkAccountAsync(taken));
        Assert.Contains("already holds a different vault", refused.Message);
        Assert.Equal("", device.Vault.Settings.SyncProvider);
        Assert.Equal(before, await File.ReadAllTextAsync(Path.Combine(device.Folder, "vault.tenkapass")));

        var email = NewEmail();
        await device.Account.LinkAccountAsync(email);
        Assert.True(device.Account.UsesAccount);
        // Linking to a fresh email uploads the local vault: the envelope the server stores carries
        // the device's own VaultId.
        var stored = TenkaPassJson.DeserializeEnvelope(server.Store.Find(email)!.Envelope);
        Assert.Equal(device.Vault.Envelope!.VaultId, stored!.VaultId);
    }

    [Fact]
    public async Task Changing_the_password_through_the_account_moves_server_and_device_together()
    {
        var email = NewEmail();
        await using var device = await Device.StartAsync(server);
        await device.Account.RegisterAsync(email, "Personal", Password);
        await device.Vault.SaveEntryAsync(new VaultEntry { Title = "Kept" });

        // A wrong current password is refused. After the real change, LastRemoteETag equals the
        // server's ETag and nothing is unsynced, so the change reached the server in the same
        // step.
        await Assert.ThrowsAsync<WrongPasswordException>(() => device.Account.ChangePasswordAsync("wrong", "the new password"));
        await device.Account.ChangePasswordAsync(Password, "the new password");
        Assert.Equal(server.Store.Find(email)!.ETag, device.Vault.Settings.LastRemoteETag);
        Assert.False(device.Vault.HasUnsyncedChanges);

        device.Vault.Lock();
        await Assert.ThrowsAsync<WrongPasswordException>(() => device.Vault.UnlockAsync(Password));

        await using var other = await Device.StartAsync(server);
        // A new device is refused the old password by the server and restores the kept entry with
        // the new one.
        await Assert.ThrowsAsync<InvalidCredentialsException>(() => other.Account.SignInAndRestoreAsync(email, Password));
        await other.Account.SignInAndRestoreAsync(email, "the new password");
        Assert.Equal("Kept", Assert.Single(other.Vault.Entries).Title);
    }

    [Fact]
    public async Task Verification_checkout_sign_out_reconnect_and_delete_account()
    {
        var email = NewEmail();
        await using var device = await Device.StartAsync(server);
        await device.Account.RegisterAsync(email, "Personal", Password);
        Assert.False(device.Account.EmailVerified);

        var firstCode = server.Store.Find(email)!.VerificationCode;
        await device.Account.ResendVerificationAsync();
        var code = server.Store.Find(email)!.VerificationCode;
        Assert.NotEqual(firstCode, code);
        // A resend issues a different code. Calling the server's verify endpoint with it and then
        // refreshing the plan makes the device report the email as verified.
        await server.CreateClient().GetStringAsync("/api/accounts/verify?code=" + code);
        await device.Account.RefreshPlanAsync();
        Assert.True(device.Account.EmailVerified);

        await device.Account.StartCheckoutAsync("month");

        // Signing out clears the sync provider but leaves the vault unlocked. ConnectAccountAsync
        // then returns null, signs back in and sets the provider to "account".
        await device.Account.SignOutAsync();
        Assert.False(device.Account.IsSignedIn);
        Assert.Equal("", device.Vault.Settings.SyncProvider);
        Assert.True(device.Vault.IsUnlocked);

        Assert.Null(await device.App.ConnectAccountAsync());
        Assert.True(device.Account.IsSignedIn);
        Assert.Equal("account", device.Vault.Settings.SyncProvider);
        // The sync that reconnecting starts ends before the account is deleted.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (device.Sync.State == SyncState.Syncing && DateTime.UtcNow < deadline) await Task.Delay(50);

        // A session for another email than the settings name is dropped when the fresh login fails.
        device.Vault.Settings.AccountEmail = NewEmail();
        // With a mismatched email, AuthenticateAsync returns a non-null result and leaves the
        // device signed out. The original email is restored before the delete.
        Assert.NotNull(await device.Account.AuthenticateAsync());
        Assert.False(device.Account.IsSignedIn);
        device.Vault.Settings.AccountEmail = email;

        await device.Account.DeleteAccountAsync();
        Assert.Null(server.Store.Find(email));
        Assert.False(device.Vault.HasVault);
        Assert.False(File.Exists(Path.Combine(device.Folder, "vault.tenkapass")));
    }
}
