using TenkaPass.Core.Models;
using TenkaPass.Core.Sync;
using TenkaPass.UI.Services;

namespace TenkaPass.Tests;

/// <summary>Two devices syncing one account's vault through the SyncService and the account-server stand-in.</summary>
public sealed class SyncTests(AccountServerFixture server) : IClassFixture<AccountServerFixture>, IAsyncLifetime
{
    private const string Password = "master password 1";
    private readonly string _email = $"sync-{Guid.NewGuid():N}@example.com";
    private Device _a = null!;
    private Device _b = null!;

    public async Task InitializeAsync()
    {
        _a = await Device.StartAsync(server);
        await _a.Account.RegisterAsync(_email, "Shared", Password);
        _b = await Device.StartAsync(server);
        await _b.Account.SignInAndRestoreAsync(_email, Password);
    }

    public async Task DisposeAsync()
    {
        await _a.DisposeAsync();
        await _b.DisposeAsync();
    }

    /// <summary>
    /// SyncNowAsync can return null, as it does for the refused vault below, and the action is then
    /// null too.
    /// </summary>
    private static async Task<SyncAction?> SyncAsync(Device device) => (await device.Sync.SyncNowAsync())?.Action;

    [Fact]
    public async Task An_edit_on_one_device_arrives_on_the_other()
    {
        // B has just restored, so nothing is pending. A's new entry is uploaded, then downloaded
        // by B, which stays unlocked.
        Assert.Equal(SyncAction.UpToDate, await SyncAsync(_b));
        var entry = await _a.Vault.SaveEntryAsync(new VaultEntry { Title = "Router", Password = "one" });
        Assert.Equal(SyncAction.Uploaded, await SyncAsync(_a));

        Assert.Equal(SyncAction.Downloaded, await SyncAsync(_b));
        Assert.Equal("one", _b.Vault.FindEntry(entry.Id)!.Password);
        Assert.True(_b.Vault.IsUnlocked);
        Assert.Equal(SyncState.Success, _b.Sync.State);
        Assert.Equal(SyncAction.UpToDate, await SyncAsync(_b));
    }

    [Fact]
    public async Task Edits_on_both_devices_merge_and_a_deletion_is_not_brought_back()
    {
        var doomed = await _a.Vault.SaveEntryAsync(new VaultEntry { Title = "Old" });
        var shared = await _a.Vault.SaveEntryAsync(new VaultEntry { Title = "Shared" });
        await SyncAsync(_a);
        // After these two syncs both devices hold Old and Shared.
        await SyncAsync(_b);

        await _a.Vault.DeleteEntryAsync(doomed.Id);
        await _a.Vault.SaveEntryAsync(new VaultEntry { Title = "From A" });
        Assert.Equal(SyncAction.Uploaded, await SyncAsync(_a));

        var edited = _b.Vault.FindEntry(shared.Id)!.Clone();
        edited.Login = "edited on B";
        await _b.Vault.SaveEntryAsync(edited);
        await _b.Vault.SaveEntryAsync(new VaultEntry { Title = "From B" });
        // B's sync meets A's upload alongside its own edits and reports Merged. A file now sits in
        // B's backups folder.
        Assert.Equal(SyncAction.Merged, await SyncAsync(_b));
        Assert.True(Directory.EnumerateFiles(Path.Combine(_b.Folder, "backups")).Any());

        Assert.Equal(SyncAction.Downloaded, await SyncAsync(_a));
        foreach (var device in new[] { _a, _b })
        {
            // Old is absent on both devices, so A's deletion survived the merge, and B's login
            // edit on Shared was kept.
            Assert.Equal(["From A", "From B", "Shared"], device.Vault.Entries.Select(e => e.Title).Order());
            Assert.Equal("edited on B", device.Vault.FindEntry(shared.Id)!.Login);
        }
    }

    [Fact]
    public async Task A_different_vault_is_refused_with_nothing_written()
    {
        await using var other = await Device.StartAsync(server);
        await other.Vault.CommitCreateAsync(await other.Vault.PrepareCreateAsync("Other", "other password"));
        // B imports another vault's export, so it now holds a vault different from the account's.
        await _b.Vault.ImportAsync(await other.Vault.ExportAsync(), "other password");
        var local = await File.ReadAllTextAsync(Path.Combine(_b.Folder, "vault.tenkapass"));
        var remoteTag = server.Store.Find(_email)!.ETag;

        // The sync is refused with no result and Error state. The server ETag and the local file
        // stay unchanged, and the detail is also stored as LastSyncError.
        Assert.Null(await SyncAsync(_b));
        Assert.Equal(SyncState.Error, _b.Sync.State);
        Assert.Contains("different vault", _b.Sync.Detail);
        Assert.Equal(remoteTag, server.Store.Find(_email)!.ETag);
        Assert.Equal(local, await File.ReadAllTextAsync(Path.Combine(_b.Folder, "vault.tenkapass")));
        Assert.Equal(_b.Sync.Detail, _b.Vault.Settings.LastSyncError);
    }

    [Fact]
    public async Task A_password_changed_on_one_device_locks_the_other_until_the_new_one_is_used()
    {
        await _a.Vault.SaveEntryAsync(new VaultEntry { Title = "Kept" });
        await SyncAsync(_a);
        await _a.Account.ChangePasswordAsync(Password, "a brand new password");

        // B downloads after A's password change and is left locked. AppState.UnlockAsync returns
        // an error message for the old password and null for the new one.
        Assert.Equal(SyncAction.Downloaded, await SyncAsync(_b));
        Assert.False(_b.Vault.IsUnlocked);
        Assert.Equal("That master password is not correct.", await _b.App.UnlockAsync(Password));
        Assert.Null(await _b.App.UnlockAsync("a brand new password"));
        Assert.Equal("Kept", Assert.Single(_b.Vault.Entries).Title);
    }
}
