/*
 * Binds the core and UI service interfaces to MAUI platform APIs: vault files in app data,
 * clipboard, share sheet and file picker, browser launch, the account server address and the sync
 * remote. Clipboard, share, picker and browser calls run on the main thread. The remote factory
 * ignores the settings it is given and wraps the account client and session, so sync goes to the
 * signed-in account.
 */
using TenkaPass.Core.Accounts;
using TenkaPass.Core.Models;
using TenkaPass.Core.Services;
using TenkaPass.Core.Storage;
using TenkaPass.Core.Sync;
using TenkaPass.UI.Services;

namespace TenkaPass.App.Services;

/// <summary>The vault files in the app's private data folder.</summary>
public sealed class MauiVaultStore() : FileVaultStore(FileSystem.AppDataDirectory);

public sealed class MauiClipboardService : IClipboardService
{
    public Task SetTextAsync(string text) => MainThread.InvokeOnMainThreadAsync(() => Clipboard.Default.SetTextAsync(text));

    /// <summary>Leaves the clipboard alone when the user has copied something else since.</summary>
    public Task ClearIfMatchesAsync(string text) => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        if (await Clipboard.Default.GetTextAsync() == text)
            await Clipboard.Default.SetTextAsync(null);
    });
}

/// <summary>Export goes through the share sheet from the cache folder; import through the file picker.</summary>
public sealed class MauiFileTransfer : IFileTransfer
{
    public async Task<bool> SaveTextAsync(string suggestedFileName, string content)
    {
        // The suggested name is used as given, so an earlier file of the same name in the cache
        // folder is overwritten.
        var path = Path.Combine(FileSystem.CacheDirectory, suggestedFileName);
        await File.WriteAllTextAsync(path, content);
        await MainThread.InvokeOnMainThreadAsync(() => Share.Default.RequestAsync(new ShareFileRequest("TenkaPass backup", new ShareFile(path))));
        // Returns true once the share request completes, whether or not the user actually shared
        // the file.
        return true;
    }

    public async Task<(string FileName, string Content)?> PickTextAsync()
    {
        var file = await MainThread.InvokeOnMainThreadAsync(() => FilePicker.Default.PickAsync());
        if (file is null) return null;
        using var reader = new StreamReader(await file.OpenReadAsync());
        return (file.FileName, await reader.ReadToEndAsync());
    }
}

public sealed class MauiExternalLinks : IExternalLinks
{
    public Task OpenAsync(string url) => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        // Falls back to the system launcher when the browser cannot open the address.
        if (!await Browser.Default.OpenAsync(new Uri(url), BrowserLaunchMode.SystemPreferred))
            await Launcher.Default.OpenAsync(url);
    });
}

/// <summary>The account server named in the settings.</summary>
public sealed class MauiAccountEndpoints(VaultService vault) : IAccountEndpointProvider
{
    /// <summary>
    /// Parsed on each read, so a changed server URL takes effect on the next request; an invalid
    /// URL throws here.
    /// </summary>
    public Uri BaseAddress => new(vault.Settings.AccountServerUrl);
}

public sealed class MauiRemoteFactory(AccountApiClient api, AccountSession session) : IRemoteFactory
{
    public string PlatformName => DeviceInfo.Platform.ToString();

    public Task<IVaultRemote> CreateAsync(AppSettings settings, CancellationToken ct = default)
        => Task.FromResult<IVaultRemote>(new AccountVaultRemote(api, session));
}
