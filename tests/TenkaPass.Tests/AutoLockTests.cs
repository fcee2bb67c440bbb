/*
 * Checks AppState's idle auto-lock. After InitializeAsync and an unlock through AppState,
 * AutoLockMinutes is set to 1. The test then polls every half second for up to 90 seconds until
 * the vault reports locked, and expects the inactivity toast.
 */
namespace TenkaPass.Tests;

public sealed class AutoLockTests(AccountServerFixture server) : IClassFixture<AccountServerFixture>
{
    [Fact]
    public async Task An_idle_vault_locks_itself_after_the_set_minutes()
    {
        await using var device = await Device.StartAsync(server);
        await device.Vault.CommitCreateAsync(await device.Vault.PrepareCreateAsync("Personal", "master password 1"));
        await device.App.InitializeAsync();
        device.Vault.Lock();
        Assert.Null(await device.App.UnlockAsync("master password 1"));
        device.Vault.Settings.AutoLockMinutes = 1;

        // The idle check runs every 10 seconds; one minute without activity locks the vault.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (device.Vault.IsUnlocked && DateTime.UtcNow < deadline) await Task.Delay(500);
        Assert.False(device.Vault.IsUnlocked);
        Assert.Contains(device.App.Toasts, t => t.Message == "Vault locked after inactivity.");
    }
}
