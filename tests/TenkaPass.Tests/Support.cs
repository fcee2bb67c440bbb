using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using TenkaPass.Core.Services;
using TenkaPass.Stubs.AccountServer;
using TenkaPass.Stubs.MauiHost;
using TenkaPass.UI.Services;

namespace TenkaPass.Tests;

/// <summary>The account-server stand-in, run in process.</summary>
public sealed class AccountServerFixture : WebApplicationFactory<AccountStore>
{
    public AccountStore Store => Services.GetRequiredService<AccountStore>();
}

/// <summary>A temporary folder, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("tenkapass-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>
/// One device: the host's registrations over its own data folder, talking to the in-process
/// account server, the way the MAUI stand-in host joins them.
/// </summary>
public sealed class Device : IAsyncDisposable
{
    private readonly TempFolder _folder;

    private Device(TempFolder folder, ServiceProvider provider)
    {
        _folder = folder;
        Provider = provider;
    }

    public ServiceProvider Provider { get; }
    public string Folder => _folder.Path;
    public VaultService Vault => Provider.GetRequiredService<VaultService>();
    public AccountService Account => Provider.GetRequiredService<AccountService>();
    public SyncService Sync => Provider.GetRequiredService<SyncService>();
    public AppState App => Provider.GetRequiredService<AppState>();

    public static async Task<Device> StartAsync(AccountServerFixture server)
    {
        var folder = new TempFolder();
        var services = new ServiceCollection();
        Configure(services, folder.Path, server);
        var device = new Device(folder, services.BuildServiceProvider());
        await PointAtAsync(device.Vault, server);
        return device;
    }

    /// <summary>Registers a device over <paramref name="folder"/> that uses <paramref name="server"/>.</summary>
    public static void Configure(IServiceCollection services, string folder, AccountServerFixture server)
    {
        services.AddTenkaPass(folder);
        services.AddSingleton(server.CreateClient());
    }

    /// <summary>Writes the server's address into the settings, as the host does for --server.</summary>
    public static async Task PointAtAsync(VaultService vault, AccountServerFixture server)
    {
        await vault.InitializeAsync();
        vault.Settings.AccountServerUrl = server.Server.BaseAddress.ToString();
        await vault.SaveSettingsAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await Provider.DisposeAsync();
        _folder.Dispose();
    }
}
