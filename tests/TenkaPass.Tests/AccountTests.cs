using TenkaPass.Core;
using TenkaPass.Core.Accounts;
using TenkaPass.Core.Models;
using TenkaPass.Core.Serialization;

namespace TenkaPass.Tests;

public sealed class AccountTests(AccountServerFixture server) : IClassFixture<AccountServerFixture>
{
    private const string Password = "master password 1";

    private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.com";

    [Fact]
    public async Task Register_then_sign_in_and_restore_on_a_second_device()
    {
        var email = NewEmail();
        await using var first = await Device.StartAsync(server);
        await first.Account.RegisterAsync(email, "Personal", Password);
        Assert.True(first.Account.IsSignedIn);
        Assert.Equal("account", first.Vault.Settings.SyncProvider);
        await first.Vault.SaveEntryAsync(new VaultEntry { Title = "Mail", Password = "secret" });
        Assert.Equal(Core.Sync.SyncAction.Uploaded, (await first.Sync.SyncNowAsync())!.Action);

        await using var second = await Device.StartAsync(server);
        await Assert.ThrowsAsync<InvalidCredentialsException>(() => second.Account.SignInAndRestoreAsync(email, "not my password"));
        Assert.False(second.Vault.HasVault);

        await second.Account.SignInAndRestoreAsync(email.ToUpperInvariant(), Password);
        Assert.True(second.Vault.IsUnlocked);
        Assert.Equal("secret", Assert.Single(second.Vault.Entries).Password);
        Assert.False(second.Vault.HasUnsyncedChanges);

        await Assert.ThrowsAsync<TenkaPassException>(() => second.Account.SignInAndRestoreAsync(email, Password));
        await Assert.ThrowsAsync<AccountExistsException>(() => second.Account.RegisterAsync(email, "Again", Password));
    }

    [Fact]
    public async Task Registration_refuses_a_short_password_or_a_bad_email_before_calling_the_server()
    {
        await using var device = await Device.StartAsync(server);
        await Assert.ThrowsAsync<TenkaPassException>(() => device.Account.RegisterAsync(NewEmail(), "Personal", "short"));
        await Assert.ThrowsAsync<TenkaPassException>(() => device.Account.RegisterAsync("@example.com", "Personal", Password));
        Assert.False(device.Vault.HasVault);
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_sign_in()
    {
        var email = NewEmail();
        await using var device = await Device.StartAsync(server);
        await device.Account.RegisterAsync(email, "Personal", Password);

        await using var other = await Device.StartAsync(server);
        for (var i = 0; i < 4; i++)
            await Assert.ThrowsAsync<InvalidCredentialsException>(() => other.Account.SignInAndRestoreAsync(email, "wrong password"));
        var locked = await Assert.ThrowsAsync<AccountLockedException>(() => other.Account.SignInAndRestoreAsync(email, "wrong password"));
        Assert.Contains("locked", locked.Message);
        await Assert.ThrowsAsync<AccountLockedException>(() => other.Account.SignInAndRestoreAsync(email, Password));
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

        await Assert.ThrowsAnyAsync<TenkaPassException>(() => device.Account.LinkAccountAsync(taken));
        Assert.Equal("", device.Vault.Settings.SyncProvider);
        Assert.Equal(before, await File.ReadAllTextAsync(Path.Combine(device.Folder, "vault.tenkapass")));

        var email = NewEmail();
        await device.Account.LinkAccountAsync(email);
        Assert.True(device.Account.UsesAccount);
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

        await Assert.ThrowsAsync<WrongPasswordException>(() => device.Account.ChangePasswordAsync("wrong", "the new password"));
        await device.Account.ChangePasswordAsync(Password, "the new password");
        Assert.Equal(server.Store.Find(email)!.ETag, device.Vault.Settings.LastRemoteETag);
        Assert.False(device.Vault.HasUnsyncedChanges);

        device.Vault.Lock();
        await Assert.ThrowsAsync<WrongPasswordException>(() => device.Vault.UnlockAsync(Password));

        await using var other = await Device.StartAsync(server);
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
        var page = await server.CreateClient().GetStringAsync("/api/accounts/verify?code=" + code);
        Assert.Contains("verified", page);
        await device.Account.RefreshPlanAsync();
        Assert.True(device.Account.EmailVerified);

        var checkout = await device.Account.StartCheckoutAsync("month");
        Assert.Contains("not available", await server.CreateClient().GetStringAsync(checkout));
        await device.Account.RefreshPlanAsync();
        Assert.False(device.Account.IsPaid);
        Assert.Equal(100, device.Account.Limits.MaxEntries);

        await device.Account.SignOutAsync();
        Assert.False(device.Account.IsSignedIn);
        Assert.Equal("", device.Vault.Settings.SyncProvider);
        Assert.True(device.Vault.IsUnlocked);

        Assert.Null(await device.App.ConnectAccountAsync());
        Assert.True(device.Account.IsSignedIn);
        Assert.Equal("account", device.Vault.Settings.SyncProvider);

        await device.Account.DeleteAccountAsync();
        Assert.Null(server.Store.Find(email));
        Assert.False(device.Vault.HasVault);
        Assert.False(File.Exists(Path.Combine(device.Folder, "vault.tenkapass")));
    }

    [Fact]
    public async Task The_server_refuses_a_stale_upload_and_one_over_the_plan_size()
    {
        var email = NewEmail();
        await using var device = await Device.StartAsync(server);
        await device.Account.RegisterAsync(email, "Personal", Password);
        var remote = await device.App.RemoteFactory.CreateAsync(device.Vault.Settings);
        var text = await device.Vault.ExportAsync();

        var stale = await Assert.ThrowsAsync<TenkaPassException>(() => remote.UploadAsync(text, "not-the-tag"));
        Assert.Contains("changed on the server", stale.Message);

        var huge = text.Replace("\"payload\":\"", "\"payload\":\"" + new string('A', 600_000));
        var tooBig = await Assert.ThrowsAsync<TenkaPassException>(() => remote.UploadAsync(huge, device.Vault.Settings.LastRemoteETag));
        Assert.Contains("free plan", tooBig.Message);
    }
}
