// Stand-in for MAUI's platform services: the registrations of MauiProgram, with the clipboard,
// file dialogs and external links kept as files in the data folder, so a run can read what was
// copied, exported or opened, and put a file in place to import.
using TenkaPass.Core.Accounts;
using TenkaPass.Core.Models;
using TenkaPass.Core.Services;
using TenkaPass.Core.Storage;
using TenkaPass.Core.Sync;
using TenkaPass.UI.Services;

namespace TenkaPass.Stubs.MauiHost;

public static class HostServices
{
    /// <summary>Registers what MauiProgram registers, over the folder <paramref name="dataDirectory"/>.</summary>
    public static IServiceCollection AddTenkaPass(this IServiceCollection services, string dataDirectory)
    {
        var folder = new DataFolder(Path.GetFullPath(dataDirectory));
        services.AddSingleton(folder);
        services.AddSingleton<IVaultStore>(new FileVaultStore(folder.Path));
        services.AddSingleton<IClipboardService, FileClipboard>();
        services.AddSingleton<IFileTransfer, FolderFileTransfer>();
        services.AddSingleton<IExternalLinks, FileExternalLinks>();
        services.AddSingleton<IAccountEndpointProvider, SettingsAccountEndpoints>();
        services.AddSingleton(_ => new HttpClient { Timeout = TimeSpan.FromSeconds(45) });
        services.AddSingleton<AccountApiClient>();
        services.AddSingleton<AccountSession>();
        services.AddSingleton<AccountService>();
        services.AddSingleton<IRemoteFactory, HostRemoteFactory>();
        services.AddSingleton<VaultService>();
        services.AddSingleton<SyncService>();
        services.AddSingleton<AppState>();
        return services;
    }
}

/// <summary>The host's data folder: the vault, its settings and the stand-ins' files.</summary>
public sealed record DataFolder(string Path)
{
    public string Clipboard => System.IO.Path.Combine(Path, "clipboard.txt");
    public string Exports => System.IO.Path.Combine(Path, "exports");
    public string Import => System.IO.Path.Combine(Path, "import");
    public string OpenedLinks => System.IO.Path.Combine(Path, "opened-links.txt");
}

/// <summary>The clipboard as the file clipboard.txt.</summary>
public sealed class FileClipboard(DataFolder folder) : IClipboardService
{
    public Task SetTextAsync(string text)
    {
        Directory.CreateDirectory(folder.Path);
        return File.WriteAllTextAsync(folder.Clipboard, text);
    }

    public async Task ClearIfMatchesAsync(string text)
    {
        if (File.Exists(folder.Clipboard) && await File.ReadAllTextAsync(folder.Clipboard) == text)
            await File.WriteAllTextAsync(folder.Clipboard, "");
    }
}

/// <summary>Saving writes into exports/; picking takes the newest file in import/, or nothing when it is empty.</summary>
public sealed class FolderFileTransfer(DataFolder folder) : IFileTransfer
{
    public async Task<bool> SaveTextAsync(string suggestedFileName, string content)
    {
        Directory.CreateDirectory(folder.Exports);
        await File.WriteAllTextAsync(Path.Combine(folder.Exports, Path.GetFileName(suggestedFileName)), content);
        return true;
    }

    public async Task<(string FileName, string Content)?> PickTextAsync()
    {
        var file = Directory.Exists(folder.Import)
            ? new DirectoryInfo(folder.Import).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
            : null;
        return file is null ? null : (file.Name, await File.ReadAllTextAsync(file.FullName));
    }
}

/// <summary>Links the app opens outside itself are appended to opened-links.txt.</summary>
public sealed class FileExternalLinks(DataFolder folder) : IExternalLinks
{
    public Task OpenAsync(string url)
    {
        Directory.CreateDirectory(folder.Path);
        return File.AppendAllTextAsync(folder.OpenedLinks, url + Environment.NewLine);
    }
}

/// <summary>The account server named in the settings.</summary>
public sealed class SettingsAccountEndpoints(VaultService vault) : IAccountEndpointProvider
{
    public Uri BaseAddress => new(vault.Settings.AccountServerUrl);
}

public sealed class HostRemoteFactory(AccountApiClient api, AccountSession session) : IRemoteFactory
{
    public string PlatformName => "MauiHost stand-in";

    public Task<IVaultRemote> CreateAsync(AppSettings settings, CancellationToken ct = default)
        => Task.FromResult<IVaultRemote>(new AccountVaultRemote(api, session));
}
