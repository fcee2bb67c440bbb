/*
 * Builds the MAUI app host. It registers the App type, one font, Blazor WebView support, and
 * services for vault storage, clipboard, file transfer, links, accounts, HTTP, vault and sync.
 * Every service is a singleton, so one instance is shared across the whole app.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using TenkaPass.App.Services;
using TenkaPass.Core.Accounts;
using TenkaPass.Core.Storage;
using TenkaPass.UI.Services;

namespace TenkaPass.App;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        // Registers the services a BlazorWebView needs to host Razor components inside a MAUI
        // page.
        builder.Services.AddMauiBlazorWebView();

        // MAUI-backed implementations sit behind shared interfaces, so replacing one here changes
        // it for every consumer.
        builder.Services.AddSingleton<IVaultStore, MauiVaultStore>();
        builder.Services.AddSingleton<IClipboardService, MauiClipboardService>();
        builder.Services.AddSingleton<IFileTransfer, MauiFileTransfer>();
        builder.Services.AddSingleton<IExternalLinks, MauiExternalLinks>();

        builder.Services.AddSingleton<IAccountEndpointProvider, MauiAccountEndpoints>();

        // One shared HttpClient with a 45-second timeout, shorter than the 100-second default; the
        // factory runs once, on first resolve.
        builder.Services.AddSingleton(_ => new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(45),
        });
        builder.Services.AddSingleton<AccountApiClient>();
        builder.Services.AddSingleton<AccountSession>();
        builder.Services.AddSingleton<AccountService>();
        builder.Services.AddSingleton<IRemoteFactory, MauiRemoteFactory>();

        builder.Services.AddSingleton<TenkaPass.Core.Services.VaultService>();
        builder.Services.AddSingleton<SyncService>();
        builder.Services.AddSingleton<AppState>();

        return builder.Build();
    }
}
